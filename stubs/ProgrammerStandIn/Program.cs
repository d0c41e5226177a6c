// Stand-in for the programmer, for running and testing the library without the hardware.
// It follows ../shared/device-protocol.md and nothing of a real programmer beyond it.
namespace ProgrammerStandIn
{
    public static class Program
    {
        /// <summary>
        /// Options: --address A (127.0.0.1), --port P (1234; 0 for no LAN), --folder DIR (./files),
        /// --workers N (4), --serial-number SN (SN0001), --device PATH (a serial device to serve),
        /// --baud B (115200). Runs until it is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            StandInOptions options = new StandInOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--address": options.Address = value; break;
                    case "--port": options.Port = int.Parse(value); break;
                    case "--folder": options.Folder = value; break;
                    case "--workers": options.Workers = int.Parse(value); break;
                    case "--serial-number": options.SerialNumber = value; break;
                    case "--device": options.Device = value; break;
                    case "--baud": options.Baud = int.Parse(value); break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }

            using (Programmer programmer = Programmer.Start(options))
            {
                Console.WriteLine("programmer stand-in: " + programmer.Describe());
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
