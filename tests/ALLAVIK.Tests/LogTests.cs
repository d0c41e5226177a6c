/*
 * Tests the programmer's log. FR_FetchLog copies the device's log files, filters them and writes
 * them into a new session folder. FR_StartLogStream instead collects filtered lines live until
 * FR_StopLogStream hands them back. Each test opens a handle on the LogStandIn fixture and sends
 * commands whose handling writes log lines, then checks the resulting files or stream text. xUnit
 * shares one fixture across all tests of the class, so its log folder keeps lines from earlier
 * tests unless a test clears it.
 */
using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    public sealed class LogStandIn : StandIn
    {
        /// <summary>
        /// Each StandIn subclass passes a different address, so the fixtures of different test
        /// classes are not the same endpoint.
        /// </summary>
        public LogStandIn() : base("127.0.0.5") { }
    }

    /// <summary>
    /// The programmer's log through FR_FetchLog and FR_StartLogStream / FR_StopLogStream.
    /// </summary>
    public class LogTests : IClassFixture<LogStandIn>
    {
        private readonly LogStandIn standIn;
        private readonly ComManager manager = new ComManager();

        public LogTests(LogStandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Fails the test unless both the send and the answer, awaited for up to 3000 ms, return
        /// RET_OK, so each command is answered before the next one is sent.
        /// </summary>
        private void Command(object handle, string command)
        {
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand(handle, command));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out _, 3000));
        }

        [Fact]
        public void FetchLog_FiltersBackupThenCurrentAndSplitsByChannel()
        {
            // Clears the current log so it holds only lines from this test's commands; lines left
            // by other tests on the shared fixture would change the counts below.
            File.Delete(Path.Combine(standIn.Folder, "log.txt"));
            // The backup holds one line for channel 1 (dropped by Channels), one at level 1
            // (dropped by MinLevel), one line that passes, and one line that does not parse.
            File.WriteAllText(Path.Combine(standIn.Folder, "log.txt.1"),
                "1|2|2026/12/13 10:00:00.000|OLD OTHER CHANNEL\n3|1|2026/12/13 10:00:01.000|OLD DEBUG\n" +
                "3|2|2026/12/13 10:00:02.000|OLD KEPT\nnot a log line\n");
            object handle = standIn.Open(manager);
            Command(handle, "#3*PING");
            Command(handle, "#2*RUN none");
            LogFetchOptions options = new LogFetchOptions
            {
                LogDir = Directory.CreateTempSubdirectory("fetch").FullName,
                IncludeBackupFile = true,
                SplitByChannel = true,
                MinLevel = 2,
                Channels = new[] { 2, 3 },
                FilePrefix = "A_"
            };

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_FetchLog(handle, options, out LogFetchResult result));

            // The session folder's name must begin with SN0001_. RawFile and RawBackupFile are
            // unfiltered copies, so the backup copy still holds OLD DEBUG, which MinLevel keeps
            // out of the total.
            Assert.StartsWith("SN0001_", Path.GetFileName(result.SessionDir));
            Assert.Contains("3|2|", File.ReadAllText(result.RawFile));
            Assert.Contains("OLD DEBUG", File.ReadAllText(result.RawBackupFile));
            // The expected total is the kept backup line, the malformed line, the separator, PING
            // and RUN none, in that order: five lines.
            string[] total = File.ReadAllLines(result.TotalFile);
            Assert.Equal(Path.Combine(result.SessionDir, "A_log.txt"), result.TotalFile);
            Assert.Equal("3|2|2026/12/13 10:00:02.000|OLD KEPT", total[0]);
            Assert.Equal("not a log line", total[1]);
            Assert.Equal(LogFetcher.LOG_ROTATE_SEPARATOR, total[2]);
            Assert.Matches(@"^3\|2\|.*\|PING$", total[3]);
            Assert.Matches(@"^2\|4\|.*\|RUN none$", total[4]);
            Assert.Equal(5, total.Length);
            // LinesWritten counts the three parsed lines that passed the filter. The unparsable
            // line is written to the total but counted only as malformed, and the separator counts
            // as neither.
            Assert.Equal(3, result.LinesWritten);
            Assert.Equal(1, result.MalformedLines);

            // Channel files follow the order in which each channel first appears, so channel 3
            // from the backup comes before channel 2. The separator goes into channel 3's file,
            // which already had a line, but not into channel 2's, whose only line comes after it.
            // The malformed line goes into neither.
            Assert.Equal(new[] { "A_log channel 3.txt", "A_log channel 2.txt" }, result.ChannelFiles.Select(Path.GetFileName));
            Assert.Equal(new[] { total[0], total[2], total[3] }, File.ReadAllLines(result.ChannelFiles[0]));
            Assert.Equal(new[] { total[4] }, File.ReadAllLines(result.ChannelFiles[1]));
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void FetchLog_RefusesBadOptions()
        {
            object handle = standIn.Open(manager);
            string dir = Directory.CreateTempSubdirectory("fetch").FullName;

            // MinLevel 5 lies outside levels 1..4, and a FilePrefix that holds a slash is refused
            // as well. The folder staying empty shows that nothing is written before the options
            // are checked.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_OPTIONS, manager.FR_FetchLog(handle, new LogFetchOptions { LogDir = dir, MinLevel = 5 }, out LogFetchResult result));
            Assert.Null(result);
            Assert.StartsWith("Invalid log options", manager.FR_GetLastErrorMessage());
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_OPTIONS, manager.FR_FetchLog(handle, new LogFetchOptions { LogDir = dir, FilePrefix = "a/b" }, out result));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void LogStream_CollectsTheFilteredLinesUntilStopped()
        {
            object handle = standIn.Open(manager);

            // With MinLevel 2 and channel 3 only, the stream keeps PING on channel 3 (level 2) and
            // RUN none (level 4) and leaves out PING on channel 2. Data joins the kept lines with
            // newlines.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_StartLogStream(handle, new LogStreamOptions { MinLevel = 2, Channels = new[] { 3 } }, out object stream));
            Command(handle, "#3*PING");
            Command(handle, "#2*PING");
            Command(handle, "#3*RUN none");
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_StopLogStream(stream, out LogStreamResult result));

            string[] lines = result.Data.Split('\n');
            Assert.Equal(2, result.LinesReturned);
            Assert.Matches(@"^3\|2\|.*\|PING$", lines[0]);
            Assert.Matches(@"^3\|4\|.*\|RUN none$", lines[1]);

            // The handle of a stopped stream is no longer known. A MaxBufferBytes of 100 is
            // refused, while the next test's 4096 is accepted.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_LOG_NOT_ACTIVE, manager.FR_StopLogStream(stream, out result));
            Assert.StartsWith("Invalid log stream handle", manager.FR_GetLastErrorMessage());
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_OPTIONS, manager.FR_StartLogStream(handle, new LogStreamOptions { MaxBufferBytes = 100 }, out stream));
            Assert.Null(stream);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void LogStream_DropsAndCountsTheOldestLinesPastItsBound()
        {
            object handle = standIn.Open(manager);
            string text = new string('a', 1500);

            // Each TEXT line carries 1500 letters plus its fields, so only two fit in 4096 bytes,
            // and the two oldest are expected to be dropped. With L bytes per line, 2L+1 bytes are
            // returned and 2L+2 are dropped.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_StartLogStream(handle, new LogStreamOptions { MaxBufferBytes = 4096, Channels = new[] { 3 } }, out object stream));
            for (int i = 1; i <= 4; i++)
                Command(handle, "#3*TEXT" + i + " " + text);
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_StopLogStream(stream, out LogStreamResult result));

            Assert.Equal(2, result.LinesReturned);
            Assert.Equal(2, result.LinesDropped);
            Assert.Contains("|TEXT3 ", result.Data);
            Assert.Contains("|TEXT4 ", result.Data);
            // Lines of one length: two dropped, each with its separator, against two kept with one.
            Assert.Equal(result.BytesReturned + 1, result.BytesDropped);
            manager.FR_CloseCommunication(handle);
        }
    }
}
