using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace ALLAVIK
{
/// <summary>
/// FR_COM_MANAGER Module
/// </summary>
    [ComVisible(true)]
    [Guid("944AEC7C-60CC-48BE-A671-9043D461A0F1")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ComManager : IComManager
    {
        /// <summary>
        /// Registry of live handles. Every call checks membership, so only handles opened through
        /// this instance are accepted, and a closed handle is rejected.
        /// </summary>
        List<IHandle> handles;
        List<FR_Logger> loggers;
        /// <summary>
        /// Live log streams, started by FR_StartLogStream and taken out by FR_StopLogStream.
        /// </summary>
        List<LogStreamSession> logStreams;
        /// <summary>
        /// Holds the text of the most recent failure only. Each failure overwrites it, and reading
        /// it clears it.
        /// </summary>
        string last_error_message;

        /// <summary>
        /// Starts with no open handles, no loggers, no log streams and no pending error text.
        /// </summary>
        public ComManager()
        {
            handles = new List<IHandle>();
            loggers = new List<FR_Logger>();
            logStreams = new List<LogStreamSession>();
            last_error_message = string.Empty;
        }

        /// <summary>
        /// FR_OPEN_COMMUNICATION()
        /// </summary>
        /// <param name="handle">Handle for the communication will be stored in this variable</param>
        /// <param name="port">Valid port selector: LAN for Ethernet, COMx for USB</param>
        /// <param name="settings"> IP:PORT for LAN, "Baudrate" for COM</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_OpenCommunication(out object handle, string port, string settings)
        {
            handle = null;

            // LAN port routine
            if(port.Equals("LAN",StringComparison.OrdinalIgnoreCase))
            {
                // The setting must split into exactly two parts, so an address containing ':'
                // (IPv6) is rejected as a format error.
                string[] parts = settings.Split(':');

                // Check if current settings are valid
                if(parts.Length != 2)
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT;
                }

                if (!IPAddress.TryParse(parts[0], out IPAddress address))
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_IP);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_IP;
                }

                if (!int.TryParse(parts[1], out int port_number))
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_PORT);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_PORT;
                }

                // try to open connection
                FR_TCP_Client commUnit = new FR_TCP_Client();
                try
                {
                    // A port number outside 0 to 65535 passes TryParse but makes BeginConnect
                    // throw ArgumentOutOfRangeException, which is reported as
                    // RET_ERR_INVALID_PORT.
                    var result = commUnit.BeginConnect(address, port_number, null, null);

                    // Wait 5 sec until connection established
                    if (result.AsyncWaitHandle.WaitOne(5000))
                    {
                        commUnit.EndConnect(result);
                    }
                    else
                    {
                        commUnit.CloseCommunication();
                        last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL);
                        return ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL;
                    }

                    // Retrieve available addresses
                    commUnit.GetActiveChannels();

                    handle = commUnit;

                    handles.Add(commUnit);

                    return ALLAVIK_ERRORS.RET_OK;
                }
                catch(ArgumentOutOfRangeException)
                {
                    commUnit.CloseCommunication();
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_PORT);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_PORT;
                }
                catch(System.Net.Sockets.SocketException)
                {
                    commUnit.CloseCommunication();
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL);
                    return ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL;
                }
                catch(ObjectDisposedException)
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL);
                    return ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL;
                }
            }
            else if(port.StartsWith("COM"))            // USB port routine
            {
                if(!int.TryParse(settings,out int baud_rate))
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT;
                }

                // Only these seven rates are accepted. Any other value is refused before the port
                // is touched.
                if(!(baud_rate == 115200 || baud_rate == 57600 || baud_rate == 38400 || baud_rate == 19200 || baud_rate == 9600 || baud_rate ==4800 || baud_rate == 2400))
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE;
                }

                // Try to open port connection and retrieve available addresses
                try
                {
                    FR_USB_Host commUnit = new FR_USB_Host(port, baud_rate, Parity.None, 8, StopBits.One);

                    commUnit.Open();

                    // A port that opens but cannot list channels is closed again, so it is not
                    // left held.
                    if(commUnit.GetActiveChannels()!=ALLAVIK_ERRORS.RET_OK)
                    {
                        commUnit.Close();
                        last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL);
                        return ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL;
                    }

                    handle = commUnit;

                    handles.Add(commUnit);

                    return ALLAVIK_ERRORS.RET_OK;
                }
                catch (UnauthorizedAccessException)
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL);
                    return ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL;
                }
                catch (ArgumentOutOfRangeException)
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE;
                }
                catch (ArgumentException)
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_PORT);
                    return ALLAVIK_ERRORS.RET_ERR_INVALID_PORT;
                }
                catch (IOException)
                {
                    last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL);
                    return ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL;
                }
            }

            last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_PORT);
            return ALLAVIK_ERRORS.RET_ERR_INVALID_PORT;
        }

        /// <summary>
        /// FR_CLOSE_COMMUNICATION()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_CloseCommunication(object handle)
        {
            IHandle my_Handle = (IHandle)handle;

            if(my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if(my_Handle.CloseCommunication()!=ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_CLOSE_CHANNEL;
            }

            // The handle is removed only after a successful close. On failure it stays registered,
            // so the close can be retried.
            handles.RemoveAt(handles.IndexOf(my_Handle));

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_SEND_COMMAND()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="command">Command to be sent</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_SendCommand(object handle, string command)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if(command == null || command.Equals(string.Empty))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND;
            }

            if(my_Handle.SendCommand(command)!=ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_SEND_COMMAND_EX()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="target_channels">Array of target channels in a signal processor</param>
        /// <param name="command">Command to be sent</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_SendCommand_Ex(object handle, int[] target_channels, string command)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (command == null || command == string.Empty)
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND;
            }

            // An empty channel list is reported with the same code as an empty command.
            if (target_channels == null || target_channels.Length < 1)
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND;
            }

            if (my_Handle.SendCommandEx(command, target_channels) != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_GET_ANSWER()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="answer">Data buffer where the answer will be stored</param>
        /// <param name="timeout_ms">Timeout in milliseconds</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_GetAnswer(object handle, out string answer, int timeout_ms)
        {
            IHandle my_Handle = (IHandle)handle;
            // Set before validation so that the out value is an empty string, not null, on every
            // failure path.
            answer = string.Empty;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.GetAnswer(out answer, timeout_ms) != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_SEND_FILE()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="src_filename">Name and full path of the file to be transferred</param>
        /// <param name="dst_path">Destination directory in the processor. Example "/ROM/DATA/". NOTE: root directory is '/'.</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_SendFile(object handle, string src_filename, string dst_path, TransferProgressHandler progress)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if(my_Handle.SendFile(src_filename,dst_path,progress)!=ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_GET_FILE()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="src_filename">Name of the file to be retrieved from the processor</param>
        /// <param name="dst_path">Destination path in the host application. Example: D:\myPath\. NOTE: no need for filename at the end of the path!.</param>
        /// <param name="file_type">File type: valid options are ".mfk",".lgf",".prs",".lmd",".cfg"</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_GetFile(object handle, string src_filename, string dst_path, string file_type, TransferProgressHandler progress)
        {
            IHandle my_Handle = (IHandle)handle;

            if(my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if(my_Handle.GetFile(src_filename,dst_path,file_type,progress)!=ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// GET_DLL_VERSION()
        /// </summary>
        /// <returns> A string containing the library version </returns>
        public string FR_GetDllVersion()
        {
            // Returns the four-part assembly version of this library.
            return typeof(ComManager).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// GET_LAST_ERROR_MSG()
        /// </summary>
        /// <returns> A string containing the library last error message</returns>
        public string FR_GetLastErrorMessage()
        {
            // Read-and-clear: a second call without a new failure returns an empty string.
            string message = last_error_message;
            last_error_message = string.Empty;
            return message;
        }

        /// <summary>
        /// FR_RUN_PROJECT()
        /// </summary>
        /// <param name="project_name">Name of the project to run (without extension)</param>
        /// <param name="channels">Array of target channels in a signal processor</param>
        /// <param name="callback">A Callback function to retrive project status updates</param>
        /// <returns></returns>
        public ALLAVIK_ERRORS FR_RunProject(object handle, string project_name, int[] channels, int timeout_ms, ProjectExecutionHandler callback)
        {
            IHandle my_Handle = (IHandle)handle;

            if(my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if(my_Handle.RunProject(project_name,channels,timeout_ms,callback)!=ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_RUN_PROJECT;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_GET_LOGGER()
        /// </summary>
        /// <param name="ip_address">logger IP address</param>
        /// <param name="logger">Existing or newly created logger object</param>
        /// <returns></returns>
        public ALLAVIK_ERRORS FR_GetLogger(string ip_address, out FR_Logger logger)
        {
            // Same address:port rule as LAN opening. A null ip_address throws instead of returning
            // an error code.
            string[] parts = ip_address.Split(':');

            logger = null;

            // Check if current settings are valid
            if (parts.Length != 2)
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_LOGGER_INVALID_FORMAT);
                return ALLAVIK_ERRORS.RET_ERR_LOGGER_INVALID_FORMAT;
            }

            if (!IPAddress.TryParse(parts[0], out IPAddress address))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_IP);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_IP;
            }

            if (!int.TryParse(parts[1], out int port_number))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_PORT);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_PORT;
            }

            // A new connection is made on every call. Only connections that succeed within 5000 ms
            // are tracked, and only tracked loggers can be disposed.
            logger = new FR_Logger();

            var result = logger.BeginConnect(address, port_number, null, null);

            // A refused connection throws in EndConnect and is reported like a timeout, as
            // FR_OpenCommunication does.
            try
            {
                if (result.AsyncWaitHandle.WaitOne(5000))
                {
                    logger.EndConnect(result);
                    loggers.Add(logger);
                    return ALLAVIK_ERRORS.RET_OK;
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
            }

            // The connection that failed is closed, so its socket is not left held.
            logger.Close();
            logger = null;
            last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL);
            return ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL;
        }

        /// <summary>
        /// FR_DISPOSE_LOGGER()
        /// </summary>
        /// <param name="logger">An existing logger object</param>
        /// <returns></returns>
        public ALLAVIK_ERRORS FR_DisposeLogger(FR_Logger logger)
        {
            // Loggers not obtained from FR_GetLogger on this instance are refused, as is disposing
            // the same logger twice.
            if (logger == null || !loggers.Contains(logger))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_LOGGER);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_LOGGER;
            }

            logger.Close();

            loggers.Remove(logger);

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_ENCRYPT_DATA()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="input">Cleartext data to be encrypted</param>
        /// <param name="output">Encrypted data stream</param>
        /// <param name="header">Encrypted header</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_EncryptData(object handle, byte[] input, out byte[] output, out byte[] header)
        {
            IHandle my_Handle = (IHandle)handle;

            output = null;

            header = null;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if(my_Handle.EncryptData(input,out output,out header)!= ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_DATA;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_GET_PUBLIC_KEY()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_GetPublicKey(object handle)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.GetPublicKey() != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_DYNMEM_BEGIN_ENCRYPTION()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="header">Encrypted header of the new dynamic memory session</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_DynMemBeginEncryption(object handle, out byte[] header)
        {
            IHandle my_Handle = (IHandle)handle;

            header = null;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.DynMemBeginEncryption(out header) != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_BEGIN_ENCRYPTION;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_DYNMEM_ENCRYPT_DATA()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="input">Cleartext chunk, encrypted in the order the device receives it</param>
        /// <param name="output">Encrypted chunk</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_DynMemEncryptData(object handle, byte[] input, out byte[] output)
        {
            IHandle my_Handle = (IHandle)handle;

            output = null;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.DynMemEncryptData(input, out output) != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_ENCRYPT_DATA;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_DYNMEM_RESET_ENCRYPTION()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_DynMemResetEncryption(object handle)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.DynMemResetEncryption() != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_RESET_ENCRYPTION;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_SEND_COMMAND_TO_AMPLUS()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="amplus_port">Gateway port 1..8 of the device to reach</param>
        /// <param name="command">Command to be sent; its answer is read with FR_GetAnswer</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_SendCommandToAMPlus(object handle, int amplus_port, string command)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.SendCommandToAMPlus(amplus_port, command) != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_SEND_FILE_TO_AMPLUS()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="src_filename">Name and full path of the file to be transferred</param>
        /// <param name="file_type">File type or destination directory on the device</param>
        /// <param name="amplus_port">Gateway port 1..8 of the device to reach</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_SendFileToAMPlus(object handle, string src_filename, string file_type, int amplus_port, TransferProgressHandler progress)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.SendFileToAMPlus(src_filename, file_type, amplus_port, progress) != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_GET_FILE_FROM_AMPLUS()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="src_filename">Name of the file to be retrieved from the device</param>
        /// <param name="dst_path">Destination path in the host application, without file name</param>
        /// <param name="file_type">File type</param>
        /// <param name="amplus_port">Gateway port 1..8 of the device to reach</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_GetFileFromAMPlus(object handle, string src_filename, string dst_path, string file_type, int amplus_port, TransferProgressHandler progress)
        {
            IHandle my_Handle = (IHandle)handle;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (my_Handle.GetFileFromAMPlus(src_filename, dst_path, file_type, amplus_port, progress) != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = my_Handle.Error;
                return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_FETCH_LOG()
        /// </summary>
        /// <param name="handle">Previously acquired communication handle</param>
        /// <param name="options">Where the session folder goes, and how the log is filtered and split</param>
        /// <param name="result">Files written, and their line counts</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_FetchLog(object handle, LogFetchOptions options, out LogFetchResult result)
        {
            IHandle my_Handle = (IHandle)handle;

            result = null;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            ALLAVIK_ERRORS ret = LogFetcher.Fetch(my_Handle, my_Handle.GetRemoteEndpoint(), options, out result);
            if (ret != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = FR_ErrorTable.SetError(ret);
                return ret;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_START_LOG_STREAM()
        /// </summary>
        /// <param name="handle">Previously acquired LAN communication handle</param>
        /// <param name="options">Filter and buffer bound of the stream</param>
        /// <param name="log_handle">Handle of the started stream, for FR_StopLogStream</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_StartLogStream(object handle, LogStreamOptions options, out object log_handle)
        {
            IHandle my_Handle = (IHandle)handle;

            log_handle = null;

            if (my_Handle == null || !handles.Contains(my_Handle))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE;
            }

            if (!LogStreamSession.ValidateOptions(options))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_OPTIONS);
                return ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_OPTIONS;
            }

            // The logger port is on the programmer's address, so a link without one (USB) cannot
            // stream.
            string remote_ip = my_Handle.GetRemoteEndpoint();
            if (remote_ip == null)
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_LOG_CONNECT_FAILED);
                return ALLAVIK_ERRORS.RET_ERR_LOG_CONNECT_FAILED;
            }

            LogStreamSession session = new LogStreamSession(remote_ip, my_Handle, options);
            ALLAVIK_ERRORS ret = session.Start();
            if (ret != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = FR_ErrorTable.SetError(ret);
                return ret;
            }

            logStreams.Add(session);
            log_handle = session;

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_STOP_LOG_STREAM()
        /// </summary>
        /// <param name="log_handle">Handle returned by FR_StartLogStream</param>
        /// <param name="result">The lines collected, and the counts of those dropped</param>
        /// <returns>An integer: RET_OK if success. Error code otherwise.</returns>
        public ALLAVIK_ERRORS FR_StopLogStream(object log_handle, out LogStreamResult result)
        {
            LogStreamSession session = (LogStreamSession)log_handle;

            result = null;

            // Streams not started on this instance are refused, as is stopping the same stream
            // twice.
            if (session == null || !logStreams.Contains(session))
            {
                last_error_message = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_LOG_NOT_ACTIVE);
                return ALLAVIK_ERRORS.RET_ERR_LOG_NOT_ACTIVE;
            }

            ALLAVIK_ERRORS ret = session.Stop(out result);
            logStreams.Remove(session);
            if (ret != ALLAVIK_ERRORS.RET_OK)
            {
                last_error_message = FR_ErrorTable.SetError(ret);
                return ret;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// FR_HEX_TO_ASCII_STREAM()
        /// </summary>
        /// <param name="input">Hex Data to be converted in Ascii format</param>
        /// <returns>A string with the hexadecimal representation of the input.</returns>
        public string FR_HexToAsciiStream(byte[] input)
        {
            // Two lowercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff". A null input
            // throws NullReferenceException.
            StringBuilder sOut = new StringBuilder(input.Length * 2);

            foreach (byte encByte in input)
            {
                sOut.AppendFormat("{0:x2}", encByte);
            }

            return sOut.ToString();
        }
    }
}
