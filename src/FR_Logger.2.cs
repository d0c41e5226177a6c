/*
 * Reads raw data from a TCP connection for COM callers, reporting each outcome as an
 * ALLAVIK_ERRORS code instead of throwing. The byte overload polls and returns at once when
 * nothing is waiting. The string overload blocks on the stream and decodes up to 1024 bytes as
 * UTF-8. Both need the client connected first: GetStream fails otherwise, and that failure becomes
 * RET_ERR_GET_BUFFER.
 */
namespace ALLAVIK
{
    using System;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    
    [ComVisible(true)]
    [Guid("DBA961D2-7882-41E8-A6EA-6427E165EC15")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FR_Logger : TcpClient, IFR_Logger
    {
        public FR_Logger() : base()
        { }

        // Net receive Byte
        public ALLAVIK_ERRORS Read(byte[] buffer, int size, out int readBytes)
        {
            // A size larger than ReceiveBufferSize is refused before any read. If buffer holds
            // fewer than size bytes, stream.Read throws, and the catch turns that into
            // RET_ERR_GET_BUFFER.
            readBytes = 0;

            // receive buffer size is too large
            if (size > this.ReceiveBufferSize)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
            }

            try
            {
                NetworkStream stream = this.GetStream();

                if (stream.CanRead)
                {
                    // check for available data before starting read
                    if (stream.DataAvailable)
                    {
                        // Reading only when DataAvailable keeps this from blocking. With nothing
                        // waiting, the method returns RET_OK with readBytes 0. Read may also
                        // return fewer than size bytes.
                        readBytes = stream.Read(buffer, 0, size);
                    }
                }
                else
                {
                    return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
                }
                return ALLAVIK_ERRORS.RET_OK;
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
            }
        }

        // Net receive Buffer
        public ALLAVIK_ERRORS Read(out string buff, out int readBytes)
        {
            readBytes = 0;
            buff = string.Empty;

            Byte[] recBuf = new byte[1024];
            try
            {
                NetworkStream stream = this.GetStream();

                if (stream.CanRead)
                {
                    // This blocks until data arrives. When the peer has closed the connection, it
                    // returns 0, which leaves buff empty and still returns RET_OK.
                    readBytes = stream.Read(recBuf, 0, recBuf.Length);
                    buff = Encoding.UTF8.GetString(recBuf, 0, readBytes);
                }
                else
                {
                    return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
                }

                return ALLAVIK_ERRORS.RET_OK;
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
            }
        }
    }
}
