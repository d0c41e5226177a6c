// Stand-in for the programmer, for running and testing the library without the hardware.
// It follows ../shared/device-protocol.md and nothing of a real programmer beyond it.
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ProgrammerStandIn
{
    public sealed class StandInOptions
    {
        public string Address { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 1234;
        public string Folder { get; set; } = "files";
        public int Workers { get; set; } = 4;
        public string SerialNumber { get; set; } = "SN0001";
        public string Device { get; set; }
        public int Baud { get; set; } = 115200;
    }

    /// <summary>
    /// The programmer: its command port (LAN) and serial device (USB), its logger port 1235, its
    /// files in one folder (log.txt among them) and its RSA key.
    /// </summary>
    public sealed class Programmer : IDisposable
    {
        public const int LoggerPort = 1235;

        private static readonly string[] ExtraAnswerCommands =
            { "SGETERR", "CLRERR", "SETLOGLEVEL", "GETLOGLEVEL", "SHA256", "RSTENGSTATUS", "FRBREADCRC" };

        private readonly StandInOptions options;
        private readonly object gate = new object();
        private readonly List<TcpClient> loggerClients = new List<TcpClient>();
        private readonly List<IDisposable> open = new List<IDisposable>();
        private readonly RSA key = RSA.Create(3072);
        private readonly string publicKeyPem;
        private volatile bool stopped;

        private Programmer(StandInOptions options)
        {
            this.options = options;
            Directory.CreateDirectory(options.Folder);
            // The key pair is made here, at start, not at the first GETPUBKEY.
            publicKeyPem = key.ExportSubjectPublicKeyInfoPem();
        }

        /// <summary>
        /// Starts serving: the command and logger ports unless Port is 0, and the serial device
        /// when one is given.
        /// </summary>
        public static Programmer Start(StandInOptions options)
        {
            Programmer programmer = new Programmer(options);
            if (options.Port != 0)
            {
                IPAddress address = IPAddress.Parse(options.Address);
                TcpListener commands = new TcpListener(address, options.Port);
                TcpListener logger = new TcpListener(address, LoggerPort);
                commands.Start();
                logger.Start();
                programmer.open.Add(commands);
                programmer.open.Add(logger);
                programmer.Run(() => programmer.Accept(commands, client => programmer.Run(() => programmer.Serve(client.GetStream(), client))));
                programmer.Run(() => programmer.Accept(logger, client => { lock (programmer.loggerClients) programmer.loggerClients.Add(client); }));
            }
            if (options.Device != null)
            {
                SerialPort port = new SerialPort(options.Device, options.Baud, Parity.None, 8, StopBits.One);
                port.Open();
                programmer.open.Add(port);
                programmer.Run(() => programmer.Serve(port.BaseStream, port));
            }
            return programmer;
        }

        public string Describe()
        {
            return (options.Port != 0 ? "LAN " + options.Address + ":" + options.Port + ", logger port " + LoggerPort : "no LAN")
                + (options.Device != null ? ", serial " + options.Device + " at " + options.Baud : "")
                + ", " + options.Workers + " workers, files in " + Path.GetFullPath(options.Folder);
        }

        public void Dispose()
        {
            stopped = true;
            lock (open)
            {
                foreach (IDisposable item in open)
                {
                    try { (item as TcpListener)?.Stop(); item.Dispose(); } catch (Exception) { }
                }
            }
            lock (loggerClients)
            {
                foreach (TcpClient client in loggerClients) client.Dispose();
            }
            key.Dispose();
        }

        private void Run(Action action)
        {
            new Thread(() => { try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        private void Accept(TcpListener listener, Action<TcpClient> accepted)
        {
            while (!stopped)
            {
                TcpClient client = listener.AcceptTcpClient();
                lock (open) open.Add(client);
                accepted(client);
            }
        }

        /// <summary>
        /// Reads command lines from one connection and answers them, one command at a time over
        /// all connections.
        /// </summary>
        private void Serve(Stream io, IDisposable connection)
        {
            using (connection)
            {
                string line;
                while (!stopped && (line = ReadLine(io)) != null)
                {
                    lock (gate)
                    {
                        Handle(io, line);
                    }
                }
            }
        }

        private static string ReadLine(Stream io)
        {
            io.ReadTimeout = Timeout.Infinite;
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = io.ReadByte()) != '\n')
            {
                if (b < 0) return null;
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private void Handle(Stream io, string line)
        {
            // Bytes before the first '#' are stray handshake bytes; blank lines are ignored.
            int start = line.IndexOf('#');
            if (start < 0) return;
            line = line.Substring(start + 1).TrimEnd('\r');
            if (line.Trim().Length == 0) return;

            string command = line;
            List<int> channels = new List<int>();
            Match address = Regex.Match(line, @"^(\d+)([*|])(.*)$");
            if (address.Success)
            {
                command = address.Groups[3].Value;
                if (address.Groups[2].Value == "*")
                    channels.Add(int.Parse(address.Groups[1].Value));
                else
                {
                    ulong mask = ulong.Parse(address.Groups[1].Value);
                    for (int bit = 0; bit < 64; bit++)
                        if ((mask >> bit & 1) == 1) channels.Add(bit + 1);
                }
            }

            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string name = words.Length > 0 ? words[0].ToUpperInvariant() : string.Empty;
            if (!address.Success)
            {
                for (int ch = 1; ch <= options.Workers; ch++) channels.Add(ch);
                if (Array.IndexOf(ExtraAnswerCommands, name) >= 0) channels.Add(55);
            }

            if (name == "FSPUTFILE" || name == "FSGETFILE" || name == "YMPUTFILE" || name == "YMGETFILE")
            {
                HandleFile(io, name, words, channels, command);
                return;
            }

            foreach (int ch in channels)
            {
                if (ch == 55 && name == "GETENGSTATUS")
                {
                    StringBuilder status = new StringBuilder();
                    for (int worker = 1; worker <= 32; worker++) status.Append(worker <= options.Workers ? 'X' : '-');
                    Answer(io, ch, status.ToString());
                    Close(io, ch, null, command);
                }
                else if (ch == 55 && name == "GETPUBKEY")
                {
                    Answer(io, ch, publicKeyPem);
                    Close(io, ch, null, command);
                }
                else if (ch == 55 && name == "SGETSN")
                {
                    Answer(io, ch, options.SerialNumber);
                    Close(io, ch, null, command);
                }
                else if (name == "RUN")
                {
                    string project = words.Length > 1 ? words[1] : string.Empty;
                    bool found = project.Length > 0 && File.Exists(Path.Combine(options.Folder, project + ".prj"));
                    Close(io, ch, found ? null : "project " + project + " not found", command);
                }
                else
                {
                    Answer(io, ch, command);
                    Close(io, ch, null, command);
                }
            }
        }

        /// <summary>
        /// A file command: one answer, from 55, after the transfer. A gateway port's bit in the
        /// address keeps the file in that port's own place.
        /// </summary>
        private void HandleFile(Stream io, string name, string[] words, List<int> channels, string command)
        {
            string folder = options.Folder;
            int gateway = channels.Find(ch => ch >= 56 && ch <= 63);
            if (gateway != 0)
            {
                folder = Path.Combine(folder, "port" + (gateway - 55));
                Directory.CreateDirectory(folder);
            }
            string file = words.Length > 2 ? Path.GetFileName(words[2]) : string.Empty;
            string path = Path.Combine(folder, file);
            string failure = null;

            if (file.Length == 0)
                failure = "file name missing";
            else if (name.EndsWith("PUTFILE"))
            {
                byte[] data = name == "FSPUTFILE" ? Transfers.FastReceive(io) : Transfers.YModemReceive(io);
                if (data == null)
                    failure = "transfer of " + file + " failed";
                else
                    File.WriteAllBytes(path, data);
            }
            else if (!File.Exists(path) || new FileInfo(path).Length == 0)
                failure = "file " + file + " not found";
            else
            {
                byte[] data = File.ReadAllBytes(path);
                bool sent = name == "FSGETFILE" ? Transfers.FastSend(io, file, data) : Transfers.YModemSend(io, file, data);
                if (!sent)
                    failure = "transfer of " + file + " failed";
            }
            Close(io, 55, failure, command);
        }

        private static void Answer(Stream io, int channel, string text)
        {
            Write(io, channel.ToString("00") + "|" + text + "\n");
        }

        /// <summary>
        /// The closing line of one channel's answer, "CC|>" or "CC|reason!", which is also a log
        /// line: level 2 for success, 4 for failure. The log line goes out first, so a host that
        /// has its answer finds the line in the log.
        /// </summary>
        private void Close(Stream io, int channel, string failure, string command)
        {
            Log(channel + "|" + (failure == null ? 2 : 4) + "|" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "|" + command);
            Write(io, channel.ToString("00") + "|" + (failure == null ? ">" : failure + "!") + "\n");
        }

        private void Log(string line)
        {
            File.AppendAllText(Path.Combine(options.Folder, "log.txt"), line + "\n");
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (loggerClients)
            {
                loggerClients.RemoveAll(client =>
                {
                    try { client.GetStream().Write(bytes, 0, bytes.Length); return false; }
                    catch (Exception) { client.Dispose(); return true; }
                });
            }
        }

        private static void Write(Stream io, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            io.Write(bytes, 0, bytes.Length);
            io.Flush();
        }
    }
}
