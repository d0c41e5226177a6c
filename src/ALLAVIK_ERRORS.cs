namespace ALLAVIK
{
    /// <summary>
    /// Return codes of every library call. RET_OK is success; FR_ErrorTable.SetError gives the
    /// readable text of each other code.
    /// </summary>
    public enum ALLAVIK_ERRORS
    {
        RET_OK = 0,
        RET_ERR_CHANNEL_CLOSED,
        RET_ERR_CLOSE_CHANNEL,
        RET_ERR_DYNMEM_BEGIN_ENCRYPTION,
        RET_ERR_DYNMEM_ENCRYPT_DATA,
        RET_ERR_DYNMEM_RESET_ENCRYPTION,
        RET_ERR_DYNMEM_SESSION_NOT_ACTIVE,
        RET_ERR_EMPTY_FILE,
        RET_ERR_ENCRYPT_DATA,
        RET_ERR_ENCRYPT_INVALID_DATA,
        RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY,
        RET_ERR_FAST_GET,
        RET_ERR_FILE_NOT_FOUND,
        RET_ERR_FILE_OPEN,
        RET_ERR_GET_ANSWER,
        RET_ERR_GET_BUFFER,
        RET_ERR_GET_CHAR,
        RET_ERR_GET_FILE,
        RET_ERR_GET_PUBLIC_KEY,
        RET_ERR_GET_PUBLIC_KEY_RETRIEVAL,
        RET_ERR_INVALID_AMPLUS_PORT,
        RET_ERR_INVALID_BAUDRATE,
        RET_ERR_INVALID_COMMAND,
        RET_ERR_INVALID_DEST_PATH,
        RET_ERR_INVALID_FORMAT,
        RET_ERR_INVALID_HANDLE,
        RET_ERR_INVALID_IP,
        RET_ERR_INVALID_LOGGER,
        RET_ERR_INVALID_PORT,
        RET_ERR_INVALID_SOURCE_PATH,
        RET_ERR_LOGGER_INVALID_FORMAT,
        RET_ERR_LOG_CONNECT_FAILED,
        RET_ERR_LOG_FETCH_FAILED,
        RET_ERR_LOG_INVALID_DIR,
        RET_ERR_LOG_INVALID_OPTIONS,
        RET_ERR_LOG_NOT_ACTIVE,
        RET_ERR_OPEN_CHANNEL,
        RET_ERR_RECEIVE_TIMEOUT,
        RET_ERR_RUN_PROJECT,
        RET_ERR_SEND_BUFFER,
        RET_ERR_SEND_CHAR,
        RET_ERR_SEND_COMMAND,
        RET_ERR_SEND_FILE,
        RET_ERR_UNKNOWN
    }

    /// <summary>
    /// Reports the progress of a file transfer, in whole percent.
    /// </summary>
    /// <param name="progress">0 to 100</param>
    public delegate void TransferProgressHandler(int progress);

    /// <summary>
    /// Reports the end of a project run on one channel.
    /// </summary>
    /// <param name="channel">Channel that answered</param>
    /// <param name="success">true for an answer closed by '>', false for one closed by '!'</param>
    public delegate void ProjectExecutionHandler(int channel, bool success);
}
