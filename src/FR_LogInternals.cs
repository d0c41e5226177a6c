/*
 * Downloads the device log into a local session folder, filters it and can split it per channel.
 * Fetch checks LogFetchOptions and builds the session folder name. It then pulls log.txt, and on
 * request log.txt.1, into a raw subfolder through the handle. ProcessAndWrite writes one combined
 * TOTAL file from these inputs, with a separator line between them. SplitTotalByChannel rereads
 * that TOTAL file, so it sees only lines that survived the filter. FR_LogParser decides which
 * lines are well formed and which channels are valid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ALLAVIK
{
    [ComVisible(true)]
    [Guid("A1B2C3D4-E5F6-4A7B-8C9D-0E1F2A3B4C5D")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogFetchOptions
    {
        public string LogDir { get; set; }
        /// <summary>
        /// Null or empty means every channel; otherwise each value must be in 1..32 or 55..63, or
        /// the whole fetch is rejected.
        /// </summary>
        public int[] Channels { get; set; }
        /// <summary>
        /// This is the lowest level kept, in the range 1..4; the default of 1 keeps every parsed
        /// level.
        /// </summary>
        public int MinLevel { get; set; }
        public bool SplitByChannel { get; set; }
        /// <summary>
        /// When set, this names the session folder as it is, and FolderPrefix is ignored.
        /// </summary>
        public string SessionName { get; set; }
        public string FolderPrefix { get; set; }
        public string FilePrefix { get; set; }
        /// <summary>
        /// Asks Fetch to also download the rotated log.txt.1 and place its lines before those of
        /// the current log.
        /// </summary>
        public bool IncludeBackupFile { get; set; }

        public LogFetchOptions()
        {
            MinLevel = 1;
            SplitByChannel = false;
            IncludeBackupFile = false;
        }
    }

    [ComVisible(true)]
    [Guid("B2C3D4E5-F6A7-4B8C-9D0E-1F2A3B4C5D6E")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogFetchResult
    {
        public string SessionDir { get; set; }
        public string RawFile { get; set; }
        public string RawBackupFile { get; set; }
        public string TotalFile { get; set; }
        public string[] ChannelFiles { get; set; }
        public long LinesWritten { get; set; }
        public long MalformedLines { get; set; }

        /// <summary>
        /// Starts as an empty array, so ChannelFiles is non-null even when no split is requested.
        /// </summary>
        public LogFetchResult() { ChannelFiles = new string[0]; }
    }

    /// <summary>
    /// Static helper implementing the log download workflow:
    /// GetFile, backup file cleanup, parse/filter, TOTAL generation, optional CHANNEL_N split.
    /// </summary>
    internal static class LogFetcher
    {
        /// <summary>
        /// ProcessAndWrite writes this between the older and newer inputs, and SplitTotalByChannel
        /// matches it by exact string equality, so both sides must use this same constant.
        /// </summary>
        public const string LOG_ROTATE_SEPARATOR = "************************************  LogRotate in action  ************************************";

        /// <summary>
        /// Download log.txt from the device, optionally log.txt.1, apply filter,
        /// and write TOTAL (plus optional per-channel split).
        /// </summary>
        public static ALLAVIK_ERRORS Fetch(IHandle handle, string remoteEndpoint,
                                           LogFetchOptions options, out LogFetchResult result)
        {
            result = null;
            if (handle is null) return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            // Options are checked before any folder is created or any file is requested, so a bad
            // option leaves nothing on disk.
            if (!ValidateOptions(options)) return ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_OPTIONS;

            // Resolve serial number for session folder naming (best-effort).
            string serial = FR_DeviceInfo.TryGetSerialNumber(handle);

            string sessionName;
            if (!string.IsNullOrEmpty(options.SessionName))
            {
                sessionName = options.SessionName;
            }
            else
            {
                string auto = FR_DeviceInfo.BuildSessionName(serial, remoteEndpoint);
                // Example: a FolderPrefix of A_ and an automatic name N give the folder A_N; with
                // no prefix, the automatic name is used alone.
                sessionName = string.IsNullOrEmpty(options.FolderPrefix) ? auto : options.FolderPrefix + auto;
            }

            string sessionDir = Path.Combine(options.LogDir, sessionName);
            string rawDir = Path.Combine(sessionDir, "raw");
            string filePrefix = options.FilePrefix ?? string.Empty;

            try
            {
                // Creating raw also creates sessionDir and any missing parent folders; an existing
                // folder is reused and is not an error.
                Directory.CreateDirectory(rawDir);
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_DIR;
            }

            // Download log.txt. The backup filename is "log.txt.1" (digit appended), exact spelling.
            ALLAVIK_ERRORS rc = handle.GetFile("log.txt", rawDir, "LOG", null);
            if (rc != ALLAVIK_ERRORS.RET_OK)
            {
                // Every GetFile failure collapses into this one code, and the specific rc is not
                // passed on.
                return ALLAVIK_ERRORS.RET_ERR_LOG_FETCH_FAILED;
            }
            string rawFile = Path.Combine(rawDir, "log.txt");

            string rawBackupFile = null;
            if (options.IncludeBackupFile)
            {
                string expectedBackupName = "log.txt" + ".1";
                string expectedBackupPath = Path.Combine(rawDir, expectedBackupName);
                ALLAVIK_ERRORS rcBackup = handle.GetFile(expectedBackupName, rawDir, "LOG", null);
                // A backup counts only if the download succeeded and left a non-empty file;
                // otherwise rawBackupFile stays null and only the current log is processed.
                if (rcBackup == ALLAVIK_ERRORS.RET_OK && File.Exists(expectedBackupPath) && new FileInfo(expectedBackupPath).Length > 0)
                {
                    rawBackupFile = expectedBackupPath;
                }
                else
                {
                    // Backup requested but device has none: remove any stale/empty placeholder.
                    try
                    {
                        // Only a zero-length leftover is deleted, and a delete error is ignored
                        // because the backup is optional.
                        if (File.Exists(expectedBackupPath) && new FileInfo(expectedBackupPath).Length == 0)
                            File.Delete(expectedBackupPath);
                    }
                    catch (Exception) { }
                }
            }

            // TOTAL goes in sessionDir while the raw copies stay in raw, so a TOTAL named log.txt
            // with no prefix does not overwrite the downloaded log.txt.
            string totalFile = Path.Combine(sessionDir, filePrefix + "log.txt");
            long written;
            long malformed;
            try
            {
                ProcessAndWrite(rawBackupFile, rawFile, totalFile, options, out written, out malformed);
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_LOG_FETCH_FAILED;
            }

            string[] channelFiles = new string[0];
            if (options.SplitByChannel)
            {
                try
                {
                    // A split failure is swallowed and Fetch still returns RET_OK with an empty
                    // ChannelFiles. Any per-channel files written before the failure remain on
                    // disk but are not listed.
                    channelFiles = SplitTotalByChannel(totalFile, sessionDir, filePrefix);
                }
                catch (Exception)
                {
                    channelFiles = new string[0];
                }
            }

            // LinesWritten counts only parsed lines that passed the filter; malformed lines copied
            // verbatim are counted separately in MalformedLines.
            result = new LogFetchResult
            {
                SessionDir = sessionDir,
                RawFile = rawFile,
                RawBackupFile = rawBackupFile,
                TotalFile = totalFile,
                ChannelFiles = channelFiles,
                LinesWritten = written,
                MalformedLines = malformed
            };
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Process older-then-newer (if present), copy/filter original lines verbatim,
        /// insert LogRotate separator between input files, write TOTAL file.
        /// </summary>
        private static void ProcessAndWrite(string olderFile, string newerFile, string outputFile,
                                            LogFetchOptions options, out long writtenCount, out long malformedCount)
        {
            writtenCount = 0;
            malformedCount = 0;

            // Decide element order: older first (if existing), then newer.
            List<string> files = new List<string>(2);
            // Missing inputs are skipped, so without a backup only the newer file is read and no
            // separator is written.
            if (olderFile != null && File.Exists(olderFile)) files.Add(olderFile);
            if (newerFile != null && File.Exists(newerFile)) files.Add(newerFile);

            using (FileStream fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                // This forces LF line endings, and ReadLine strips CR LF or LF from each input
                // line, so every output line ends in a single LF. The output is UTF-8 without a
                // BOM.
                sw.NewLine = "\n";

                bool firstInputFile = true;
                foreach (string inFile in files)
                {
                    // Example: with a backup and a current log, TOTAL holds the backup lines, then
                    // one separator line, then the current lines. The separator is not counted in
                    // either total.
                    if (!firstInputFile)
                    {
                        sw.WriteLine(LOG_ROTATE_SEPARATOR);
                    }
                    firstInputFile = false;

                    using (FileStream rfs = new FileStream(inFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (StreamReader sr = new StreamReader(rfs, new UTF8Encoding(false)))
                    {
                        string rawLine;
                        while ((rawLine = sr.ReadLine()) != null)
                        {
                            // Only lines that parse go through the filter. A line that fails
                            // parsing bypasses MinLevel and Channels and is always kept, so
                            // filtering never removes a malformed line.
                            if (FR_LogParser.TryParse(rawLine, out LogLine parsed))
                            {
                                if (PassesFilter(parsed, options))
                                {
                                    sw.WriteLine(rawLine);
                                    writtenCount++;
                                }
                            }
                            else
                            {
                                // Malformed line: keep verbatim.
                                sw.WriteLine(rawLine);
                                malformedCount++;
                            }
                        }
                    }
                }

                sw.Flush();
            }
        }

        private static bool PassesFilter(LogLine line, LogFetchOptions options)
        {
            // Example: a MinLevel of 3 keeps levels 3 and 4 and drops levels 1 and 2.
            if (line.Level < options.MinLevel) return false;
            // An empty Channels array behaves like null and lets every channel through.
            if (options.Channels != null && options.Channels.Length > 0)
            {
                for (int i = 0; i < options.Channels.Length; i++)
                {
                    if (options.Channels[i] == line.Channel)
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        private static bool ValidateOptions(LogFetchOptions o)
        {
            if (o is null) return false;
            if (string.IsNullOrEmpty(o.LogDir)) return false;
            if (o.MinLevel < 1 || o.MinLevel > 4) return false;
            if (o.Channels != null)
            {
                for (int i = 0; i < o.Channels.Length; i++)
                {
                    // One invalid channel rejects the whole options object; it is not simply
                    // skipped.
                    if (!FR_LogParser.IsValidChannel(o.Channels[i])) return false;
                }
            }
            // SessionName / Prefixes: reject characters invalid for a file or folder
            // name so a bad value fails cleanly here instead of surfacing later as a
            // generic file-I/O error.
            if (!IsValidNameComponent(o.SessionName)) return false;
            if (!IsValidNameComponent(o.FolderPrefix)) return false;
            if (!IsValidNameComponent(o.FilePrefix)) return false;
            return true;
        }

        private static bool IsValidNameComponent(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            // Null or empty passes because these values are optional. Otherwise any character from
            // Path.GetInvalidFileNameChars fails the check, and that set includes the directory
            // separator, so a value cannot contain one.
            return s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Parse the TOTAL file and split into per-channel files. LogRotate separators
        /// are replicated to all channel files opened so far so each file retains
        /// correct apparent rotation ordering.
        /// </summary>
        private static string[] SplitTotalByChannel(string totalFilePath, string sessionDir, string filePrefix)
        {
            Dictionary<int, StreamWriter> writers = new Dictionary<int, StreamWriter>();
            List<string> createdFiles = new List<string>();

            try
            {
                using (FileStream fs = new FileStream(totalFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false)))
                {
                    string rawLine;
                    while ((rawLine = sr.ReadLine()) != null)
                    {
                        // The separator line from ProcessAndWrite is copied only to channel files
                        // that are already open, so a channel first seen after the separator gets
                        // no separator in its file.
                        if (rawLine == LOG_ROTATE_SEPARATOR)
                        {
                            foreach (KeyValuePair<int, StreamWriter> kvp in writers)
                            {
                                kvp.Value.WriteLine(rawLine);
                            }
                            continue;
                        }

                        if (!FR_LogParser.TryParse(rawLine, out LogLine parsed))
                        {
                            // Unparseable lines are kept in TOTAL but dropped from the per-channel
                            // files.
                            continue;
                        }

                        // TryParse has already limited channels to 1..32 and 55..63, so this keeps
                        // channels 1..32 and 55. Channels 56..63 are parsed but get no file.
                        if (parsed.Channel <= 32 || parsed.Channel == 55)
                        {
                            if (!writers.TryGetValue(parsed.Channel, out StreamWriter w))
                            {
                                string fileName;
                                // Example: a prefix of P_ and channel 7 give P_log channel 7.txt;
                                // channel 55 gives P_log master.txt.
                                if (parsed.Channel == 55)
                                    fileName = filePrefix + "log master.txt";
                                else
                                    fileName = filePrefix + "log channel " + parsed.Channel + ".txt";

                                string path = Path.Combine(sessionDir, fileName);
                                // FileMode.Create truncates any file of the same name already in
                                // the session folder.
                                w = new StreamWriter(
                                    new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read),
                                    new UTF8Encoding(false));
                                w.NewLine = "\n";
                                writers[parsed.Channel] = w;
                                createdFiles.Add(path);
                            }
                            w.WriteLine(rawLine);
                        }
                    }
                }
            }
            finally
            {
                // This runs even when reading fails, so each opened writer is flushed and closed.
                // Errors here are ignored so that one bad writer does not stop the rest.
                foreach (KeyValuePair<int, StreamWriter> kvp in writers)
                {
                    try { kvp.Value.Flush(); kvp.Value.Dispose(); } catch (Exception) { }
                }
            }

            // The paths are in the order in which each channel first appears in TOTAL.
            return createdFiles.ToArray();
        }
    }
}
