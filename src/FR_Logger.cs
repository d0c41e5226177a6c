using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace ALLAVIK
{
    /// <summary>
    /// TCP client for the device logger socket, exposed to COM with no generated class interface,
    /// so callers reach it only through IFR_Logger.
    /// </summary>
    [ComVisible(true)]
    [Guid("DBA961D2-7882-41E8-A6EA-6427E165EC15")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FR_Logger : TcpClient, IFR_Logger
    {
        /// <summary>
        /// Receive data from TCP Port
        /// </summary>
        /// <param name="buffer">read data buffer</param>
        /// <param name="size">read data size</param>
        /// <param name="readBytes">number of received bytes</param>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS Read(byte[] buffer, int size, out int readBytes)
        {
            readBytes = 0;

            // A request larger than the socket receive buffer is refused before any read is tried.
            if (size > ReceiveBufferSize)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
            }

            try
            {
                NetworkStream stream = GetStream();
                if (stream.CanRead)
                {
                    // This overload does not block. With nothing pending it returns RET_OK with
                    // readBytes 0, so a zero count does not mean the connection closed.
                    if (stream.DataAvailable)
                    {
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

        /// <summary>
        /// Receive one block of data from TCP Port
        /// </summary>
        /// <param name="buff">char buffer</param>
        /// <param name="readBytes">number of received bytes</param>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS Read(out string buff, out int readBytes)
        {
            readBytes = 0;
            buff = string.Empty;

            byte[] buffer = new byte[1024];

            try
            {
                NetworkStream stream = GetStream();
                if (stream.CanRead)
                {
                    // Read the first batch of the TcpServer response bytes.
                    readBytes = stream.Read(buffer, 0, buffer.Length);
                    buff = Encoding.UTF8.GetString(buffer, 0, readBytes);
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
