namespace ALLAVIK
{
    /// <summary>
    /// A link to one programmer, over LAN (FR_TCP_Client) or USB (FR_USB_Host). ComManager hands
    /// it out as the handle of FR_OpenCommunication; Error holds the text of the last failure.
    /// </summary>
    internal interface IHandle
    {
        string Error { get; set; }

        ALLAVIK_ERRORS CloseCommunication();
        ALLAVIK_ERRORS SendCommand(string command);
        ALLAVIK_ERRORS SendCommandEx(string command, int[] channels);
        ALLAVIK_ERRORS GetAnswer(out string full_answer, int timeout_ms);
        ALLAVIK_ERRORS SendFile(string src_filename, string file_type, TransferProgressHandler progress);
        ALLAVIK_ERRORS GetFile(string src_filename, string dst_path, string file_type, TransferProgressHandler progress);
        ALLAVIK_ERRORS RunProject(string project_name, int[] channels, int timeout_ms, ProjectExecutionHandler callback);
        ALLAVIK_ERRORS GetPublicKey();
        ALLAVIK_ERRORS EncryptData(byte[] input, out byte[] output, out byte[] header);
        ALLAVIK_ERRORS DynMemBeginEncryption(out byte[] header);
        ALLAVIK_ERRORS DynMemEncryptData(byte[] input, out byte[] output);
        ALLAVIK_ERRORS DynMemResetEncryption();
        ALLAVIK_ERRORS SendCommandToAMPlus(int amplusPort, string command);
        ALLAVIK_ERRORS SendFileToAMPlus(string src_filename, string file_type, int amplusPort, TransferProgressHandler progress);
        ALLAVIK_ERRORS GetFileFromAMPlus(string src_filename, string dst_path, string file_type, int amplusPort, TransferProgressHandler progress);

        /// <summary>
        /// The programmer's IP address, or null where the link has none (USB).
        /// </summary>
        string GetRemoteEndpoint();
    }
}
