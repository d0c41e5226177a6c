using System;
using System.IO;
using System.Text;

namespace ALLAVIK
{
    /// <summary>
    /// What LogFetcher asks of the programmer itself: its serial number, and the name of the
    /// folder a log download goes to.
    /// </summary>
    internal static class FR_DeviceInfo
    {
        /// <summary>
        /// Asks channel 55 for the serial number (#55*SGETSN) through the handle.
        /// </summary>
        /// <returns>The text after "55|" on the answer's first line, or null when anything fails</returns>
        public static string TryGetSerialNumber(IHandle handle)
        {
            try
            {
                if (handle.SendCommand("#55*SGETSN") != ALLAVIK_ERRORS.RET_OK)
                    return null;

                string answer;
                if (handle.GetAnswer(out answer, 2000) != ALLAVIK_ERRORS.RET_OK)
                    return null;

                string firstLine = answer.Split('\n')[0];
                // A refusal ends in '!', and an answer with no text line starts with the closing "55|>".
                if (!firstLine.StartsWith("55|") || firstLine.EndsWith("!") || firstLine.EndsWith(">"))
                    return null;

                string serial = firstLine.Substring(3).Trim();
                return serial.Length > 0 ? serial : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Folder name of a log download: serial number and remote address where known, then the
        /// local date and time, joined by '_'. Example: "SN1234_192.168.1.100_20261214_093000".
        /// Characters that a folder name may not hold, and ':' of an IPv6 address, become '-'.
        /// </summary>
        public static string BuildSessionName(string serial, string remoteEndpoint)
        {
            StringBuilder name = new StringBuilder();
            if (!string.IsNullOrEmpty(serial))
                name.Append(serial).Append('_');
            if (!string.IsNullOrEmpty(remoteEndpoint))
                name.Append(remoteEndpoint).Append('_');
            name.Append(DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            foreach (char c in Path.GetInvalidFileNameChars())
                name.Replace(c, '-');
            return name.Replace(':', '-').Replace('\\', '-').ToString();
        }
    }
}
