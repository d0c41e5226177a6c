using System.Diagnostics;
using ALLAVIK;
using ProgrammerStandIn;
using Xunit;

namespace ALLAVIK.Tests
{
    /// <summary>
    /// The programmer stand-in of stubs/, started in the test process with its own file folder:
    /// on LAN, on the loopback address of one test class (the logger port 1235 is fixed); on USB,
    /// at one end of a pty pair whose other end is the port name that the library opens.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        public const int Workers = 4;
        public readonly string Address;
        public readonly string ComPort;
        public readonly string Folder = Directory.CreateTempSubdirectory("standin").FullName;
        private readonly PtyPair pty;
        private readonly Programmer programmer;

        protected StandIn(string address, string comPort = null)
        {
            Address = address;
            ComPort = comPort;
            StandInOptions options = new StandInOptions { Address = address, Port = 1234, Folder = Folder, Workers = Workers };
            if (comPort != null)
            {
                pty = new PtyPair(comPort);
                options.Port = 0;
                options.Device = pty.OtherEnd;
            }
            programmer = Programmer.Start(options);
        }

        /// <summary>
        /// Opens a handle on the manager: "LAN" with address:port, or the COM port at 115200.
        /// </summary>
        public object Open(ComManager manager)
        {
            ALLAVIK_ERRORS rc = ComPort == null
                ? manager.FR_OpenCommunication(out object handle, "LAN", Address + ":1234")
                : manager.FR_OpenCommunication(out handle, ComPort, "115200");
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, rc);
            return handle;
        }

        public void Dispose()
        {
            programmer.Dispose();
            pty?.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Number of closed answers in an answer text: one line ending in '>' or '!' each.
        /// </summary>
        public static int Answers(string answer)
        {
            return answer.Split('\n').Count(line => line.EndsWith(">") || line.EndsWith("!"));
        }
    }

    /// <summary>
    /// A pty pair made by socat in the working folder: Name ("COM7") for the library, OtherEnd for
    /// its peer.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        public readonly string Name;
        public readonly string OtherEnd;
        private readonly Process socat;

        public PtyPair(string name)
        {
            Name = name;
            OtherEnd = Path.GetFullPath(name + ".peer");
            File.Delete(name);
            File.Delete(OtherEnd);
            socat = Process.Start("socat", $"pty,raw,echo=0,link={name} pty,raw,echo=0,link={OtherEnd}");
            for (int i = 0; i < 100 && !(File.Exists(name) && File.Exists(OtherEnd)); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            socat.Dispose();
            File.Delete(Name);
            File.Delete(OtherEnd);
        }
    }
}
