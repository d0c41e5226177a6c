/*
 * Tests what ComManager refuses before any connection is tried: bad port and settings strings,
 * null handles, and the version and hex helpers. Each refusal sets a last-error text that
 * FR_GetLastErrorMessage returns once. The read after that returns an empty string.
 */
using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    /// <summary>
    /// What ComManager refuses before any programmer is reached, each with its last error text,
    /// which a read clears.
    /// </summary>
    public class RefusalTests
    {
        /// <summary>
        /// The rows expect these refusals. A LAN setting needs address:port. An octet of 300 is not
        /// an IP. The LAN port must be a number in range, so port and 70000 both fail. A COM port
        /// needs a number that is an accepted baud rate. USB with a baud rate is refused as a port.
        /// </summary>
        [Theory]
        [InlineData("USB", "115200", ALLAVIK_ERRORS.RET_ERR_INVALID_PORT, "Invalid communication port")]
        [InlineData("LAN", "127.0.0.1", ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT, "Wrong settings parameter format")]
        [InlineData("LAN", "300.1.2.3:1234", ALLAVIK_ERRORS.RET_ERR_INVALID_IP, "Invalid IP address")]
        [InlineData("LAN", "127.0.0.1:port", ALLAVIK_ERRORS.RET_ERR_INVALID_PORT, "Invalid communication port")]
        [InlineData("LAN", "127.0.0.1:70000", ALLAVIK_ERRORS.RET_ERR_INVALID_PORT, "Invalid communication port")]
        [InlineData("COM7", "12345", ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE, "Invalid baudrate")]
        [InlineData("COM7", "fast", ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT, "Wrong settings parameter format")]
        public void OpenCommunication_RefusesBadSettings(string port, string settings, ALLAVIK_ERRORS expected, string text)
        {
            ComManager manager = new ComManager();

            Assert.Equal(expected, manager.FR_OpenCommunication(out object handle, port, settings));
            Assert.Null(handle);
            Assert.StartsWith(text, manager.FR_GetLastErrorMessage());
            Assert.Equal(string.Empty, manager.FR_GetLastErrorMessage());
        }

        [Fact]
        public void Calls_RefuseAnUnknownHandle()
        {
            ComManager manager = new ComManager();

            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE, manager.FR_SendCommand(null, "#GETENGSTATUS"));
            Assert.Equal("Handle is null or does not exist", manager.FR_GetLastErrorMessage());
            // Even for an unknown handle, answer is set to an empty string rather than left null.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE, manager.FR_GetAnswer(null, out string answer, 100));
            Assert.Equal(string.Empty, answer);
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE, manager.FR_CloseCommunication(null));
            Assert.Equal("Handle is null or does not exist", manager.FR_GetLastErrorMessage());
            Assert.Equal(string.Empty, manager.FR_GetLastErrorMessage());
        }

        [Fact]
        public void Helpers_GiveVersionAndHex()
        {
            ComManager manager = new ComManager();

            Assert.Equal(typeof(ComManager).Assembly.GetName().Version.ToString(), manager.FR_GetDllVersion());
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", manager.FR_GetDllVersion());
            // Each byte becomes two lowercase hex digits with no separator, so 00, 0a and ff give
            // 000aff.
            Assert.Equal("000aff", manager.FR_HexToAsciiStream(new byte[] { 0x00, 0x0A, 0xFF }));
        }
    }
}
