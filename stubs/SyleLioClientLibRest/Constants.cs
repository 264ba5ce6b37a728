// Stand-in for the constants of the PelreZa authentication service's client library, which is
// not to be had here: only the members that the gateway uses.
namespace SyleLioClientLibRest
{
    public static class Constants
    {
        public enum AdminRoleEnum
        {
        }

        public enum SendOtpDeliveryMethods
        {
            Sms = 0,
            Email = 1,
            Voice = 2
        }

        /// <summary>
        /// The gateway's push methods less 3: SmsPushQuestion 3, PushAppQuestion 5, PushVoice 7.
        /// </summary>
        public enum SendPushMessageDeliveryMethods
        {
            Sms = 0,
            App = 2,
            Voice = 4
        }
    }
}
