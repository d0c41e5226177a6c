using ALLAVIK;

// A host program in short: open a port, send a command, send a file and get it back, run a
// project, close. Usage: ALLAVIK.Example LAN 127.0.0.1:1234 FILE PROJECT
//                    or: ALLAVIK.Example COM7 115200 FILE PROJECT
if (args.Length < 4)
{
    Console.WriteLine("usage: ALLAVIK.Example (LAN address:port | COMn baudrate) FILE PROJECT");
    return 2;
}

IComManager manager = new ComManager();
bool failed = false;

void Show(string step, ALLAVIK_ERRORS rc)
{
    Console.WriteLine(step + ": " + rc + (rc == ALLAVIK_ERRORS.RET_OK ? "" : " (" + manager.FR_GetLastErrorMessage() + ")"));
    failed |= rc != ALLAVIK_ERRORS.RET_OK;
}

Show("open " + args[0] + " " + args[1], manager.FR_OpenCommunication(out object handle, args[0], args[1]));
if (failed) return 1;

Show("send #GETENGSTATUS", manager.FR_SendCommand(handle, "#GETENGSTATUS"));
Show("answer", manager.FR_GetAnswer(handle, out string answer, 3000));
Console.Write(answer);

Show("send file " + args[2], manager.FR_SendFile(handle, args[2], "/", p => Console.WriteLine("  " + p + "%")));
string back = Directory.CreateTempSubdirectory("example").FullName;
Show("get file back into " + back, manager.FR_GetFile(handle, Path.GetFileName(args[2]), back, "BIN", p => Console.WriteLine("  " + p + "%")));
if (File.Exists(Path.Combine(back, Path.GetFileName(args[2]))))
    Console.WriteLine("same bytes: " + File.ReadAllBytes(args[2]).SequenceEqual(File.ReadAllBytes(Path.Combine(back, Path.GetFileName(args[2])))));

Show("run project " + args[3], manager.FR_RunProject(handle, args[3], new[] { 1, 2, 3, 4 }, 10000,
    (channel, success) => Console.WriteLine("  channel " + channel + ": " + (success ? "done" : "failed"))));

Show("close", manager.FR_CloseCommunication(handle));
return failed ? 1 : 0;
