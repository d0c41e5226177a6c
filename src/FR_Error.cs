/*
 * Pairs each listed ALLAVIK_ERRORS code with a readable description and looks the text up by code.
 * ExtendedError is a plain code/text pair, and FR_ErrorTable.List holds the entries in a fixed
 * array built once when the type is initialized. SetError walks that array to turn a code returned
 * by the other classes into text. A new error code needs its own entry in List, or the lookup
 * yields an empty string for it.
 */
namespace ALLAVIK
{
    /// <summary>
    /// Descriptive details about an ALLAVIK_ERRORS code
    /// </summary>
    internal struct ExtendedError
    {
        /// <summary>
        /// Error code
        /// </summary>
        public ALLAVIK_ERRORS Code;

        /// <summary>
        /// Readable error description
        /// </summary>
        public string Descr;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="code">Error code</param>
        /// <param name="descr">Readable description</param>
        public ExtendedError(ALLAVIK_ERRORS code, string descr)
        {
            // A struct constructor must assign every field before it returns, so both are set
            // here; a default ExtendedError instead has the zero enum value and a null Descr.
            Code = code;
            // Descr is stored as given, even null, and SetError would then return null for that
            // code instead of string.Empty.
            Descr = descr;
        }
    }

    /// <summary>
    /// Error table, contains more descriptive info about ALLAVIK_ERRORS return codes
    /// </summary>
    internal class FR_ErrorTable
    {
        /// <summary>
        /// Readable errors
        /// </summary>
        public static readonly ExtendedError[] List = new ExtendedError[]
        {
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE,
            "Handle is null or does not exist"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_LOGGER,
            "Logger is null or does not exist"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_PORT,
            "Invalid communication port. Must be LAN for Ethernet, COMx for USB."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_IP,
            "Invalid IP address or port. Valid port value is 192.168.1.100:1234."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT,
            "Wrong settings parameter format. Valid format is 192.168.1.100:1234 for LAN."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE,
            "Invalid baudrate for USB serial communication."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL,
            "Cannot open communication port. Please verify connections, baudrate and that no other programs are currently using the same port"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_CLOSE_CHANNEL,
            "Error during close communication."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED,
            "Failed to send command. Communication port is closed"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER,
            "Serial transmission error."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_BUFFER,
            "Serial reception error."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND,
            "An error occurred during a command transmission."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER,
            "An error occurred during the answer reception."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT, 
            "Timeout occurred during answer reception"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE,
            "An error occurred during the file transmission."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_FILE,
            "An error occurred during the file reception."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN,
            "Unable to open file. Please check the file name and path."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH,
            "Invalid destination path."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH,
            "Invalid source path."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND,
            "Unable to open file. Please check the file name and path."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE, 
            "Selected file is an empty file and won't be transferred."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND,
            "Command is null or empty string."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_LOGGER_INVALID_FORMAT,
            "Wrong address parameter format. Valid format is 192.168.1.100:1235"), 
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA,
            "Input data to be encrypted are not valid or do not exist"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY,
            "Public key missing. Use FR_Get_Public_Key() and try again"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL,
            "Public key retrieval error. OS version too old or key pair not yet generated"),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_DYNMEM_BEGIN_ENCRYPTION,
            "Unable to begin dynamic memory encryption session."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_DYNMEM_ENCRYPT_DATA,
            "Unable to encrypt dynamic memory data."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_DYNMEM_RESET_ENCRYPTION,
            "Unable to reset dynamic memory encryption session."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_DYNMEM_SESSION_NOT_ACTIVE,
            "Dynamic memory encryption session not active. Set header first."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT,
            "Invalid AMPlus port number. Must be between 1 and 8."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_LOG_NOT_ACTIVE,
            "Invalid log stream handle, or the stream has already been stopped. Pass the handle returned by FR_StartLogStream."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_LOG_CONNECT_FAILED,
            "Unable to connect to FlashRunner logger TCP port (1235). Real-time log streaming is LAN only; verify the network and that the handle is a LAN connection."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_DIR,
            "Log directory is null, empty, or cannot be created."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_LOG_INVALID_OPTIONS,
            "Invalid log options. Check MinLevel (1..4), Channels (1..32 worker, 55 master, 56..63 AM+), MaxBufferBytes (>=4096 for streams), and that SessionName/FolderPrefix/FilePrefix contain no path separators or invalid name characters (: * ? \" < > | / \\)."),
        new ExtendedError(ALLAVIK_ERRORS.RET_ERR_LOG_FETCH_FAILED,
            "Failed to download log file from FlashRunner internal filesystem.")
        };

        /// <summary>
        /// Despite its name this only reads the table and changes no state: it returns the
        /// description of the first entry whose Code equals code. For example,
        /// RET_ERR_LOG_FETCH_FAILED from LogFetcher.Fetch maps here to the text about the failed
        /// log download.
        /// </summary>
        public static string SetError(ALLAVIK_ERRORS code)
        {
            // A linear scan in table order, so the cost grows with the length of List. If a code
            // were ever listed twice, the entry nearer the top would win because the loop returns
            // on the first match.
            foreach (ExtendedError err in List)
            {
                // Comparison is by enum value, so two enum names that share a value would match
                // the same entry.
                if (err.Code == code)
                {
                    return err.Descr;
                }
            }

            // Reached for any code that has no entry, such as one added to the enum but not to
            // List. Returning string.Empty rather than null lets a caller print or concatenate the
            // result without a null check.
            return string.Empty;
        }
    }
}
