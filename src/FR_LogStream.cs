/*
 * Two COM-visible data holders for log streaming. One holds the options: a channel filter, a
 * minimum level that defaults to 1 and a buffer cap. The other holds the result: text plus counts
 * of returned, dropped and malformed lines and bytes.
 */
using System.Runtime.InteropServices;

namespace ALLAVIK
{
    [ComVisible(true)]
    [Guid("9F3C2B8E-7A1D-4E62-B3D5-8C4A5E1D7F22")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogStreamResult
    {
        public string Data { get; set; }
        public long LinesReturned { get; set; }
        public long BytesReturned { get; set; }
        public long LinesDropped { get; set; }
        public long BytesDropped { get; set; }
        public long MalformedLines { get; set; }

        public LogStreamResult() { Data = string.Empty; }
    }

    [ComVisible(true)]
    [Guid("D8C7E2A1-3F4B-4C9D-9B8A-1E5F2A6D3C77")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogStreamOptions
    {
        public int[] Channels { get; set; }
        public int MinLevel { get; set; }
        public int MaxBufferBytes { get; set; }

        public LogStreamOptions()
        {
            MinLevel = 1;
            // The error table requires at least 4096 bytes for streams, and this default of
            // 2,097,152 bytes meets that.
            MaxBufferBytes = 2 * 1024 * 1024; // 2 MB
        }
    }
}
