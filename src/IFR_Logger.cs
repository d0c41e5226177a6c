using System.Runtime.InteropServices;

namespace ALLAVIK
{
    /// <summary>
    /// COM interface of FR_Logger, the reader of the programmer's logger socket.
    /// </summary>
    [ComVisible(true)]
    [Guid("5C0E7B1A-2F43-4D8E-9A61-3B7D0C2E8F54")]
    public interface IFR_Logger
    {
        /// <summary>
        /// Reads what has arrived, at most size bytes, without waiting.
        /// </summary>
        ALLAVIK_ERRORS Read(byte[] buffer, int size, out int readBytes);

        /// <summary>
        /// Waits for the next block, at most 1024 bytes, and returns it as text.
        /// </summary>
        ALLAVIK_ERRORS Read(out string buff, out int readBytes);
    }
}
