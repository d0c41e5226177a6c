using System.Runtime.InteropServices;

namespace ALLAVIK
{
    /// <summary>
    /// COM interface of ComManager, the library's public entry. Each method is documented on
    /// ComManager.
    /// </summary>
    [ComVisible(true)]
    [Guid("3E8A52C4-91D7-4B0F-A6E2-7C15D9F40B83")]
    public interface IComManager
    {
        ALLAVIK_ERRORS FR_OpenCommunication(out object handle, string port, string settings);
        ALLAVIK_ERRORS FR_CloseCommunication(object handle);
        ALLAVIK_ERRORS FR_SendCommand(object handle, string command);
        ALLAVIK_ERRORS FR_SendCommand_Ex(object handle, int[] target_channels, string command);
        ALLAVIK_ERRORS FR_GetAnswer(object handle, out string answer, int timeout_ms);
        ALLAVIK_ERRORS FR_SendFile(object handle, string src_filename, string dst_path, TransferProgressHandler progress);
        ALLAVIK_ERRORS FR_GetFile(object handle, string src_filename, string dst_path, string file_type, TransferProgressHandler progress);
        string FR_GetDllVersion();
        string FR_GetLastErrorMessage();
        ALLAVIK_ERRORS FR_RunProject(object handle, string project_name, int[] channels, int timeout_ms, ProjectExecutionHandler callback);
        ALLAVIK_ERRORS FR_GetLogger(string ip_address, out FR_Logger logger);
        ALLAVIK_ERRORS FR_DisposeLogger(FR_Logger logger);
        ALLAVIK_ERRORS FR_EncryptData(object handle, byte[] input, out byte[] output, out byte[] header);
        ALLAVIK_ERRORS FR_GetPublicKey(object handle);
        string FR_HexToAsciiStream(byte[] input);
        ALLAVIK_ERRORS FR_DynMemBeginEncryption(object handle, out byte[] header);
        ALLAVIK_ERRORS FR_DynMemEncryptData(object handle, byte[] input, out byte[] output);
        ALLAVIK_ERRORS FR_DynMemResetEncryption(object handle);
        ALLAVIK_ERRORS FR_SendCommandToAMPlus(object handle, int amplus_port, string command);
        ALLAVIK_ERRORS FR_SendFileToAMPlus(object handle, string src_filename, string file_type, int amplus_port, TransferProgressHandler progress);
        ALLAVIK_ERRORS FR_GetFileFromAMPlus(object handle, string src_filename, string dst_path, string file_type, int amplus_port, TransferProgressHandler progress);
        ALLAVIK_ERRORS FR_FetchLog(object handle, LogFetchOptions options, out LogFetchResult result);
        ALLAVIK_ERRORS FR_StartLogStream(object handle, LogStreamOptions options, out object log_handle);
        ALLAVIK_ERRORS FR_StopLogStream(object log_handle, out LogStreamResult result);
    }
}
