/*
 * Static helpers for the gateway: UTF-8 and hex conversions, bit checks on single bytes, string
 * masking and number parsing, splitting of user names and DNs, culture-based resource lookup, a
 * hex dump and two diagnostic writers. WriteTraceFile appends one line per call to a daily file in
 * a logs folder beside the assembly and holds _traceFileLocker for the whole write. WriteLogEntry
 * writes an event under _eventLogLocker, copies the text to the trace file and reports a trace
 * failure as a second event. Both writers return an empty string on success and a text otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Resources;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Globalization;

using System.Net.NetworkInformation;


namespace ServerRequestManagerLdapLib
{
    public static class Utils
    {
     /// <summary>
     /// _traceFileLocker guards the trace file and _eventLogLocker guards the event log.
     /// WriteLogEntry takes _eventLogLocker and then _traceFileLocker, and nothing takes them in
     /// the opposite order.
     /// </summary>
     private static readonly object _traceFileLocker = new object();
     private static readonly object _eventLogLocker = new object();

        public static byte[] StrToByteArray(string str)
           {
               return (Encoding.UTF8.GetBytes(str));
           }


        /// <summary>
        /// pos counts from the least significant bit, so IsBitSet(0xA0, 5) tests 0x20 and is true.
        /// For a byte, pos 8 to 31 is always false.
        /// </summary>
        public static bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
            
        }
        /// <summary>
        /// Keeps only the low three bits, so the result is 0 to 7; 0x84 gives 4.
        /// </summary>
        public static int GetBerLength(byte b)
        {
            return (b & 0x07);
        }

        public static int GetWorkerThreadId()
        {
            return (Thread.CurrentThread.ManagedThreadId);
        }
        public static string ByteArrayToString(byte[] b)
           {
               return Encoding.UTF8.GetString(b);
           }


        /// <summary>
        /// Masks all but the last charToShow characters: "123456789".Mask(4, '*') gives cPosition 5
        /// and "*****6789". Null or empty input returns null, and a charToShow at or above the
        /// length returns the input unchanged. A negative charToShow masks every character.
        /// </summary>
        public static string Mask(this string inValue, int charToShow, char maskChar)
        {
           if (String.IsNullOrEmpty(inValue))
           {
              return null;
           }
        
            var sourceLen = inValue.Length;
            var maskedString = new StringBuilder(sourceLen);

            var cPosition = sourceLen - charToShow;

            if (cPosition <= 0)
                return inValue;

            for (var i = 0; i < sourceLen; i++)
            {
                maskedString.Append(i < cPosition ? maskChar : inValue[i]);
            }

            return maskedString.ToString();
        }

        /// <summary>
        /// Returns -1 for text Convert.ToInt32 rejects or that overflows, such as "abc" or
        /// "3000000000", so a failed parse and an input of "-1" give the same result. Null gives 0,
        /// as Convert returns for a null string.
        /// </summary>
        public static int StringToInt(string s)
        {
            var val = -1;
            try
            {
                val = Convert.ToInt32(s);
            }
            catch
            {
            }
            return val;
        }

        /// <summary>
        /// Same rule for Int16, where "40000" overflows and gives -1.
        /// </summary>
        public static short StringToShort(string s)
        {
            short val = -1;
            try
            {
                val = Convert.ToInt16(s);
            }
            catch
            {
            }
            return val;
        }
        /// <summary>
        /// Takes the value of the first comma-separated part only when it reads CN=value with one =
        /// and a non-empty value. "CN=user1,OU=Staff" and "cn=user1" give "user1", while "CN =
        /// user1" (spaces) or "UID=user1" give null. An escaped comma splits early, so "CN=Doe\,
        /// A,OU=x" gives "Doe\".
        /// </summary>
        public static string GetUserNameFromDN(string dn)
        {
           
            //users are representded as "CN=username,CN=OU=xxx, ..."
            if (!String.IsNullOrEmpty(dn))
            {
                String[] splitDn = dn.Split(',');
                if (splitDn.Length == 0)
                    return null;

                String []cnSplit = splitDn[0].Split('=');
                if (cnSplit.Length == 2 && cnSplit[0].ToUpper().Equals("CN") && cnSplit[1].Length > 0)
                    return cnSplit[1];
            }

            return null;

        }

        public static void SplitDomain(string fqdn, out string domain, out string username)
        {
 
           // username can have domain e.g. test@domain  or domain\test
                var parts = fqdn.Split('@');
                if (parts.Length == 2)
                {
                    domain = parts[1];
                    username = parts[0];
                }
                else
                {
                    parts = fqdn.Split('\\');
                    if (parts.Length == 2)
                    {
                            domain = parts[0];
                            username = parts[1];
                    }
                    else
                    {
                        domain = string.Empty;
                        username = fqdn;
                    }
                }
         }

        public static byte[] ConcatByteArrayWithString(byte[] array1, string data)
        {
          
                var array2 = StrToByteArray(data);
                var array3 = new byte[array1.Length + array2.Length];
                Array.Copy(array1, 0, array3, 0, array1.Length);
                Array.Copy(array2, 0, array3, array1.Length, array2.Length);
                return array3;
            }


        public static IPAddress GetCurrentIp()
        {
            var myIpAddress = new byte[4];
         //is the local host address
            var localhost = Dns.GetHostEntry("127.0.0.1");

            // This is the hostname
            var hostname = localhost.HostName;
            IPHostEntry hostInfo = Dns.GetHostEntry(hostname);
            if (hostInfo.AddressList.Length != 0)
                myIpAddress = hostInfo.AddressList[0].GetAddressBytes();
            else
                myIpAddress = IPAddress.Loopback.GetAddressBytes();

            return new IPAddress(myIpAddress);
        }

        /// <summary>
        /// Looks up the message for the current thread culture and returns the error text when the
        /// resource or key cannot be found.
        /// </summary>
        public static string getSystemMessage(string sMessageName)
        {
           
            var sMessageRes = "";
            var sErrorMsg = "";
             // get the current thread culture
            var oCI = Thread.CurrentThread.CurrentCulture;
            // The current culture, not the UI culture, picks the resource set.
            sMessageRes = getSystemMessage("SyleLioRadiusClassLib.SyleLioRadiusMessages", sMessageName, oCI, ref sErrorMsg);
            if (sMessageRes.Length == 0)
            {
                   // The fallback is either a full exception text with stack trace or the
                   // not-found message. When the value exists but is empty, the error text is
                   // empty too and "" is returned.
                   sMessageRes = sErrorMsg;
            }
           
            return sMessageRes;
        }

        /// <summary>
        /// A missing resource set makes GetString throw, and the exception text goes into
        /// sErrorMsg; a missing key makes GetString return null. Both end with "" returned, and the
        /// not-found message is set only in the null case with no exception text.
        /// </summary>
        private static string getSystemMessage(string resourceName, string searchValue, CultureInfo oCI, ref string sErrorMsg)
        {
            // function to parse the string provided from the properties resource
            sErrorMsg = "";
            var assy = Assembly.GetExecutingAssembly();
            string sResourceValue = "";
            try
            {
                var rm = new ResourceManager(resourceName, assy);

                    sResourceValue = rm.GetString(searchValue, oCI);
            }
            catch (Exception e)
            {
                sErrorMsg = e.ToString();
            }
            if (sResourceValue == null)
            {
                if (sErrorMsg.Length == 0)
                    sErrorMsg = "Internal Error! resource id " + searchValue + " in resource name " + resourceName + " could not be found";
                sResourceValue = "";
            }
            return sResourceValue;
        }

        /// <summary>
        /// Two uppercase digits per byte, high nibble first: {0x0A, 0xFF} gives "0AFF". An empty
        /// array gives an empty string, and null throws.
        /// </summary>
        public static string ToHexString(byte[] bytes) // bytes=body
        {
            char[] hexDigits = {
        '0', '1', '2', '3', '4', '5', '6', '7',
        '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'};
            char[] chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i];
                chars[i * 2] = hexDigits[b >> 4];
                chars[i * 2 + 1] = hexDigits[b & 0xF];
            }
            return new string(chars);
        }
        /// <summary>
        /// Keeps only the low 16 bits and swaps the pair BitConverter returns, which gives
        /// big-endian order on a little-endian machine. 0x1234 gives {0x12, 0x34}, and 70000
        /// (0x11170) becomes 0x1170.
        /// </summary>
        public static byte[] intToByteArray(int value)
        {
            byte[] bytes = BitConverter.GetBytes((short)value);
            return new byte[2] { bytes[1], bytes[0] };
        }

        /**
           * Writes a given message to a Trace File of the format: "Svc-Name Data Date.log"
           *
           * @param message the messageo to write
           */
        public static string WriteTraceFile(String message, bool writeTrace = true)
        {
            var result = String.Empty;

            lock (_traceFileLocker)
                {
                   // The flag is tested inside the lock but before any I/O, and the disabled case
                   // returns a non-empty status rather than an empty string.
                   if (!writeTrace)
                {
                        result = "tracing is turned off";
                        return result;
                }
                        var folder = new StringBuilder(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                        folder.Append("\\logs\\");
                        // Creating an existing folder does nothing. This call, the DNS lookup and
                        // the message trim below sit outside the try, so their failures throw to
                        // the caller.
                        Directory.CreateDirectory(folder.ToString());
                        // The file name uses the local date, zero-padded so month 3 and day 5 give
                        // "0305". Each line is stamped in UTC, so near midnight the two days can
                        // differ.
                        var today = DateTime.Now;
                        folder.Append(Utils.GetEventSourceName());
                        folder.Append(today.Year);
                        if (today.Month < 10)
                            folder.Append("0");
                        folder.Append(today.Month);
                        if (today.Day < 10)
                            folder.Append("0");
                        folder.Append(today.Day);
                        folder.Append(".log");
                        // Each line is UTC time|first host address|managed thread id|message
                        // without outer whitespace.
                        var line = String.Format("{0}|{1}|{2}|{3}", today.ToUniversalTime().ToString("MM/dd/yyyy HH:mm:ss.fffZ"), GetCurrentIp(), GetWorkerThreadId(), message.Trim());
                    try
                    {
                        using (var sw = new StreamWriter(folder.ToString(), true))
                        {
                            sw.WriteLine(line);
                            sw.Flush();
                        }
                    }
                    catch (Exception e1)
                    {
                        result = "TRACE FILE ERROR: " + e1.Message;
                    }
                }

            return result;
        }

        /// <summary>
        /// bytesPerLine must be at least 1, because 0 makes expectedLines divide by zero. With the
        /// default 16, the characters start at column 11 + 48 + 1 + 2 = 62, and each line is 78
        /// characters plus the newline.
        /// </summary>
        public static string HexDump(byte[] bytes, int bytesPerLine = 16)
        {
            if (bytes == null) return "<null>";
            int bytesLength = bytes.Length;

            char[] HexChars = "0123456789ABCDEF".ToCharArray();

            int firstHexColumn =
                  11;                  // 8 characters for the address + 3 spaces

            int firstCharColumn = firstHexColumn
                + bytesPerLine * 3       // - 2 digit for the hexadecimal value and 1 space
                + (bytesPerLine - 1) / 8 // - 1 extra space every 8 characters from the 9th
                + 2;                  // - 2 extra spaces before the characters

            int lineLength = firstCharColumn
                + bytesPerLine           // - characters to show the ascii value
                + Environment.NewLine.Length; // Carriage return and line feed (should normally be 2)

            // One line buffer is reused for every row and filled in place, so the last, shorter
            // row blanks its unused cells.
            char[] line = (new String(' ', lineLength - Environment.NewLine.Length) + Environment.NewLine).ToCharArray();
            int expectedLines = (bytesLength + bytesPerLine - 1) / bytesPerLine;
            StringBuilder result = new StringBuilder(expectedLines * lineLength);

            for (int i = 0; i < bytesLength; i += bytesPerLine)
            {
                line[0] = HexChars[(i >> 28) & 0xF];
                line[1] = HexChars[(i >> 24) & 0xF];
                line[2] = HexChars[(i >> 20) & 0xF];
                line[3] = HexChars[(i >> 16) & 0xF];
                line[4] = HexChars[(i >> 12) & 0xF];
                line[5] = HexChars[(i >> 8) & 0xF];
                line[6] = HexChars[(i >> 4) & 0xF];
                line[7] = HexChars[(i >> 0) & 0xF];

                int hexColumn = firstHexColumn;
                int charColumn = firstCharColumn;

                for (int j = 0; j < bytesPerLine; j++)
                {
                    if (j > 0 && (j & 7) == 0) hexColumn++;
                    if (i + j >= bytesLength)
                    {
                        line[hexColumn] = ' ';
                        line[hexColumn + 1] = ' ';
                        line[charColumn] = ' ';
                    }
                    else
                    {
                        byte b = bytes[i + j];
                        line[hexColumn] = HexChars[(b >> 4) & 0xF];
                        line[hexColumn + 1] = HexChars[b & 0xF];
                        // Bytes below 32 show as a middle dot. Others are cast straight to char,
                        // so 0x7F and bytes of 128 and up appear as those code points.
                        line[charColumn] = (b < 32 ? '·' : (char)b);
                    }
                    hexColumn += 3;
                    charColumn++;
                }
                result.Append(line);
            }
            return result.ToString();
        }

        /// <summary>
        /// Holds _eventLogLocker for the whole call. A failure at any step returns the exception
        /// message, and the trace copy is skipped when the event write fails.
        /// </summary>
        public static string WriteLogEntry(String Source, String Message, EventLogEntryType EventType,
                                           int EventId = 2, short Category = 1, byte[] rawData = null)
        {
            string result = String.Empty;
            lock (_eventLogLocker)
            {
            // Create an instance of EventLog, disposed once the entry is written
            using (var eventLog = new EventLog())
             try
            {
               eventLog.Source = Source;

               eventLog.WriteEntry(Message, EventType, EventId, Category, rawData);
               var trace = Utils.WriteTraceFile(Message);
               // A non-empty trace result means the trace write failed, so that error is written
               // as a second, Error-type event with the same id and category.
               if(!String.IsNullOrEmpty(trace))
                    eventLog.WriteEntry(trace, EventLogEntryType.Error, EventId, Category, rawData);
            }
            catch (Exception ex)
            {
                result= ex.Message;
            }
            }
                    
            return result;

        }

        public static string GetEventSourceName() 
        {
            return "SyleLioLdapServer";
        }


        public static String GetEventLogName()
        {
            return "SyleLio";
        }

   
    }

 }
