/*
 * Tests the logger socket. FR_GetLogger connects to a StandIn's logger port, and commands sent on
 * a separate handle cause log lines there. FR_Logger.Read returns those lines either as text with
 * a count or into a caller's byte buffer. FR_DisposeLogger closes the logger, after which the same
 * object is refused. An address without a port, or one whose port has nothing listening, fails
 * before any logger is returned.
 */
using System.Text;
using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    public sealed class LoggerStandIn : StandIn
    {
        public LoggerStandIn() : base("127.0.0.3") { }
    }

    /// <summary>
    /// The logger socket through FR_GetLogger, FR_Logger.Read and FR_DisposeLogger.
    /// </summary>
    public class LoggerTests : IClassFixture<LoggerStandIn>
    {
        private readonly LoggerStandIn standIn;
        private readonly ComManager manager = new ComManager();

        public LoggerTests(LoggerStandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void Logger_ReadsTheLinesThatCommandsCause()
        {
            // The logger is opened before the command handle, so it is already connected when the
            // first command is sent.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetLogger(standIn.Address + ":" + LogStreamSession.LOGGER_PORT, out FR_Logger logger));
            object handle = standIn.Open(manager);
            // A blocking read that gets nothing fails after this, instead of waiting for ever.
            logger.ReceiveTimeout = 5000;

            manager.FR_SendCommand(handle, "#3*HELLO");
            manager.FR_GetAnswer(handle, out _, 3000);
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, logger.Read(out string text, out int count));
            // A single read may return only part of the output, so reading goes on until the
            // channel 3, level 2 line has arrived.
            while (!text.Contains("3|2|"))
            {
                Assert.Equal(ALLAVIK_ERRORS.RET_OK, logger.Read(out string more, out count));
                text += more;
            }
            Assert.Matches(@"3\|2\|\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3}\|HELLO\n", text);

            manager.FR_SendCommand(handle, "#2*RUN none");
            manager.FR_GetAnswer(handle, out _, 3000);
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[1024];
            // The byte-buffer reads stop at a five-second deadline, and each chunk is decoded as
            // UTF-8 before the text is searched.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!received.ToString().Contains("RUN none\n") && DateTime.UtcNow < deadline)
            {
                Assert.Equal(ALLAVIK_ERRORS.RET_OK, logger.Read(buffer, buffer.Length, out count));
                received.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            Assert.Contains("2|4|", received.ToString());

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_DisposeLogger(logger));
            // A second dispose of the same logger is refused with its own error text.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_LOGGER, manager.FR_DisposeLogger(logger));
            Assert.Equal("Logger is null or does not exist", manager.FR_GetLastErrorMessage());
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void GetLogger_RefusesAnAddressWithoutPortAndOneWhereNothingListens()
        {
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_LOGGER_INVALID_FORMAT, manager.FR_GetLogger(standIn.Address, out FR_Logger logger));
            Assert.Null(logger);
            Assert.StartsWith("Wrong address parameter format", manager.FR_GetLastErrorMessage());

            // Port 1 is written in the right form but nothing listens there, so the connect itself
            // fails.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL, manager.FR_GetLogger(standIn.Address + ":1", out logger));
            Assert.Null(logger);
            Assert.StartsWith("Cannot open communication port", manager.FR_GetLastErrorMessage());
        }
    }
}
