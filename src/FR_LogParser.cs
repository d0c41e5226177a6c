using System;

namespace ALLAVIK
{
    /// <summary>
    /// Minimal parser + validator for FlashRunner log lines: CHANNEL|LEVEL|YYYY/MM/DD HH:mm:ss.fff|message
    /// </summary>
    internal static class FR_LogParser
    {
        /// <summary>
        /// Returns false for null, empty, fewer than three pipes, a non-numeric channel or level, a
        /// channel outside IsValidChannel, or a level outside 1..4. The timestamp is not checked.
        /// </summary>
        public static bool TryParse(string line, out LogLine result)
        {
            result = default;
            if (string.IsNullOrEmpty(line)) return false;

            // Expect at least 3 pipes producing a 4-element split; the message keeps any further pipes.
            string[] parts = line.Split(new char[] { '|' }, 4);
            // The split is capped at 4 parts, so "7|2|ts|a|b" yields the message "a|b".
            if (parts.Length < 4) return false;

            int channel;
            if (!int.TryParse(parts[0], out channel)) return false;
            if (!IsValidChannel(channel)) return false;

            int level;
            if (!int.TryParse(parts[1], out level)) return false;
            if (level < 1 || level > 4) return false;

            result.Channel = channel;
            result.Level = level;
            result.Timestamp = parts[2];
            result.Message = parts[3];
            result.Raw = line;
            return true;
        }

        public static bool IsValidChannel(int ch)
        {
            // Worker channels 1..32 and channels 55..63. Values 33..54 are rejected.
            return (ch >= 1 && ch <= 32) || (ch >= 55 && ch <= 63);
        }
    }
}
