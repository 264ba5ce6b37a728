// Stand-in for the client of the PelreZa authentication service, a sign-in service that is not to
// be had here. Its users are read from the file that AuthServerURL names (absolute, or relative to
// this assembly's folder), one "user=password" a line, ",BypassMFA" at the end flagging a user.
// Codes and push tokens are "delivered" by appending "user method code" to <users file>.outbox; a
// push is approved by a line holding its token in <users file>.approved.
using System;
using System.IO;
using System.Linq;
using static SyleLioClientLibRest.Constants;

namespace SyleLioClientLibRest
{
    public class AuthServerUser
    {
        public bool PasswordReset { get; set; }
        public bool BypassMFA { get; set; }
    }

    public class AuthServerRestApi
    {
        private const string BypassMfaFlag = ",BypassMFA";
        private const int PushLifetimeSeconds = 30;
        private static readonly Random CodeSource = new Random();
        private readonly string _usersFile;

        public int ErrorCode { get; private set; }
        public string ErrorMsg { get; private set; } = string.Empty;

        public AuthServerRestApi(string keyIdentifier, string key, string url, bool sandbox)
        {
            _usersFile = Path.Combine(Path.GetDirectoryName(typeof(AuthServerRestApi).Assembly.Location), url);
        }

        public AuthServerUser FindUser(string userName, bool includeDetails)
        {
            string password = GetPassword(userName);
            if (password == null) return null;
            return new AuthServerUser { BypassMFA = password.EndsWith(BypassMfaFlag) };
        }

        public bool ValidateUser(string userName, string password, ref string newAccessToken, ref AdminRoleEnum role)
        {
            string stored = GetPassword(userName);
            if (stored != null && stored.EndsWith(BypassMfaFlag)) stored = stored.Substring(0, stored.Length - BypassMfaFlag.Length);
            return stored != null && (stored == password || SetError(1, "Invalid password"));
        }

        public void SendOtp(string userName, SendOtpDeliveryMethods method, bool strict)
        {
            if (FindUser(userName, false) != null) Deliver(userName, method.ToString(), CodeSource.Next(1000000).ToString("D6"));
        }

        public void SendPushMessage(string userName, SendPushMessageDeliveryMethods method, string firstName, string lastName,
            string appName, string reason, string relyingParty, out string tokenId)
        {
            tokenId = DateTime.UtcNow.Ticks + "." + CodeSource.Next();
            if (FindUser(userName, false) != null) Deliver(userName, "Push" + method, tokenId);
        }

        /// <summary>
        /// A push token gives ErrorCode 0 once approved, 9116 while pending and 9111 once expired;
        /// a code is good when it is the last one sent to the user.
        /// </summary>
        public bool ValidateOtp(string userName, string otp, string mode)
        {
            string[][] sent = (File.Exists(_usersFile + ".outbox") ? File.ReadAllLines(_usersFile + ".outbox") : new string[0])
                .Select(l => l.Split(' ')).Where(l => l.Length == 3 && l[0] == userName).ToArray();
            if (sent.Any(l => l[1].StartsWith("Push") && l[2] == otp))
            {
                if (File.Exists(_usersFile + ".approved") && File.ReadAllLines(_usersFile + ".approved").Contains(otp)) return SetError(0, string.Empty);
                if (DateTime.UtcNow.Ticks - long.Parse(otp.Split('.')[0]) > TimeSpan.TicksPerSecond * PushLifetimeSeconds) return SetError(9111, "Push expired");
                return SetError(9116, "Push pending");
            }
            string[] lastCode = sent.LastOrDefault(l => !l[1].StartsWith("Push"));
            return lastCode != null && lastCode[2] == otp ? SetError(0, string.Empty) : SetError(1, "Invalid code");
        }

        private string GetPassword(string userName)
        {
            string line = File.ReadAllLines(_usersFile).FirstOrDefault(l => l.StartsWith(userName + "="));
            SetError(line == null ? 404 : 0, line == null ? "User not found" : string.Empty);
            return line?.Substring(userName.Length + 1);
        }

        private void Deliver(string userName, string method, string code)
        {
            File.AppendAllText(_usersFile + ".outbox", userName + " " + method + " " + code + Environment.NewLine);
        }

        /// <summary>
        /// Records the outcome; true when it is a success.
        /// </summary>
        private bool SetError(int code, string message)
        {
            ErrorCode = code;
            ErrorMsg = message;
            return code == 0;
        }
    }
}
