// Stand-in for the simulator's baseboard: the device inside the manikin that the service reaches over TCP at the
// BaseBoardIP setting, with the node boards behind it. It listens at BaseBoardMainPort, BaseBoardServicePort and
// BaseBoardBootloaderPort of App.config and answers, with the message ids of UpdateServiceCommonLibrary (compiled
// from the same files as the service):
//  - on the main and service ports, DataPacket frames: the version of each board present (class 1), the serial
//    (class 6, msg 20 -> 21), the battery status (class 6, msg 1 -> class 18, msg 39, laid out as T_BATTERIES_STAT
//    reads it), the boot steps of the node boards (class 7, in the slot order of FirmwareManager.AddBoards: enter
//    boot, erase flash (Gen3), boot version, program row, enable user program, exit boot), the baseboard's own enter
//    boot and REBOOT_BASEBOARD, the version of its flash file system (BaseBootFFSEnter), and File2Base transfers;
//  - on the bootloader port, raw ASCII: UPDATE (12-byte header with the size) -> ACK, then progress "<bytes>;" and
//    DONE (or "ABORT -Bad sim format"), and REBOOT -> ACK, after which the flashed image runs.
// Rules of the device: a node board takes boot steps only after entering boot; a row inside its bootloader's own
// area is refused; enable user program keeps the rows only when they hold a version, and PIC24 (Gen1) boards also
// check the CRC of the rows that FirmwareManager sends; a transferred file is kept only when the CRC of what the
// file system stored matches the CRC sent. In boot mode the baseboard's application is stopped (no answers on the
// main and service ports) until it reboots.
// A firmware image names its version in the text "VERSION=a.b.c.d" anywhere in its data (hex rows or baseboard
// image); the flash file system's version is the text of its root file version.txt.
// State, kept across runs in the state folder: baseboard.state (serial, power source, and one line per board
// present: name, hardware version, application version, boot version, CRC of the flashed image) and ffs/ (the file
// system). Without baseboard.state it starts as a full simulator: the baseboard, its file system, and every node board
// that FirmwareManager asks for (the head board plus, compressor and right arm SpO2 boards standing in place of the
// head, leg and IV boards).
// Usage: mono Baseboard.exe [--state <folder>] [--worn-ffs]   (settings from the App.config of this repository)
//   --state     default $LLEAP_HOST/baseboard (LLEAP_HOST default /tmp/lleap-host)
//   --worn-ffs  the file system's flash is worn: the first byte of every file it stores reads back with bit 0 flipped

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using LLEAPSimulatorUpdateService.UpdateService;
using ManikinUpdateClient;
using UpdateServiceCommonLibrary;

namespace BaseboardStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = Environment.GetEnvironmentVariable("LLEAP_HOST") ?? "/tmp/lleap-host";
            var state = Path.Combine(host, "baseboard");
            var worn = false;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--state")
                {
                    state = args[++i];
                }
                else if (args[i] == "--worn-ffs")
                {
                    worn = true;
                }
            }

            var settings = ReadSettings(FindAppConfig());
            var device = new Device(state, worn);
            var ip = IPAddress.Parse(settings["BaseBoardIP"]);
            device.Listen(ip, int.Parse(settings["BaseBoardMainPort"]), "main", device.ServePackets);
            device.Listen(ip, int.Parse(settings["BaseBoardServicePort"]), "service", device.ServePackets);
            device.Listen(ip, int.Parse(settings["BaseBoardBootloaderPort"]), "bootloader", device.ServeBootloader);
            Console.WriteLine("Baseboard stand-in listening on " + ip + " (state in " + state + ")");
            Thread.Sleep(Timeout.Infinite);
        }

        private static string FindAppConfig()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "LLEAPSimulatorUpdateService.csproj")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            if (dir == null)
            {
                throw new FileNotFoundException("App.config of the repository not found");
            }
            return Path.Combine(dir, "App.config");
        }

        private static Dictionary<string, string> ReadSettings(string path)
        {
            var xml = new XmlDocument();
            xml.Load(path);
            var settings = new Dictionary<string, string>();
            foreach (XmlElement add in xml.SelectNodes("/configuration/appSettings/add"))
            {
                settings[add.GetAttribute("key")] = add.GetAttribute("value");
            }
            return settings;
        }
    }

    /// <summary>
    /// A board: its messages (fixed) and what it holds (versions, flashed image, boot mode).
    /// </summary>
    internal class Board
    {
        public const int EnterBoot = 0, EraseFlash = 1, BootVersion = 2, ProgramRow = 3, EnableUserProgram = 4, ExitBoot = 5;

        public readonly string Name;
        public readonly int Gen;
        public readonly T_VERSION_TYPES VersionRequest;
        public readonly T_VERSION_TYPES VersionResponse;
        public readonly T_BOOT_TYPES[] Requests = new T_BOOT_TYPES[6];
        public readonly T_BOOT_TYPES[] Responses = new T_BOOT_TYPES[6];

        public string Hardware;
        public string App;
        public string Boot;
        public string ImageCrc;
        public bool InBoot;
        public readonly List<byte[]> Rows = new List<byte[]>();

        // boot: request and response of each step, in the order of the step numbers above
        public Board(string name, int gen, T_VERSION_TYPES versionRequest, T_VERSION_TYPES versionResponse, params T_BOOT_TYPES[] boot)
        {
            Name = name;
            Gen = gen;
            VersionRequest = versionRequest;
            VersionResponse = versionResponse;
            for (var i = 0; i < 6; i++)
            {
                Requests[i] = boot[2 * i];
                Responses[i] = boot[2 * i + 1];
            }
        }

        public static Board[] All()
        {
            const T_BOOT_TYPES none = T_BOOT_TYPES.None;
            return new[]
            {
                new Board("BaseBoard", 1, T_VERSION_TYPES.BaseRibVersionReq, T_VERSION_TYPES.BaseRibVersionResp,
                    T_BOOT_TYPES.BaseBootVersionReq, T_BOOT_TYPES.BaseBootVersionResp, none, none, none, none, none, none, none, none, none, none),
                new Board("HeadBoardPlus", 3, T_VERSION_TYPES.HeadPlusVersionReq, T_VERSION_TYPES.HeadPlusVersionResp,
                    T_BOOT_TYPES.HeadPlusBootVerReq, T_BOOT_TYPES.HeadPlusBootVerRsp, T_BOOT_TYPES.HeadPlusBootUartForceReq, T_BOOT_TYPES.HeadPlusBootUart2ForceRsp,
                    T_BOOT_TYPES.HeadPlusEnterBootReq, T_BOOT_TYPES.HeadPlusEnterBootRsp, T_BOOT_TYPES.HeadPlusBootEraseReq, T_BOOT_TYPES.HeadPlusBootEraseRsp,
                    T_BOOT_TYPES.HeadPlusBootRowReq, T_BOOT_TYPES.HeadPlusBootRowRsp, T_BOOT_TYPES.HeadPlusBootDoneReq, T_BOOT_TYPES.HeadPlusBootDoneRsp),
                new Board("HeadBoard", 1, T_VERSION_TYPES.HeadVersionReq, T_VERSION_TYPES.HeadVersionResp,
                    T_BOOT_TYPES.HeadBootVersionReq, T_BOOT_TYPES.HeadBootVersionResp, none, none,
                    T_BOOT_TYPES.HeadEnterBoot, T_BOOT_TYPES.HeadEnterBootRsp, T_BOOT_TYPES.HeadBootEraseReq, T_BOOT_TYPES.HeadBootEraseRsp,
                    T_BOOT_TYPES.HeadBootRowReq, T_BOOT_TYPES.HeadBootRowRsp, T_BOOT_TYPES.HeadBootDoneReq, T_BOOT_TYPES.HeadBootDoneRsp),
                new Board("ValveBoard", 1, T_VERSION_TYPES.ValveVersionReq, T_VERSION_TYPES.ValveVersionResp,
                    T_BOOT_TYPES.ValveBootVersionReq, T_BOOT_TYPES.ValveBootVersionResp, none, none,
                    T_BOOT_TYPES.ValveEnterBoot, T_BOOT_TYPES.ValveEnterBootRsp, T_BOOT_TYPES.ValveBootEraseReq, T_BOOT_TYPES.ValveBootEraseRsp,
                    T_BOOT_TYPES.ValveBootRowReq, T_BOOT_TYPES.ValveBootRowRsp, T_BOOT_TYPES.ValveBootDoneReq, T_BOOT_TYPES.ValveBootDoneRsp),
                new Board("CompressorBoard", 2, T_VERSION_TYPES.ChestVersionReq, T_VERSION_TYPES.ChestVersionResp,
                    T_BOOT_TYPES.ChestBootVersionReq, T_BOOT_TYPES.ChestBootVersionResp, none, none,
                    T_BOOT_TYPES.ChestEnterBoot, T_BOOT_TYPES.ChestEnterBootRsp, T_BOOT_TYPES.ChestBootEraseReq, T_BOOT_TYPES.ChestBootEraseRsp,
                    T_BOOT_TYPES.ChestBootRowReq, T_BOOT_TYPES.ChestBootRowRsp, T_BOOT_TYPES.ChestBootDoneReq, T_BOOT_TYPES.ChestBootDoneRsp),
                new Board("LegBoard", 1, T_VERSION_TYPES.LegVersionReq, T_VERSION_TYPES.LegVersionResp,
                    T_BOOT_TYPES.LegBootVersionReq, T_BOOT_TYPES.LegBootVersionResp, none, none,
                    T_BOOT_TYPES.LegEnterBoot, T_BOOT_TYPES.LegEnterBootRsp, T_BOOT_TYPES.LegBootEraseReq, T_BOOT_TYPES.LegBootEraseRsp,
                    T_BOOT_TYPES.LegBootRowReq, T_BOOT_TYPES.LegBootRowRsp, T_BOOT_TYPES.LegBootDoneReq, T_BOOT_TYPES.LegBootDoneRsp),
                new Board("PulseBoard", 2, T_VERSION_TYPES.PulseVersionReq, T_VERSION_TYPES.PulseVersionResp,
                    T_BOOT_TYPES.PulseBootVersionReq, T_BOOT_TYPES.PulseBootVersionResp, none, none,
                    T_BOOT_TYPES.PulseEnterBoot, T_BOOT_TYPES.PulseEnterBootRsp, T_BOOT_TYPES.PulseBootEraseReq, T_BOOT_TYPES.PulseBootEraseRsp,
                    T_BOOT_TYPES.PulseBootRowReq, T_BOOT_TYPES.PulseBootRowRsp, T_BOOT_TYPES.PulseBootDoneReq, T_BOOT_TYPES.PulseBootDoneRsp),
                new Board("SpO2LeftArm", 3, T_VERSION_TYPES.LArmSpO2VersionReq, T_VERSION_TYPES.LArmSpO2VersionResp,
                    T_BOOT_TYPES.LArmSpO2BootVerReq, T_BOOT_TYPES.LArmSpO2BootVerRsp, T_BOOT_TYPES.LArmSpO2BootUartForceSpO2Req, T_BOOT_TYPES.LArmSpO2BootUart2ForceSpO2Rsp,
                    T_BOOT_TYPES.LArmSpO2EnterBootReq, T_BOOT_TYPES.LArmSpO2EnterBootRsp, T_BOOT_TYPES.LArmSpO2BootEraseReq, T_BOOT_TYPES.LArmSpO2BootEraseRsp,
                    T_BOOT_TYPES.LArmSpO2BootRowReq, T_BOOT_TYPES.LArmSpO2BootRowRsp, T_BOOT_TYPES.LArmSpO2BootDoneReq, T_BOOT_TYPES.LArmSpO2BootDoneRsp),
                new Board("SpO2RightArm", 3, T_VERSION_TYPES.RArmSpO2VersionReq, T_VERSION_TYPES.RArmSpO2VersionResp,
                    T_BOOT_TYPES.RArmSpO2BootVerReq, T_BOOT_TYPES.RArmSpO2BootVerRsp, T_BOOT_TYPES.RArmSpO2BootUartForceSpO2Req, T_BOOT_TYPES.RArmSpO2BootUart2ForceSpO2Rsp,
                    T_BOOT_TYPES.RArmSpO2EnterBootReq, T_BOOT_TYPES.RArmSpO2EnterBootRsp, T_BOOT_TYPES.RArmSpO2BootEraseReq, T_BOOT_TYPES.RArmSpO2BootEraseRsp,
                    T_BOOT_TYPES.RArmSpO2BootRowReq, T_BOOT_TYPES.RArmSpO2BootRowRsp, T_BOOT_TYPES.RArmSpO2BootDoneReq, T_BOOT_TYPES.RArmSpO2BootDoneRsp),
                new Board("NiBPOscLeftArm", 3, T_VERSION_TYPES.LArmNIBPOSCVersionReq, T_VERSION_TYPES.LArmNIBPOSCVersionResp,
                    T_BOOT_TYPES.LArmNIBPOSCBootVerReq, T_BOOT_TYPES.LArmNIBPOSCBootVerRsp, T_BOOT_TYPES.LArmNIBPOSCBootUartForceNIBPOSCReq, T_BOOT_TYPES.LArmNIBPOSCBootUart2ForceNIBPOSCRsp,
                    T_BOOT_TYPES.LArmNIBPOSCEnterBootReq, T_BOOT_TYPES.LArmNIBPOSCEnterBootRsp, T_BOOT_TYPES.LArmNIBPOSCBootEraseReq, T_BOOT_TYPES.LArmNIBPOSCBootEraseRsp,
                    T_BOOT_TYPES.LArmNIBPOSCBootRowReq, T_BOOT_TYPES.LArmNIBPOSCBootRowRsp, T_BOOT_TYPES.LArmNIBPOSCBootDoneReq, T_BOOT_TYPES.LArmNIBPOSCBootDoneRsp),
                new Board("NiBPOscRightArm", 3, T_VERSION_TYPES.RArmNIBPOSCVersionReq, T_VERSION_TYPES.RArmNIBPOSCVersionResp,
                    T_BOOT_TYPES.RArmNIBPOSCBootVerReq, T_BOOT_TYPES.RArmNIBPOSCBootVerRsp, T_BOOT_TYPES.RArmNIBPOSCBootUartForceNIBPOSCReq, T_BOOT_TYPES.RArmNIBPOSCBootUart2ForceNIBPOSCRsp,
                    T_BOOT_TYPES.RArmNIBPOSCEnterBootReq, T_BOOT_TYPES.RArmNIBPOSCEnterBootRsp, T_BOOT_TYPES.RArmNIBPOSCBootEraseReq, T_BOOT_TYPES.RArmNIBPOSCBootEraseRsp,
                    T_BOOT_TYPES.RArmNIBPOSCBootRowReq, T_BOOT_TYPES.RArmNIBPOSCBootRowRsp, T_BOOT_TYPES.RArmNIBPOSCBootDoneReq, T_BOOT_TYPES.RArmNIBPOSCBootDoneRsp),
                new Board("ConvulsionLeftArm", 3, T_VERSION_TYPES.LArmConvulsionVersionReq, T_VERSION_TYPES.LArmConvulsionVersionResp,
                    T_BOOT_TYPES.LArmConvulsionBootVerReq, T_BOOT_TYPES.LArmConvulsionBootVerRsp, T_BOOT_TYPES.LArmConvulsionBootUartForceConvulsionReq, T_BOOT_TYPES.LArmConvulsionBootUart2ForceConvulsionRsp,
                    T_BOOT_TYPES.LArmConvulsionEnterBootReq, T_BOOT_TYPES.LArmConvulsionEnterBootRsp, T_BOOT_TYPES.LArmConvulsionBootEraseReq, T_BOOT_TYPES.LArmConvulsionBootEraseRsp,
                    T_BOOT_TYPES.LArmConvulsionBootRowReq, T_BOOT_TYPES.LArmConvulsionBootRowRsp, T_BOOT_TYPES.LArmConvulsionBootDoneReq, T_BOOT_TYPES.LArmConvulsionBootDoneRsp),
                new Board("ConvulsionRightArm", 3, T_VERSION_TYPES.RArmConvulsionVersionReq, T_VERSION_TYPES.RArmConvulsionVersionResp,
                    T_BOOT_TYPES.RArmConvulsionBootVerReq, T_BOOT_TYPES.RArmConvulsionBootVerRsp, T_BOOT_TYPES.RArmConvulsionBootUartForceConvulsionReq, T_BOOT_TYPES.RArmConvulsionBootUart2ForceConvulsionRsp,
                    T_BOOT_TYPES.RArmConvulsionEnterBootReq, T_BOOT_TYPES.RArmConvulsionEnterBootRsp, T_BOOT_TYPES.RArmConvulsionBootEraseReq, T_BOOT_TYPES.RArmConvulsionBootEraseRsp,
                    T_BOOT_TYPES.RArmConvulsionBootRowReq, T_BOOT_TYPES.RArmConvulsionBootRowRsp, T_BOOT_TYPES.RArmConvulsionBootDoneReq, T_BOOT_TYPES.RArmConvulsionBootDoneRsp),
                new Board("PulseLeftArm", 3, T_VERSION_TYPES.LArmPulseVersionReq, T_VERSION_TYPES.LArmPulseVersionResp,
                    T_BOOT_TYPES.LArmPulseBootVerReq, T_BOOT_TYPES.LArmPulseBootVerRsp, T_BOOT_TYPES.LArmPulseBootUartForcePulseReq, T_BOOT_TYPES.LArmPulseBootUart2ForcePulseRsp,
                    T_BOOT_TYPES.LArmPulseEnterBootReq, T_BOOT_TYPES.LArmPulseEnterBootRsp, T_BOOT_TYPES.LArmPulseBootEraseReq, T_BOOT_TYPES.LArmPulseBootEraseRsp,
                    T_BOOT_TYPES.LArmPulseBootRowReq, T_BOOT_TYPES.LArmPulseBootRowRsp, T_BOOT_TYPES.LArmPulseBootDoneReq, T_BOOT_TYPES.LArmPulseBootDoneRsp),
                new Board("PulseRightArm", 3, T_VERSION_TYPES.RArmPulseVersionReq, T_VERSION_TYPES.RArmPulseVersionResp,
                    T_BOOT_TYPES.RArmPulseBootVerReq, T_BOOT_TYPES.RArmPulseBootVerRsp, T_BOOT_TYPES.RArmPulseBootUartForcePulseReq, T_BOOT_TYPES.RArmPulseBootUart2ForcePulseRsp,
                    T_BOOT_TYPES.RArmPulseEnterBootReq, T_BOOT_TYPES.RArmPulseEnterBootRsp, T_BOOT_TYPES.RArmPulseBootEraseReq, T_BOOT_TYPES.RArmPulseBootEraseRsp,
                    T_BOOT_TYPES.RArmPulseBootRowReq, T_BOOT_TYPES.RArmPulseBootRowRsp, T_BOOT_TYPES.RArmPulseBootDoneReq, T_BOOT_TYPES.RArmPulseBootDoneRsp),
                new Board("IVBoard", 1, T_VERSION_TYPES.IvVersionReq, T_VERSION_TYPES.IvVersionResp,
                    T_BOOT_TYPES.IVBootVersionReq, T_BOOT_TYPES.IVBootVersionResp, none, none,
                    T_BOOT_TYPES.IVEnterBoot, T_BOOT_TYPES.IVEnterBootRsp, T_BOOT_TYPES.IVBootEraseReq, T_BOOT_TYPES.IVBootEraseRsp,
                    T_BOOT_TYPES.IVBootRowReq, T_BOOT_TYPES.IVBootRowRsp, T_BOOT_TYPES.IVBootDoneReq, T_BOOT_TYPES.IVBootDoneRsp)
            };
        }
    }

    internal class Device
    {
        private const byte VersionClass = 1, SystemClass = 6, SerialRequest = 20, SerialResponse = 21, BatteryRequest = 1;
        private const byte PowerClass = 18, BatteryResponse = 39;
        private const byte EraseTimeMs = 50;
        private const string DefaultState =
            "serial SIM-STANDIN-0001\npower PowerCord\n" +
            "BaseBoard C 3.3.0.127 2.1.0.4 -\nHeadBoardPlus B 1.0.0.10 1.0.0.2 -\nValveBoard B 2.4.0.0 1.0.0.3 -\n" +
            "CompressorBoard B 3.0.0.7 1.1.0.1 -\nPulseBoard B 1.1.1.0 1.1.0.1 -\nSpO2LeftArm A 1.2.4.40 1.0.0.9 -\n" +
            "SpO2RightArm A 1.2.4.40 1.0.0.9 -\nNiBPOscLeftArm A 1.1.1.39 1.0.0.9 -\nNiBPOscRightArm A 1.1.1.39 1.0.0.9 -\n" +
            "ConvulsionLeftArm A 1.0.1.24 1.0.0.9 -\nConvulsionRightArm A 1.0.1.24 1.0.0.9 -\n" +
            "PulseLeftArm A 1.1.2.32 1.0.0.9 -\nPulseRightArm A 1.1.2.32 1.0.0.9 -\n";

        private readonly object _lock = new object();
        private readonly string _stateFile;
        private readonly string _ffs;
        private readonly bool _wornFfs;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly Dictionary<string, Board> _boards = new Dictionary<string, Board>();
        private string _serial;
        private T_BATTERIES_STAT.ManikinPowerEnum _power;
        private byte[] _flashedBaseImage;
        private string _transferPath;
        private long _transferSize;
        private MemoryStream _transferData;

        public Device(string stateFolder, bool wornFfs)
        {
            _stateFile = Path.Combine(stateFolder, "baseboard.state");
            _ffs = Path.Combine(stateFolder, "ffs");
            _wornFfs = wornFfs;
            if (!Directory.Exists(_ffs))
            {
                Directory.CreateDirectory(_ffs);
                File.WriteAllText(Path.Combine(_ffs, "version.txt"), "2.0.2.0");
            }
            var all = Board.All().ToDictionary(b => b.Name);
            var lines = File.Exists(_stateFile) ? File.ReadAllLines(_stateFile) : DefaultState.Split('\n');
            foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts[0] == "serial")
                {
                    _serial = line.Substring("serial".Length).Trim();
                }
                else if (parts[0] == "power")
                {
                    _power = (T_BATTERIES_STAT.ManikinPowerEnum)Enum.Parse(typeof(T_BATTERIES_STAT.ManikinPowerEnum), parts[1]);
                }
                else
                {
                    var board = all[parts[0]];
                    board.Hardware = parts[1];
                    board.App = parts[2] == "-" ? null : parts[2];
                    board.Boot = parts[3];
                    board.ImageCrc = parts.Length > 4 && parts[4] != "-" ? parts[4] : null;
                    _boards[board.Name] = board;
                }
            }
            Save();
        }

        public void Listen(IPAddress ip, int port, string name, Action<TcpClient, string> serve)
        {
            var listener = new TcpListener(ip, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (_lock)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() =>
                    {
                        try
                        {
                            serve(client, name);
                        }
                        catch (Exception)
                        {
                            // Connection closed (by the service, or by a reboot)
                        }
                        lock (_lock)
                        {
                            _clients.Remove(client);
                        }
                        client.Close();
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void ServePackets(TcpClient client, string port)
        {
            var stream = client.GetStream();
            var buffer = new List<byte>();
            var read = new byte[70000];
            int count;
            while ((count = stream.Read(read, 0, read.Length)) > 0)
            {
                buffer.AddRange(new ArraySegment<byte>(read, 0, count));
                int length;
                while (buffer.Count >= 7 && buffer.Count >= (length = 7 + ((buffer[0] << 8) | buffer[1])))
                {
                    var request = new DataPacket(buffer.GetRange(0, length).ToArray());
                    buffer.RemoveRange(0, length);
                    DataPacket reply;
                    lock (_lock)
                    {
                        Console.WriteLine(port + ": class " + request.getClassId + ", msg " + request.getMsgId + ", " + request.getData.Length + " bytes");
                        reply = Handle(request);
                    }
                    if (reply != null)
                    {
                        var bytes = reply.SerializePacket();
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }

        public void ServeBootloader(TcpClient client, string port)
        {
            var stream = client.GetStream();
            var buffer = new List<byte>();
            var read = new byte[65536];
            MemoryStream image = null;
            long size = 0;
            int count;
            while ((count = stream.Read(read, 0, read.Length)) > 0)
            {
                buffer.AddRange(new ArraySegment<byte>(read, 0, count));
                lock (_lock)
                {
                    while (buffer.Count > 0)
                    {
                        var text = Encoding.ASCII.GetString(buffer.Take(6).ToArray());
                        if (image != null)
                        {
                            var take = (int)Math.Min(size - image.Length, buffer.Count);
                            image.Write(buffer.GetRange(0, take).ToArray(), 0, take);
                            buffer.RemoveRange(0, take);
                            Send(stream, image.Length + ";");
                            if (image.Length == size)
                            {
                                Send(stream, FinishUpdate(image.ToArray()));
                                image = null;
                            }
                        }
                        else if (text == "UPDATE" && buffer.Count >= 12)
                        {
                            size = (long)buffer[7] | ((long)buffer[8] << 8) | ((long)buffer[9] << 16) | ((long)buffer[10] << 24);
                            buffer.RemoveRange(0, 12);
                            Console.WriteLine(port + ": UPDATE " + size + " bytes");
                            var inBoot = _boards["BaseBoard"].InBoot;
                            image = inBoot ? new MemoryStream() : null;
                            Send(stream, inBoot ? "ACK" : "NACK");
                        }
                        else if (text == "REBOOT")
                        {
                            buffer.RemoveRange(0, 6);
                            Console.WriteLine(port + ": REBOOT");
                            Send(stream, "ACK");
                            Reboot();
                            return;
                        }
                        else if (buffer.Count >= 6 || !("UPDATE".StartsWith(text) || "REBOOT".StartsWith(text)))
                        {
                            Console.WriteLine(port + ": unknown " + Encoding.ASCII.GetString(buffer.ToArray()));
                            buffer.Clear();
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        private static void Send(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private DataPacket Handle(DataPacket request)
        {
            if (_boards["BaseBoard"].InBoot)
            {
                return null; // The baseboard's application is stopped until it reboots
            }
            var data = request.getData;
            var msg = request.getMsgId;
            switch (request.getClassId)
            {
                case VersionClass:
                    var versioned = _boards.Values.FirstOrDefault(b => (byte)b.VersionRequest == msg);
                    if (versioned == null || versioned.InBoot || versioned.App == null)
                    {
                        return null;
                    }
                    var version = new[] { Hardware(versioned) }.Concat(VersionBytes(versioned.App)).Concat(VersionBytes(versioned.Boot)).ToArray();
                    return new DataPacket(0, 0, VersionClass, (byte)versioned.VersionResponse, version);
                case SystemClass:
                    if (msg == SerialRequest)
                    {
                        return new DataPacket(0, 0, SystemClass, SerialResponse, Encoding.ASCII.GetBytes(_serial));
                    }
                    if (msg == BatteryRequest)
                    {
                        return new DataPacket(0, 0, PowerClass, BatteryResponse, new[] { (byte)_power });
                    }
                    return null;
                case (byte)T_COMMANDS.BaseSimSignaling:
                    if (msg == (byte)T_SIGNAL.REBOOT_BASEBOARD)
                    {
                        Reboot();
                        return null;
                    }
                    if (msg == (byte)T_BOOT_TYPES.BaseBootFFSEnter)
                    {
                        var file = Path.Combine(_ffs, "version.txt");
                        var ffsVersion = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                        return new DataPacket(0, 0, (byte)T_COMMANDS.BaseSimSignaling, (byte)T_BOOT_TYPES.BaseBootFFSEnterRsp, Encoding.ASCII.GetBytes(ffsVersion));
                    }
                    foreach (var board in _boards.Values)
                    {
                        var step = Array.FindIndex(board.Requests, r => r != T_BOOT_TYPES.None && (byte)r == msg);
                        if (step >= 0)
                        {
                            return new DataPacket(0, 0, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.Responses[step], BootStep(board, step, data));
                        }
                    }
                    return null;
                case (byte)T_COMMANDS.File2Base:
                    return new DataPacket(0, 0, (byte)T_COMMANDS.File2Base, (byte)T_FILE_CMDS.FILE_INIT_RESP, new[] { FileStep((T_FILE_CMDS)msg, data) ? (byte)1 : (byte)0 });
                default:
                    return null;
            }
        }

        private byte[] BootStep(Board board, int step, byte[] data)
        {
            var denied = new byte[] { 0 };
            if (step == Board.EnterBoot)
            {
                board.InBoot = true;
                board.Rows.Clear();
                return new byte[] { 1 };
            }
            if (!board.InBoot)
            {
                return denied; // The board's application does not take boot steps
            }
            switch (step)
            {
                case Board.EraseFlash:
                    board.App = null;
                    board.ImageCrc = null;
                    board.Rows.Clear();
                    Save();
                    return new byte[] { 0, EraseTimeMs };
                case Board.BootVersion:
                    return new[] { Hardware(board) }.Concat(VersionBytes(board.Boot)).ToArray();
                case Board.ProgramRow:
                    if (data.Length <= 4 || InBootloaderArea(board, (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3])))
                    {
                        return denied;
                    }
                    board.Rows.Add(data);
                    return new byte[] { 1 };
                case Board.EnableUserProgram:
                    var rows = board.Rows.SelectMany(r => r).ToArray();
                    var crc = new CalculateCRC().CalcCRC(rows);
                    var version = ImageVersion(board.Rows.SelectMany(r => r.Skip(4)).ToArray());
                    // PIC24 bootloaders check the CRC of the rows; the STM32 ones (Gen2, Gen3) take the rows as written
                    var crcMatches = board.Gen != 1 || (data.Length >= 2 && ((data[0] << 8) | data[1]) == crc);
                    if (board.Rows.Count == 0 || !crcMatches || version == null)
                    {
                        return denied;
                    }
                    board.App = version;
                    board.ImageCrc = crc.ToString("X4");
                    board.Rows.Clear();
                    Save();
                    return new byte[] { 1 };
                case Board.ExitBoot:
                    board.InBoot = false;
                    return new byte[] { 1 };
                default:
                    return denied;
            }
        }

        private static bool InBootloaderArea(Board board, uint address)
        {
            // PIC24 rows carry program word addresses, STM32 rows flash byte addresses
            return board.Gen == 1 ? address >= 0x400 && address < 0x2000 : address >= 0x08000000 && address < 0x08004000;
        }

        private bool FileStep(T_FILE_CMDS step, byte[] data)
        {
            switch (step)
            {
                case T_FILE_CMDS.FILE_INIT_REQ:
                    _transferPath = Encoding.ASCII.GetString(data).Replace('\\', '/').TrimStart('/');
                    _transferSize = -1;
                    _transferData = new MemoryStream();
                    return _transferPath.Length > 0;
                case T_FILE_CMDS.FILE_SIZE_REQ:
                    if (_transferData == null || data.Length != 4)
                    {
                        return false;
                    }
                    _transferSize = ((long)data[0] << 24) | ((long)data[1] << 16) | ((long)data[2] << 8) | data[3];
                    return true;
                case T_FILE_CMDS.FILE_DATA_REQ:
                    if (_transferData == null || _transferData.Length + data.Length > _transferSize)
                    {
                        return false;
                    }
                    _transferData.Write(data, 0, data.Length);
                    return true;
                case T_FILE_CMDS.FILE_CRC_REQ:
                    if (_transferData == null || _transferData.Length != _transferSize || data.Length != 2)
                    {
                        return false;
                    }
                    var target = Path.Combine(_ffs, _transferPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    var written = _transferData.ToArray();
                    if (_wornFfs && written.Length > 0)
                    {
                        written[0] ^= 1;
                    }
                    File.WriteAllBytes(target + ".part", written);
                    var stored = File.ReadAllBytes(target + ".part");
                    _transferData = null;
                    if (new CalculateCRC().CalcCRC(stored) != ((data[0] << 8) | data[1]))
                    {
                        File.Delete(target + ".part");
                        return false;
                    }
                    File.Delete(target);
                    File.Move(target + ".part", target);
                    return true;
                default:
                    return false;
            }
        }

        private string FinishUpdate(byte[] image)
        {
            if (ImageVersion(image) == null)
            {
                return "ABORT -Bad sim format";
            }
            _flashedBaseImage = image;
            return "DONE";
        }

        private void Reboot()
        {
            Console.WriteLine("Reboot");
            var baseBoard = _boards["BaseBoard"];
            if (_flashedBaseImage != null)
            {
                baseBoard.App = ImageVersion(_flashedBaseImage);
                baseBoard.ImageCrc = new CalculateCRC().CalcCRC(_flashedBaseImage).ToString("X4");
                _flashedBaseImage = null;
            }
            foreach (var board in _boards.Values)
            {
                board.InBoot = false;
            }
            Save();
            foreach (var client in _clients.ToList())
            {
                client.Close();
            }
        }

        private void Save()
        {
            var text = new StringBuilder("serial " + _serial + "\npower " + _power + "\n");
            foreach (var b in _boards.Values)
            {
                text.Append(b.Name + " " + b.Hardware + " " + (b.App ?? "-") + " " + b.Boot + " " + (b.ImageCrc ?? "-") + "\n");
            }
            File.WriteAllText(_stateFile, text.ToString());
        }

        private static string ImageVersion(byte[] image)
        {
            var text = Encoding.ASCII.GetString(image);
            var at = text.IndexOf("VERSION=", StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }
            var version = new string(text.Substring(at + "VERSION=".Length).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.');
            return Version.TryParse(version, out _) ? version : null;
        }

        private static byte Hardware(Board board)
        {
            return byte.TryParse(board.Hardware, out var number) ? number : (byte)board.Hardware[0];
        }

        private static byte[] VersionBytes(string version)
        {
            var v = Version.Parse(version);
            var revision = Math.Max(v.Revision, 0);
            return new[] { (byte)v.Major, (byte)v.Minor, (byte)Math.Max(v.Build, 0), (byte)(revision >> 8), (byte)(revision & 0xFF) };
        }
    }
}
