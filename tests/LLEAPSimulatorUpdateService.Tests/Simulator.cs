using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Lleap.Simulator.Update.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// A physical simulator in a host folder: the baseboard stand-in (stubs/Baseboard) running with its state there,
    /// and the exe's command-line tools run through the host stand-in with LLEAP_PHYSICAL=1.
    /// </summary>
    public sealed class Simulator : IDisposable
    {
        public const string Serial = "SIM-STANDIN-0001"; // The stand-in's own serial when no state is given

        private readonly bool _ownsHost;
        private readonly string _deviceOptions;
        private readonly StringBuilder _deviceOutput = new StringBuilder();
        private Process _device;
        /// <summary>
        /// Ids of every process Start launched. Dispose kills whichever are still running.
        /// </summary>
        private readonly List<int> _started = new List<int>();

        /// <param name="state">Text of the baseboard's state (baseboard.state); null for the stand-in's full simulator.</param>
        public Simulator(string host = null, string state = null, bool wornFfs = false)
        {
            // Only a host folder this instance made is deleted on Dispose. A given one belongs to
            // the caller.
            _ownsHost = host == null;
            Host = host ?? Path.Combine(Path.GetTempPath(), "lleap-test-host-" + Guid.NewGuid().ToString("N"));
            // Kept so that StartDevice can start the device again later with the same state
            // folder.
            _deviceOptions = $"--state \"{Path.Combine(Host, "baseboard")}\"" + (wornFfs ? " --worn-ffs" : "");
            Directory.CreateDirectory(Path.Combine(Host, "baseboard"));
            Directory.CreateDirectory(DownloadArea);
            if (state != null)
                File.WriteAllText(StateFile, state);
            StartDevice();
        }

        public string Host { get; }
        public string StateFile => Path.Combine(Host, "baseboard", "baseboard.state");
        public string DownloadArea => Path.Combine(Host, "data", "LLEAPSimulatorUpdateService", "Modules");
        public string Log => File.ReadAllText(Path.Combine(Host, "data", "Logs", "LLEAPSimulatorUpdateService.log"));

        public string DeviceOutput
        {
            get { lock (_deviceOutput) return _deviceOutput.ToString(); }
        }

        public static string Setting(string key) =>
            XDocument.Load(Path.Combine(ServiceFixture.RepoRoot, "App.config")).Descendants("add")
                .Single(a => (string)a.Attribute("key") == key).Attribute("value").Value;

        public void StartDevice()
        {
            // A device stopped just before may still hold its ports. These are the baseboard ports
            // from App.config.
            foreach (var port in new[] { "BaseBoardMainPort", "BaseBoardServicePort", "BaseBoardBootloaderPort" })
                ServiceFixture.WaitForFreePort(int.Parse(Setting(port)));
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Baseboard.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {_deviceOptions}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var listening = new ManualResetEvent(false);
            _device = Process.Start(start);
            _device.OutputDataReceived += (s, e) =>
            {
                // Null data marks the end of the stream, not an empty line.
                if (e.Data == null)
                    return;
                lock (_deviceOutput)
                    _deviceOutput.AppendLine(e.Data);
                if (e.Data.Contains("listening"))
                    listening.Set();
            };
            _device.ErrorDataReceived += (s, e) => { lock (_deviceOutput) _deviceOutput.AppendLine(e.Data); };
            // Reading begins only after both handlers are attached, so no early line (such as
            // "listening") is lost.
            _device.BeginOutputReadLine();
            _device.BeginErrorReadLine();
            // After 30 s without "listening", a still running device is stopped, and everything it
            // printed goes into the exception.
            if (!listening.WaitOne(TimeSpan.FromSeconds(30)))
            {
                if (!_device.HasExited)
                    StopDevice();
                throw new TimeoutException("The baseboard stand-in did not start:\n" + DeviceOutput);
            }
        }

        public void StopDevice()
        {
            _device.Kill();
            _device.WaitForExit();
        }

        public Process Start(params string[] args)
        {
            // A command line run with -cl binds the service port, so it waits until a previous run
            // has released it.
            if (args.Contains("-cl"))
                ServiceFixture.WaitForFreePort(ServiceFixture.Port);
            var host = Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh");
            // Each argument is quoted, so that one holding spaces reaches host.sh as a single
            // argument.
            var start = new ProcessStartInfo("bash", $"\"{host}\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["LLEAP_HOST"] = Host;
            start.EnvironmentVariables["LLEAP_PHYSICAL"] = "1";
            var process = Process.Start(start);
            _started.Add(process.Id);
            return process;
        }

        public (int exitCode, string output) Run(params string[] args)
        {
            using (var process = Start(args))
            {
                // stderr is read in the background while stdout is read to its end, so a full pipe
                // on either side cannot block the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Errors come after all output, not interleaved in the order they were written.
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>
        /// The error of each executed step of the last installation (installation.result.json).
        /// </summary>
        public Dictionary<string, string> Results() =>
            JObject.Parse(File.ReadAllText(Path.Combine(DownloadArea, "installation.result.json")))["executed"]
                .ToDictionary(s => (string)s["idmodule"], s => (string)s["error"]);

        /// <summary>
        /// A folder as -debugfwinstall takes it: the files and a manifest.json that lists them.
        /// </summary>
        public string FirmwareFolder(params (string identifier, string version, string updater, string filename, byte[] content)[] firmware)
        {
            var folder = Path.Combine(Host, "firmware-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var manifest = new FirmwareManifestCollection { firmware = new List<FirmwareManifest>() };
            foreach (var f in firmware)
            {
                File.WriteAllBytes(Path.Combine(folder, f.filename), f.content);
                manifest.firmware.Add(new FirmwareManifest { identifier = f.identifier, version = f.version, updater = f.updater, filename = f.filename });
            }
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(manifest));
            return folder;
        }

        /// <summary>
        /// A firmware in the download area, as an upload leaves it.
        /// </summary>
        public void PlaceFirmware(string identifier, string version, string updater, string filename, byte[] content)
        {
            var folder = Path.Combine(DownloadArea, identifier);
            Directory.CreateDirectory(folder);
            // The file is stored as "<identifier>.firmware" plus the extension of the given name,
            // while the manifest keeps the given name. For example, identifier "abc" and "x.hex"
            // give abc.firmware.hex.
            File.WriteAllBytes(Path.Combine(folder, identifier + ".firmware" + Path.GetExtension(filename)), content);
            File.WriteAllText(Path.Combine(folder, identifier + ".firmware.manifest.json"), JsonConvert.SerializeObject(
                new FirmwareManifest { identifier = identifier, version = version, updater = updater, filename = filename }));
        }

        /// <summary>
        /// Intel HEX of the data at an address: an extended linear address record, 16-byte data records, the end record.
        /// </summary>
        public static byte[] Hex(uint address, byte[] data)
        {
            var hex = new StringBuilder();
            void Record(int offset, byte type, byte[] payload)
            {
                // Record bytes are the length, the 16-bit offset high byte first, the type, then
                // the payload. The checksum makes all bytes sum to 0 mod 256. For example, the end
                // record 00 00 00 01 sums to 1, giving FF and the line ":00000001FF".
                var bytes = new[] { (byte)payload.Length, (byte)(offset >> 8), (byte)offset, type }.Concat(payload).ToArray();
                hex.Append(':').Append(string.Concat(bytes.Select(b => b.ToString("X2"))))
                    .Append(((byte)(256 - bytes.Sum(b => b) % 256)).ToString("X2")).Append('\n');
            }
            // Type 4 carries the upper 16 bits of the address. The data records carry only the
            // lower 16 bits plus their position.
            Record(0, 4, new[] { (byte)(address >> 24), (byte)(address >> 16) });
            for (var i = 0; i < data.Length; i += 16)
                Record((int)(address & 0xFFFF) + i, 0, data.Skip(i).Take(16).ToArray());
            Record(0, 1, new byte[0]);
            return Encoding.ASCII.GetBytes(hex.ToString());
        }

        /// <summary>
        /// A firmware image: the version record that the baseboard reads (see stubs/Baseboard), then filler.
        /// </summary>
        public static byte[] Image(string version, int size = 256)
        {
            var record = Encoding.ASCII.GetBytes("VERSION=" + version + ";");
            // size must be at least the record's length, or Enumerable.Range throws on a negative
            // count. For example, "1.2" gives a 12-byte record and 244 filler bytes at size 256.
            return record.Concat(Enumerable.Range(0, size - record.Length).Select(i => (byte)(i * 7))).ToArray();
        }

        public static byte[] Zip(params (string name, byte[] content)[] files)
        {
            using (var memory = new MemoryStream())
            {
                // The archive writes its central directory when disposed, so the bytes are taken
                // only after this block closes.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                {
                    foreach (var f in files)
                    {
                        using (var entry = zip.CreateEntry(f.name).Open())
                            entry.Write(f.content, 0, f.content.Length);
                    }
                }
                return memory.ToArray();
            }
        }

        public void Dispose()
        {
            // What a test left running ends with it, so that the next test finds the ports free.
            foreach (var id in _started)
            {
                try
                {
                    // A process that has ended throws ArgumentException here or
                    // InvalidOperationException on Kill. Both are caught below.
                    using (var process = Process.GetProcessById(id))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                catch (SystemException)
                {
                    // It has ended.
                }
            }
            // The device is stopped after the tools, and the folder is deleted last, once nothing
            // writes to it.
            if (!_device.HasExited)
                StopDevice();
            if (_ownsHost)
                Directory.Delete(Host, true);
        }
    }
}
