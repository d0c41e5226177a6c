namespace ALLAVIK
{
    /// <summary>
    /// One parsed log line, CHANNEL|LEVEL|TIMESTAMP|MESSAGE, as FR_LogParser.TryParse fills it.
    /// </summary>
    internal struct LogLine
    {
        public int Channel;
        public int Level;
        public string Timestamp;
        public string Message;
        /// <summary>
        /// The whole line as read.
        /// </summary>
        public string Raw;
    }
}
