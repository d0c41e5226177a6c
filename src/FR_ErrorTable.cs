/*
 * Turns an error code into the text that ComManager keeps as its last error message. SetError
 * scans the fixed table in order and returns the description of the first entry with a matching
 * code. It keeps no state of its own, so each call reads only the static table. A code with no
 * entry in the table gives an empty string, and the caller then stores that empty string as its
 * message.
 */
using System.Collections.Generic;

namespace ALLAVIK
{
    /// <summary>
    /// Pairs one error code with its text. Because this is a struct, the foreach in SetError works
    /// on a copy of each entry, not on the array element itself.
    /// </summary>
    internal struct ExtendedError
    {
        public ALLAVIK_ERRORS Code;
        public string Descr;

        public ExtendedError(ALLAVIK_ERRORS code, string descr)
        {
            Code = code;
            Descr = descr;
        }
    }
    internal class FR_ErrorTable
    {
        /// <summary>
        /// Order matters only when a code appears more than once, because the scan stops at the
        /// first match. Several codes in ComManager, such as those from the log stream and public
        /// key calls, have no entry here.
        /// </summary>
        public static readonly ExtendedError[] List =
        {
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE,"Handle is null or does not exist"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_LOGGER,"Logger is null or does not exist"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_PORT,"Invalid communication port. Must be LAN for Ethernet, COMx for USB."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_IP,"Invalid IP address or port. Valid port value is 192.168.1.100:1234."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT,"Wrong settings parameter format. Valid format is 192.168.1.100:1234 for LAN."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE,"Invalid baudrate for USB serial communication."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL,"Cannot open communication port. Please verify connections and that no other programs are currently using the same port"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_CLOSE_CHANNEL,"Error during close communication."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED,"Failed to send command. Communication port is closed"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER,"Serial transmission error."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_BUFFER,"Serial reception error."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND,"An error occurred during a command transmission."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER,"An error occurred during the answer reception."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT,"Timeout occurred during answer reception"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE,"An error occurred during the file transmission."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_FILE,"An error occurred during the file reception."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN,"Unable to open file. Please check the file name and path."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH,"Invalid destination path."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH,"Invalid source path."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND,"Unable to open file. Please check the file name and path."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE,"Selected file is an empty file and won't be transferred."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND,"Command is null or empty string."),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_LOGGER_INVALID_FORMAT,"Wrong address parameter format. Valid format is 192.168.1.100:1235"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA,"Input data to be encrypted are not valid or do not exist"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY,"Public key missing. Use FR_Get_Public_Key() and try again"),
            new ExtendedError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL,"Public key retrieval error. OS version too old or key pair not yet generated"),
        };

        /// <summary>
        /// Despite the name, this sets nothing and only returns text. For example,
        /// RET_ERR_INVALID_BAUDRATE is the sixth entry, so the loop passes five entries and returns
        /// "Invalid baudrate for USB serial communication."
        /// </summary>
        public static string SetError(ALLAVIK_ERRORS code)
        {
            foreach(ExtendedError err in List)
            {
                if (err.Code == code)
                    return err.Descr;
            }

            // When no entry matches, the result is the empty string rather than null.
            // FR_GetLastErrorMessage then returns empty text even though the call failed.
            return string.Empty;
        }
    }
}
