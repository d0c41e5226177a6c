using ALLAVIK;
using ProgrammerStandIn;
using Xunit;

namespace ALLAVIK.Tests
{
    /// <summary>
    /// The programmer stand-in of stubs/, started in the test process with its own file folder,
    /// on the loopback address of one test class (the logger port 1235 is fixed).
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        public const int Workers = 4;
        public readonly string Address;
        public readonly string Folder = Directory.CreateTempSubdirectory("standin").FullName;
        private readonly Programmer programmer;

        protected StandIn(string address)
        {
            Address = address;
            programmer = Programmer.Start(new StandInOptions { Address = address, Port = 1234, Folder = Folder, Workers = Workers });
        }

        public string Settings => Address + ":1234";

        /// <summary>
        /// Opens a LAN handle on a new ComManager.
        /// </summary>
        public object Open(ComManager manager)
        {
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_OpenCommunication(out object handle, "LAN", Settings));
            return handle;
        }

        public void Dispose()
        {
            programmer.Dispose();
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
}
