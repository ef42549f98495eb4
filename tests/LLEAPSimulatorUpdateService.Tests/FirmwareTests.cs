using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ManikinUpdateClient;
using Xunit;
using static LLEAPSimulatorUpdateService.Tests.Simulator;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// The exe's firmware and baseboard tools on a physical simulator, against the baseboard stand-in.
    /// </summary>
    public class FirmwareTests
    {
        [Fact]
        public void DebugFwInstallFlashesEveryUpdaterAndTheNewVersionsReadBack()
        {
            using (var sim = new Simulator())
            {
                // Each entry gives the module id, version, parser, file name and payload. PIC24
                // images start at 0x4000 and STM32 images at 0x08004000.
                var nodeBoards = sim.FirmwareFolder(
                    ("ValveBoard", "2.5.0.0", "PIC24HexParser", "valve.hex", Hex(0x4000, Image("2.5.0.0"))),
                    ("CompressorBoard", "3.1.0.0", "STM32Gen1HexParser", "compressor.hex", Hex(0x08004000, Image("3.1.0.0"))),
                    ("SpO2LeftArm", "1.3.0.0", "STM32Gen2HexParser", "spo2.hex", Hex(0x08004000, Image("1.3.0.0"))));
                sim.Run("-debugfwinstall:" + nodeBoards);
                var results = sim.Results();
                // The keys are sorted because this run checks only which boards report, not the
                // order they report in.
                Assert.Equal(new[] { "CompressorBoard", "SpO2LeftArm", "ValveBoard" }, results.Keys.OrderBy(k => k));
                // A null result means the board was flashed without error.
                Assert.All(results.Values, Assert.Null);

                var baseBoard = sim.FirmwareFolder(
                    ("BaseBoardFFS", "2.1.0.0", "BaseBoardFFS", "ffs.zip",
                        Zip(("version.txt", Encoding.ASCII.GetBytes("2.1.0.0")), ("sounds/ding.wav", new byte[70000]))),
                    ("BaseBoard", "3.5.0.0", "BaseBoard", "baseboard.bin", Image("3.5.0.0", 2048)));
                sim.Run("-debugfwinstall:" + baseBoard, "-module:BaseBoardFFS", "-module:BaseBoard");
                results = sim.Results();
                // Unsorted here: the file system is expected to report ahead of the baseboard.
                Assert.Equal(new[] { "BaseBoardFFS", "BaseBoard" }, results.Keys);
                Assert.All(results.Values, error => Assert.True(string.IsNullOrEmpty(error), error));

                // The second run reads the node boards at its start, and all boards again after the baseboard's reboot
                var log = sim.Log;
                Assert.Contains("Board ValveBoard v B ; 2.5.0.0", log);
                Assert.Contains("Board CompressorBoard v B ; 3.1.0.0", log);
                Assert.Contains("Board SpO2LeftArm v A ; 1.3.0.0", log);
                Assert.Contains("Board BaseBoard v C ; 3.5.0.0", log);
                Assert.Contains("BOOT RESP Board BaseBoardFFS v 0 ; 2.1.0.0", log);
            }
        }

        [Fact]
        public void NothingIsFlashedBelowTheMinimumAtTheSameVersionOrOverLegBoard203()
        {
            // A leg board 2.0.3 in place of the compressor board
            var state = "serial SIM-TEST-0002\npower PowerCord\nBaseBoard C 3.3.0.127 2.1.0.4 -\nHeadBoardPlus B 1.0.0.10 1.0.0.2 -\n" +
                "ValveBoard B 2.4.0.0 1.0.0.3 -\nLegBoard B 2.0.3.0 1.0.0.3 -\nPulseBoard B 1.1.1.0 1.1.0.1 -\nSpO2RightArm A 1.2.4.40 1.0.0.9 -\n";
            using (var sim = new Simulator(state: state))
            {
                var folder = sim.FirmwareFolder(
                    ("ValveBoard", "2.3.0.0", "PIC24HexParser", "valve.hex", Hex(0x4000, Image("2.3.0.0"))),
                    ("HeadBoardPlus", "1.0.0.10", "STM32Gen2HexParser", "headplus.hex", Hex(0x08004000, Image("1.0.0.10"))),
                    ("LegBoard", "2.1.0.0", "PIC24HexParser", "leg.hex", Hex(0x4000, Image("2.1.0.0"))));
                sim.Run("-debugfwinstall:" + folder, "-module:ValveBoard", "-module:HeadBoardPlus", "-module:LegBoard");

                var results = sim.Results();
                Assert.Contains("Skipped: Below minimum version", results["ValveBoard"]);
                Assert.Contains("Skipped: Same version", results["HeadBoardPlus"]);
                Assert.Contains("Skipped: Unable to update", results["LegBoard"]);
                // An unchanged state file shows that nothing was written to any board.
                Assert.Equal(state, File.ReadAllText(sim.StateFile));
            }
        }

        [Fact]
        public void AServiceStartContinuesAForcedStepEvenAtTheSameVersion()
        {
            using (var sim = new Simulator())
            {
                // A forced reinstall of the head board plus at the version it has, as a forced install request leaves
                // the schedule for the service to continue after a restart
                sim.PlaceFirmware("HeadBoardPlus", "1.0.0.10", "STM32Gen2HexParser", "headplus.hex", Hex(0x08004000, Image("1.0.0.10")));
                // This is the marker that -firstinstall leaves behind once it has run.
                File.WriteAllText(Path.Combine(sim.DownloadArea, "first-install.done"), "");
                File.WriteAllText(Path.Combine(sim.DownloadArea, "installation.schedule.json"),
                    JsonConvert.SerializeObject(new { scheduled = new[] { new { idmodule = "HeadBoardPlus", forced = true } } }));

                using (var service = sim.Start("-cl"))
                {
                    var output = new StringBuilder();
                    // The handlers run on the process's reader threads, so every access to the
                    // buffer takes the lock.
                    service.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                    service.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                    service.BeginOutputReadLine();
                    service.BeginErrorReadLine();
                    var result = Path.Combine(sim.DownloadArea, "installation.result.json");
                    // Waits up to 120 s, because the service writes the result file only once the
                    // scheduled step has ended.
                    for (var i = 0; i < 120 && !File.Exists(result); i++)
                        Thread.Sleep(1000);
                    lock (output)
                        Assert.True(File.Exists(result), output + sim.Log);
                    // Asks the console-mode service to quit; the wait is bounded so a hung service
                    // cannot stall the test.
                    service.StandardInput.WriteLine("q");
                    service.WaitForExit(60 * 1000);
                }

                Assert.True(string.IsNullOrEmpty(sim.Results()["HeadBoardPlus"]));
                // The board holds a flashed image now (the stand-in keeps its CRC)
                Assert.Matches(@"HeadBoardPlus B 1\.0\.0\.10 1\.0\.0\.2 [0-9A-F]{4}", File.ReadAllText(sim.StateFile));
            }
        }

        [Fact]
        public void ARefusedRowIsRetriedThenFailsAndSoDoesAFileWhoseCrcDiffers()
        {
            // With a worn file system, the CRC read back for the FFS file differs, which the last
            // assertion expects.
            using (var sim = new Simulator(wornFfs: true))
            {
                var folder = sim.FirmwareFolder(
                    // Rows into the bootloader's own area, which the board refuses
                    ("SpO2LeftArm", "1.3.0.0", "STM32Gen2HexParser", "spo2.hex", Hex(0x08000000, Image("1.3.0.0"))),
                    ("BaseBoardFFS", "2.1.0.0", "BaseBoardFFS", "ffs.zip", Zip(("version.txt", Encoding.ASCII.GetBytes("2.1.0.0")))));
                sim.Run("-debugfwinstall:" + folder, "-module:SpO2LeftArm", "-module:BaseBoardFFS");

                var results = sim.Results();
                Assert.Contains("Timeout while writing row", results["SpO2LeftArm"]);
                // Three retries are logged before the refused row ends in a timeout.
                Assert.Equal(3, Regex.Matches(sim.Log, "Retry sending row").Count);
                Assert.Contains("CRC verification failure", results["BaseBoardFFS"]);
            }
        }

        [Fact]
        public void HexRowsPlaceEachRecordAtItsOwnAddress()
        {
            var file = Path.GetTempFileName();
            iHexConv Conv(params string[] records)
            {
                // Every file is closed with the Intel HEX end-of-file record.
                File.WriteAllLines(file, records.Concat(new[] { ":00000001FF" }));
                return new iHexConv(file);
            }
            try
            {
                // STM32: a record after a gap starts a new row at its own address
                var rows = Conv(":020000040800F2", ":10400000000102030405060708090A0B0C0D0E0F38", ":10420000000102030405060708090A0B0C0D0E0F36").makeSTM32rows(0x80);
                // The first 4 bytes of each row hold its address.
                Assert.Equal(new[] { "08004000", "08004200" }, rows.Cast<byte[]>().Select(r => BitConverter.ToString(r, 0, 4).Replace("-", "")));

                // PIC24: in a row that runs past the end of user memory (0x2AEFA) the record beyond it is 0xFF
                var row = (byte[])Conv(":020000040002F8", ":10AEF000000102030405060708090A0B0C0D0E0FDA", ":10AF0000000102030405060708090A0B0C0D0E0FC9").makePIC24Hrows()[0];
                // Bytes 4..19 of the row are the first record as written; bytes 20..35 are the
                // second record, filled with 0xFF.
                Assert.Equal(Enumerable.Range(0, 16).Select(b => (byte)b), row.Skip(4).Take(16));
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), row.Skip(20).Take(16));

                // PIC24: an extended address record inside a row is refused, not placed in that row
                Assert.Empty(Conv(":020000040000FA", ":10400000000102030405060708090A0B0C0D0E0F38", ":020000040001F9", ":10000000000102030405060708090A0B0C0D0E0F78").makePIC24Hrows());
            }
            finally
            {
                // Removes the temporary file even when an assertion fails.
                File.Delete(file);
            }
        }

        [Fact]
        public void DebugExceptionEndsWithTheMissingPayload()
        {
            using (var sim = new Simulator())
            {
                var (exitCode, output) = sim.Run("-debugexception");
                Assert.Equal(1, exitCode);
                Assert.Contains("Unable to find payload for BaseBoard at nothere.txt", output);
            }
        }

        [Fact]
        public void DebugConnectSendsRawTextOrACommandAndReadsTheAnswer()
        {
            using (var sim = new Simulator())
            {
                sim.Run("-debugconnect:" + Setting("BaseBoardBootloaderPort"), "-debugsendraw:REBOOT");
                Assert.Contains("Connection succeeded", sim.Log);
                for (var i = 0; i < 20 && !sim.DeviceOutput.Contains("bootloader: REBOOT"); i++)
                    Thread.Sleep(250);
                Assert.Contains("bootloader: REBOOT", sim.DeviceOutput);

                // The serial request (class 6, msg 20); -debugread logs what comes back until it is stopped
                using (var reader = sim.Start("-debugconnect:" + Setting("BaseBoardServicePort"), "-debugsendcommand:6,20", "-debugread"))
                {
                    // Waits up to 30 s for the serial number to be logged before stopping the
                    // reader.
                    for (var i = 0; i < 60 && !sim.Log.Contains(Serial); i++)
                        Thread.Sleep(500);
                    reader.Kill();
                }
                Assert.Matches("Data: .*" + Serial, sim.Log);
            }
        }

        [Fact]
        public void FirstInstallSchedulesTheFirmwareAndRestartListenRebootsOnceTheUpdateIsDone()
        {
            using (var sim = new Simulator())
            {
                sim.PlaceFirmware("ValveBoard", "2.5.0.0", "PIC24HexParser", "valve.hex", Hex(0x4000, Image("2.5.0.0")));
                // The status that the temporary update service leaves in the registry (Mono keeps it in files)
                var key = Path.Combine(sim.Host, "registry", "LocalMachine", "software", "zalrevel medical", "simman3g");
                Directory.CreateDirectory(key);
                // RebootRequired is the status that makes -restartlisten reboot once the update is
                // done.
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values>\n<value name=\"LLEAPSimulatorUpdateServiceStatus\"\ntype=\"string\">RebootRequired</value>\n</values>\n");

                sim.Run("-firstinstall");

                var schedule = JObject.Parse(File.ReadAllText(Path.Combine(sim.DownloadArea, "installation.schedule.json")));
                Assert.Equal(new[] { "ValveBoard" }, schedule["scheduled"].Select(s => (string)s["idmodule"]));
                // LLEAP counts as executed by the first install, while the valve board firmware is
                // only scheduled.
                Assert.Equal(new[] { "LLEAP" }, schedule["executed"].Select(s => (string)s["idmodule"]));
                Assert.True(File.Exists(Path.Combine(sim.DownloadArea, "first-install.done")));

                // -firstinstall started -restartlisten, which finds the update done and reboots the SOM
                var requests = Path.Combine(sim.Host, "shutdown_requests");
                // -restartlisten runs as a separate process, so the test waits up to 30 s for its
                // request.
                for (var i = 0; i < 60 && !File.Exists(requests); i++)
                    Thread.Sleep(500);
                // These are the shutdown arguments for a forced restart with no delay.
                Assert.Contains("/r /f /t 0", File.ReadAllText(requests));
                Assert.Contains("Started in -restartlisten mode", sim.Log);
            }
        }
    }
}
