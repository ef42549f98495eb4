/*
 * Manages firmware on a simulator's baseboard and the boards behind it. All traffic goes over the
 * shared UpdateService.BaseboardClient.Instance connection, which is moved between a main, a
 * service and a bootloader port read from app settings. Initialize must run first: it loads the
 * address and ports, rebuilds the board table in AddBoards and, unless skipped, reads the serial
 * and every board's versions through GrabVersions. Install checks a payload against those versions
 * and flashes it by raw TCP streaming to the baseboard bootloader, by a file-by-file transfer, or
 * by row programming of a node board in boot mode. _accessLock keeps the operations that take it
 * from interleaving on the one connection.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using Lleap.Simulator.Update.Library;
using UpdateServiceCommonLibrary;
using ManikinUpdateClient;
using LLEAPSimulatorUpdateService.UpdateService;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.Firmware
{
    public class FirmwareManager
    {
        /// <summary>
        /// Board table keyed by board type, holding each board's command pairs, generation, minimum
        /// version and the versions read from hardware. AddBoards replaces the whole dictionary on
        /// every Initialize, so FirmwareBoard objects fetched earlier through GetBoard or
        /// FirmwareBoards keep their old state and do not see later version reads.
        /// </summary>
        Dictionary<FirmwareDefines.FirmwareBoardType, FirmwareBoard> _boards = new Dictionary<FirmwareDefines.FirmwareBoardType, FirmwareBoard>();
        /// <summary>
        /// Guards use of the single shared BaseboardClient connection. Initialize, Install,
        /// GetBaseboardVersion and RebootBaseboard lock it; PollIsConnectedToPower,
        /// RebootBaseboardOrTimeout and the custom settings methods only try to enter it for a
        /// bounded time. Monitor locks are reentrant, which lets Install call Initialize while
        /// already holding it.
        /// </summary>
        private object _accessLock = new object();
        /// <summary>
        /// Port numbers are read from the BaseBoardMainPort, BaseBoardBootloaderPort and
        /// BaseBoardServicePort settings in Initialize and stay 0 until then; RebootBaseboard loads
        /// the service port itself while it is still 0. Disconnect compares the client's port with
        /// m_ServicePort to decide whether to sleep.
        /// </summary>
        private int m_MainPort;
        private int m_BootLoaderPort;
        private int m_ServicePort;
        /// <summary>
        /// Both timeouts are read once at construction through GetConfigInt, so a missing or
        /// non-numeric setting falls back to the default. Gen3 boards use the short value and every
        /// other generation the long one, for entering boot in GrabVersions and Install and for
        /// exiting boot in Install.
        /// </summary>
        private int enterboot_newcard_timeout = GetConfigInt("enterboot_newcard_timeout", 250); // Measured as something between 200 ms and 300 ms
        private int enterboot_oldcard_timeout = GetConfigInt("enterboot_oldcard_timeout", 8000); // With 5000 (or 4000), we sometimes fail exiting boot mode... Have seen upwards of 7000 ms.
        /// <summary>
        /// Filled by AskForSerial from the ASCII payload of the serial reply; a failed read leaves
        /// the previous value in place.
        /// </summary>
        public string SimulatorSerial { get; set; }
        /// <summary>
        /// Records the skipVersionCheck argument of the last Initialize call; it is not changed
        /// when Initialize later gives up because the baseboard does not answer.
        /// </summary>
        public bool SkippedVersionCheck { get; set; }

        /// <summary>
        /// Parsed from the BaseBoardIP setting or from the override passed to Initialize, and used
        /// by Connect for every connection. DebugConnection and RebootBaseboard load it from the
        /// setting when it is still null.
        /// </summary>
        public IPAddress m_IPAddress { get; private set; }

        /// <summary>
        /// Finalizer closes the shared client connection when this instance is collected.
        /// Disconnect swallows its own exceptions, and if the client was last on the service port
        /// it also sleeps for service_disconnect_sleep on the finalizer thread.
        /// </summary>
        ~FirmwareManager()
        {
            Disconnect(false);
        }

        /// <summary>
        /// Must run before other baseboard operations, since it sets the address and ports.
        /// Everything runs under _accessLock: settings are parsed outside the try, so a missing or
        /// malformed port or address throws to the caller, then the board table is rebuilt and
        /// version reading is attempted. Errors while reading versions are only logged, and the
        /// connection is closed afterwards.
        /// </summary>
        public void Initialize(string overrideBaseboardIP, bool skipVersionCheck = false)
        {
            SkippedVersionCheck = skipVersionCheck;
            lock (_accessLock)
            {
                // The setting is parsed first even when an override follows, so a missing or
                // malformed BaseBoardIP throws here whatever overrideBaseboardIP holds.
                m_IPAddress = IPAddress.Parse(ConfigurationManager.AppSettings.Get("BaseBoardIP")); // To have an initialized IP address in FirmwareManager at all times.
                if (overrideBaseboardIP != null)
                {
                    m_IPAddress = IPAddress.Parse(overrideBaseboardIP);
                }
                m_MainPort = int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardMainPort"));
                m_ServicePort = int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardServicePort"));
                m_BootLoaderPort = int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardBootloaderPort"));
                var didReboot = false;
                // Checked before AddBoards refills the table; the dictionary starts empty, so this
                // is true only on the first Initialize of an instance. GrabVersions uses it to
                // limit which boards it forces into boot mode on later runs.
                var firstInitialize = _boards.Count == 0;
                // Rebuilding the table drops the versions from any earlier Initialize, so each run
                // starts with empty version fields.
                AddBoards();
                try
                {
                    // With -skipBaseboard anywhere on the process command line, Initialize returns
                    // with a fresh board table holding no versions, without contacting or
                    // disconnecting the baseboard.
                    if (Environment.CommandLine.Contains("-skipBaseboard"))
                    {
                        return;
                    }

                    // EnsureServiceConnectionToBaseboard may make up to nine connection checks and
                    // three reboot attempts; if it still fails, the connection is closed and
                    // Initialize returns early with every board lacking a version.
                    if (!skipVersionCheck)
                    {
                        if (!EnsureServiceConnectionToBaseboard())
                        {
                            Log.Info("No response from baseboard, skipping this" );
                            skipVersionCheck = true;
                            Disconnect(false);
                            return;
                        }

                        // The serial request and the version pass both need the service port, so
                        // the connection is moved there first.
                        ConnectIfNeeded(m_ServicePort);
                        AskForSerial();
                        didReboot = GrabVersions(firstInitialize);
                    }
                    else
                    {
                        Log.Info("Skipping asking for versions");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error while getting baseboard versions");
                }
                // Runs after success and after a logged failure alike; because the connection is
                // on the service port, Disconnect also waits service_disconnect_sleep (8000 ms by
                // default).
                Disconnect(false);

                // didReboot means GrabVersions sent at least one enter-boot request, so the extra
                // 2000 ms gives those boards time before the lock is released.
                if (didReboot)
                {
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Fills hardware, software and boot versions in two passes over _boards and returns true
        /// when any board was sent an enter-boot request. Pass 0 sends each board's version
        /// request; pass 1 only reaches boards still lacking a software version and reads their
        /// boot version in boot mode. Per-board failures are logged and the loop moves on; an
        /// IOException rebuilds the connection on the service port first.
        /// </summary>
        internal bool GrabVersions(bool firstInitialize)
        {
            var didReboot = false;
            Log.Info("Grab versions");
            // Ids of boards that answered at least once; used only at the end to log whether every
            // board in the table was reached.
            var done = new List<FirmwareDefines.FirmwareBoardType>();
            for (var i = 0; i < 2; i++)
            {
                // i is 0 for the version pass and 1 for the boot pass; the boot pass makes sure
                // the connection is on the service port before it starts.
                var boot = i == 1;
                if (boot)
                {
                    // Now the above loop has found all firmware versions. Unfortunately, nothing has been learnt about the boot versions
                    // when the above loop is done, so start a new loop that will only ask for boot versions IF no app
                    // version was found above. 
                    ConnectIfNeeded(m_ServicePort);
                }
                else if (i != 0)
                {
                    ConnectIfNeeded(m_ServicePort);
                }
                // Reset at the start of each pass and refreshed for every board from the BaseBoard
                // entry, so boards visited after the baseboard reported a version see it. A parse
                // failure only logs and keeps the previous value.
                Version baseBoardVersion = null;

                foreach (var board in _boards.Values)
                {
                    try
                    {
                        var baseBoardVersionString = _boards[FirmwareDefines.FirmwareBoardType.BaseBoard].software_version;
                        if (!string.IsNullOrEmpty(baseBoardVersionString))
                        {
                            baseBoardVersion = Version.Parse(baseBoardVersionString);
                        }
                    }
                    catch
                    {
                        Log.Error("Problem parsing baseboard version");
                    }

                    try
                    {
                        if (baseBoardVersion == null || baseBoardVersion.Major < 3)
                        {
                            if (board.id != FirmwareDefines.FirmwareBoardType.BaseBoard)
                            {
                                Log.Info("Skipping past " + board.id + " since we got old baseboard");
                                continue;
                            }
                        }
                        // LegBoard, IVBoard and HeadBoard are skipped once their paired board
                        // (CompressorBoard, SpO2RightArm, HeadBoardPlus) has any version recorded.
                        // AddBoards inserts each paired board ahead of the board it excludes.
                        if (board.id == FirmwareDefines.FirmwareBoardType.LegBoard)
                        {
                            if (!string.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.CompressorBoard].boot_version)
                                || !string.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.CompressorBoard].software_version))
                            {
                                Log.Info("Skipping board " + board.id + " since already found compressor board");
                                continue;
                            }
                        }
                        if (board.id == FirmwareDefines.FirmwareBoardType.IVBoard)
                        {
                            if (!string.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.SpO2RightArm].boot_version)
                                || !string.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.SpO2RightArm].software_version))
                            {
                                Log.Info("Skipping board " + board.id + " since already found SpO2RightArm");
                                continue;
                            }
                        }
                        if (board.id == FirmwareDefines.FirmwareBoardType.HeadBoard)
                        {
                            if (!string.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.HeadBoardPlus].boot_version)
                                || !string.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.HeadBoardPlus].software_version))
                            {
                                Log.Info("Skipping board " + board.id + " since already found HeadBoardPlus");
                                continue;
                            }
                        }

                        if (!boot && board.version_command != T_VERSION_TYPES.None)
                        {
                            var resp = SendAndWaitForResponse((byte)UnifiedTools_CS.T_SIGNAL.C_VERSION, (byte)board.version_command, (byte)UnifiedTools_CS.T_SIGNAL.C_VERSION, (byte)board.version_response, 200, false);
                            var data = resp.getData;
                            board.hardware_version = data[0].ToString();
                            // Hardware bytes above 10 are shown as an ASCII character instead of a
                            // number, so 0x42 becomes "B" while 2 stays "2".
                            if (data[0] > 10)
                            {
                                board.hardware_version = ((char)data[0]).ToString();
                            }
                            if (data.Length >= 6)
                            {
                                ushort u_ver = (ushort)(data[4] << 8);
                                u_ver += data[5];
                                board.software_version = data[1] + "." + data[2] + "." + data[3] + "." + u_ver;
                                if (data.Length >= 11)
                                {
                                    u_ver = (ushort)(data[9] << 8);
                                    u_ver += data[10];
                                    board.boot_version = data[6] + "." + data[7] + "." + data[8] + "." + u_ver;
                                }
                            }
                            Log.Info("Board " + board.id + " v " + board.hardware_version + " ; " + board.software_version + " (" + board.boot_version + ")");
                            if (!done.Contains(board.id))
                            {
                                done.Add(board.id);
                            }
                        }

                        // Boot pass: BaseBoard and boards whose boot-version command is None are
                        // excluded, and only boards that gave no software version in the version
                        // pass go further.
                        if (boot && board.id != FirmwareDefines.FirmwareBoardType.BaseBoard && board.bootver_command != T_BOOT_TYPES.None)
                        {
                            if (string.IsNullOrEmpty(board.software_version))
                            {
                                // On later Initialize calls (firstInitialize false) only Gen3
                                // boards and BaseBoardFFS are still probed this way, so the longer
                                // enter and exit waits of older generations happen on the first
                                // run only.
                                if (!firstInitialize && board.gen != FirmwareDefines.FirmwareBoardGeneration.Gen3 && board.id != FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                {
                                    Log.Info("Skipping " + board.id + " due to second run and old board");
                                    continue;
                                }

                                DataPacket src = null;
                                // Every board except BaseBoardFFS is put into boot mode first, and
                                // didReboot is set before the attempt so Initialize waits even
                                // when entering fails. A denied enter request returns null rather
                                // than throwing, so only a timeout or error skips the board here;
                                // otherwise 1000 ms pass before the boot version is asked for.
                                if (board.id != FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                {
                                    // Skip for baseboard
                                    didReboot = true;
                                    try
                                    {
                                        var timeoutMs = board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3 ? enterboot_newcard_timeout : enterboot_oldcard_timeout;
                                        SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.enterboot_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.enterboot_response, timeoutMs, true);
                                        Thread.Sleep(1000);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Info(ex, "Error on enterboot for board " + board.id);
                                        continue;
                                    }
                                }

                                try
                                {
                                    // The boot version request carries an empty payload and waits
                                    // bootver_response_timeout ms (750 by default). Timeouts and
                                    // errors are only logged and leave src null, so nothing is
                                    // parsed.
                                    var timeoutMs = GetConfigInt("bootver_response_timeout", 750);
                                    src = SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.bootver_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.bootver_response, timeoutMs, false, new byte[0]);
                                    if (src == null)
                                    {
                                        Log.Info("Null packet");
                                    }
                                }
                                catch
                                {
                                    Log.Info("Error asking boot");
                                }

                                try
                                {
                                    if (src != null)
                                    {
                                        // BaseBoardFFS answers with ASCII text, stored as its
                                        // software version with hardware "0". Other boards answer
                                        // in binary: bytes 1-5 form the boot version, with bytes 4
                                        // and 5 each written as two decimal digits, so {2, 1, 0,
                                        // 4, 1, 44} gives "1.0.4.0144". Hardware is taken from
                                        // this reply only when the version pass left it empty.
                                        if (board.id == FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                        {
                                            board.software_version = System.Text.Encoding.ASCII.GetString(src.getData).Trim();
                                            board.hardware_version = "0";
                                            Log.Info("BOOT RESP Board " + board.id + " v " + board.hardware_version + " ; " + board.software_version);
                                        }
                                        else
                                        {
                                            var data = src.getData;

                                            var hardwareVersionByte = data[0];
                                            var hardware_version = data[0].ToString();
                                            if (hardwareVersionByte > 10)
                                            {
                                                hardware_version = ((char)hardwareVersionByte).ToString();
                                            }
                                            var new_value = "";
                                            new_value += data[1];
                                            new_value += ".";
                                            new_value += data[2];
                                            new_value += ".";
                                            new_value += data[3];
                                            new_value += ".";
                                            new_value += data[4].ToString("D2");
                                            new_value += data[5].ToString("D2");

                                            board.boot_version = new_value;
                                            if (string.IsNullOrEmpty(board.hardware_version))
                                            {
                                                board.hardware_version = hardware_version;
                                            }
                                            Log.Info("BOOT RESP Board " + board.id + " v (boot) " + board.boot_version);
                                        }
                                    }
                                    // The board counts as done whenever this point is reached
                                    // without an exception, including when no boot reply arrived
                                    // and src is null.
                                    if (!done.Contains(board.id))
                                    {
                                        done.Add(board.id);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("Error reading version from board " + board.id);
                                }

                                // Boards put into boot mode are sent exit-boot with a 200 ms wait
                                // and then given 1500 ms; if that exchange throws, the wait is
                                // 2000 ms for Gen3 and 8000 ms for other generations instead.
                                if (board.id != FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                {
                                    // Skip for baseboard
                                    try
                                    {
                                        SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.exitboot_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.exitboot_response, 200, false);
                                        Thread.Sleep(1500);
                                    }
                                    catch
                                    {
                                        Thread.Sleep(board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3 ? 2000 : 8000);
                                        Log.Error("Error exiting boot  (end)");
                                    }
                                }
                            }
                        }
                    }
                    catch (System.TimeoutException)
                    {
                        // A timeout only logs; the board keeps whatever versions it had and is
                        // added to done only if an earlier step added it.
                        Log.Info("No response from " + board.id + " on (timeout) " + (boot ? "boot" : "ver"));
                    }
                    catch (IOException)
                    {
                        // An IOException means the stream itself failed, so the connection is
                        // rebuilt on the service port before the next board; Disconnect first
                        // waits service_disconnect_sleep if the client was on that port.
                        Log.Error("No response from " + board.id + " on (iox) " + (boot ? "boot" : "ver"));
                        Disconnect(false);
                        Connect(m_ServicePort);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error while getting version for " + board.id);
                    }
                }
            }
            // Skipped boards are never added to done, so this logs whenever any board in the table
            // was skipped or did not answer.
            if (done.Count < _boards.Count)
            {
                Log.Error("Unable to get version for all boards");
            }

            return didReboot;
        }

        /// <summary>
        /// Asks the baseboard for its serial with a 1000 ms wait and stores the ASCII payload in
        /// SimulatorSerial. It needs an open connection (Initialize moves to the service port
        /// first); a timeout or any other failure is logged and leaves SimulatorSerial unchanged.
        /// </summary>
        internal void AskForSerial()
        {
            try
            {
                var dp = SendAndWaitForResponse((byte)UnifiedTools_CS.T_SIGNAL.C_GENERAL, (byte)global::UpdateService.T_GENERAL_TYPES.M_READ_SERIAL, (byte)UnifiedTools_CS.T_SIGNAL.C_GENERAL, (byte)global::UpdateService.T_GENERAL_TYPES.M_READ_SERIAL_RESPONSE, 1000, false);
                if (dp != null)
                {
                    SimulatorSerial = System.Text.Encoding.ASCII.GetString(dp.getData);
                    Log.Info("Got simulator serial: " + SimulatorSerial);
                }
            }
            catch
            {
                Log.Error("Failed to read serial from baseboard");
            }
        }

        /// <summary>
        /// Builds the fixed table of 17 boards. Each FirmwareBoard gets its type, hardware
        /// generation, seven request/response pairs with None marking a pair the board lacks, and
        /// the lowest firmware version Install accepts, null for HeadBoardPlus. Generation selects
        /// the boot timeouts and waits in GrabVersions and Install. BaseBoard is inserted first,
        /// and each newer board ahead of the older board GrabVersions skips in its favour.
        /// </summary>
        internal void AddBoards()
        {
            _boards = new Dictionary<FirmwareDefines.FirmwareBoardType, FirmwareBoard>();

            // Monitor has no firmware
            _boards.Add(FirmwareDefines.FirmwareBoardType.BaseBoard, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.BaseBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1,
                T_VERSION_TYPES.BaseRibVersionReq, T_VERSION_TYPES.BaseRibVersionResp,
                T_BOOT_TYPES.BaseBootVersionReq, T_BOOT_TYPES.BaseBootVersionResp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.BaseBaseBEnterBoot, T_BOOT_TYPES.BaseBaseBEnterBootRsp,
                T_BOOT_TYPES.BaseBootEraseReq, T_BOOT_TYPES.BaseBootEraseRsp,
                T_BOOT_TYPES.BaseBootRowReq, T_BOOT_TYPES.BaseBootRowRsp,
                T_BOOT_TYPES.BaseBootDoneReq, T_BOOT_TYPES.BaseBootDoneRsp,
                new Version(3, 3, 0, 127)));
            _boards.Add(FirmwareDefines.FirmwareBoardType.BaseBoardFFS, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.BaseBoardFFS, FirmwareDefines.FirmwareBoardGeneration.Gen1,
                T_VERSION_TYPES.None, T_VERSION_TYPES.None,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.BaseBootFFSEnter, T_BOOT_TYPES.BaseBootFFSEnterRsp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                 new Version(2, 0, 2, 0)));
            _boards.Add(FirmwareDefines.FirmwareBoardType.HeadBoardPlus, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.HeadBoardPlus, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.HeadPlusVersionReq, T_VERSION_TYPES.HeadPlusVersionResp,
                T_BOOT_TYPES.HeadPlusBootVerReq, T_BOOT_TYPES.HeadPlusBootVerRsp,
                T_BOOT_TYPES.HeadPlusBootUartForceReq, T_BOOT_TYPES.HeadPlusBootUart2ForceRsp,
                T_BOOT_TYPES.HeadPlusEnterBootReq, T_BOOT_TYPES.HeadPlusEnterBootRsp,
                T_BOOT_TYPES.HeadPlusBootEraseReq, T_BOOT_TYPES.HeadPlusBootEraseRsp,
                T_BOOT_TYPES.HeadPlusBootRowReq, T_BOOT_TYPES.HeadPlusBootRowRsp,
                T_BOOT_TYPES.HeadPlusBootDoneReq, T_BOOT_TYPES.HeadPlusBootDoneRsp,
                null
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.HeadBoard, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.HeadBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1,
                T_VERSION_TYPES.HeadVersionReq, T_VERSION_TYPES.HeadVersionResp,
                T_BOOT_TYPES.HeadBootVersionReq, T_BOOT_TYPES.HeadBootVersionResp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.HeadEnterBoot, T_BOOT_TYPES.HeadEnterBootRsp,
                T_BOOT_TYPES.HeadBootEraseReq, T_BOOT_TYPES.HeadBootEraseRsp,
                T_BOOT_TYPES.HeadBootRowReq, T_BOOT_TYPES.HeadBootRowRsp,
                T_BOOT_TYPES.HeadBootDoneReq, T_BOOT_TYPES.HeadBootDoneRsp,
                new Version(2, 0, 0, 0)));
            _boards.Add(FirmwareDefines.FirmwareBoardType.ValveBoard, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.ValveBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1,
                T_VERSION_TYPES.ValveVersionReq, T_VERSION_TYPES.ValveVersionResp,
                T_BOOT_TYPES.ValveBootVersionReq, T_BOOT_TYPES.ValveBootVersionResp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.ValveEnterBoot, T_BOOT_TYPES.ValveEnterBootRsp,
                T_BOOT_TYPES.ValveBootEraseReq, T_BOOT_TYPES.ValveBootEraseRsp,
                T_BOOT_TYPES.ValveBootRowReq, T_BOOT_TYPES.ValveBootRowRsp,
                T_BOOT_TYPES.ValveBootDoneReq, T_BOOT_TYPES.ValveBootDoneRsp,
                new Version(2, 4, 0, 0)));
            _boards.Add(FirmwareDefines.FirmwareBoardType.CompressorBoard, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.CompressorBoard, FirmwareDefines.FirmwareBoardGeneration.Gen2,
                T_VERSION_TYPES.ChestVersionReq, T_VERSION_TYPES.ChestVersionResp,
                T_BOOT_TYPES.ChestBootVersionReq, T_BOOT_TYPES.ChestBootVersionResp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.ChestEnterBoot, T_BOOT_TYPES.ChestEnterBootRsp,
                T_BOOT_TYPES.ChestBootEraseReq, T_BOOT_TYPES.ChestBootEraseRsp,
                T_BOOT_TYPES.ChestBootRowReq, T_BOOT_TYPES.ChestBootRowRsp,
                T_BOOT_TYPES.ChestBootDoneReq, T_BOOT_TYPES.ChestBootDoneRsp,
                new Version(3, 0, 0, 7)));
            _boards.Add(FirmwareDefines.FirmwareBoardType.LegBoard, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.LegBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1,
                T_VERSION_TYPES.LegVersionReq, T_VERSION_TYPES.LegVersionResp,
                T_BOOT_TYPES.LegBootVersionReq, T_BOOT_TYPES.LegBootVersionResp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.LegEnterBoot, T_BOOT_TYPES.LegEnterBootRsp,
                T_BOOT_TYPES.LegBootEraseReq, T_BOOT_TYPES.LegBootEraseRsp,
                T_BOOT_TYPES.LegBootRowReq, T_BOOT_TYPES.LegBootRowRsp,
                T_BOOT_TYPES.LegBootDoneReq, T_BOOT_TYPES.LegBootDoneRsp,
                new Version(2, 1, 0, 0)));
            _boards.Add(FirmwareDefines.FirmwareBoardType.PulseBoard, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.PulseBoard, FirmwareDefines.FirmwareBoardGeneration.Gen2,
                T_VERSION_TYPES.PulseVersionReq, T_VERSION_TYPES.PulseVersionResp,
                T_BOOT_TYPES.PulseBootVersionReq, T_BOOT_TYPES.PulseBootVersionResp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.PulseEnterBoot, T_BOOT_TYPES.PulseEnterBootRsp,
                T_BOOT_TYPES.PulseBootEraseReq, T_BOOT_TYPES.PulseBootEraseRsp,
                T_BOOT_TYPES.PulseBootRowReq, T_BOOT_TYPES.PulseBootRowRsp,
                T_BOOT_TYPES.PulseBootDoneReq, T_BOOT_TYPES.PulseBootDoneRsp,
                new Version(1, 1, 1, 0)));
            _boards.Add(FirmwareDefines.FirmwareBoardType.SpO2LeftArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.SpO2LeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.LArmSpO2VersionReq, T_VERSION_TYPES.LArmSpO2VersionResp,
                T_BOOT_TYPES.LArmSpO2BootVerReq, T_BOOT_TYPES.LArmSpO2BootVerRsp,
                T_BOOT_TYPES.LArmSpO2BootUartForceSpO2Req, T_BOOT_TYPES.LArmSpO2BootUart2ForceSpO2Rsp,
                T_BOOT_TYPES.LArmSpO2EnterBootReq, T_BOOT_TYPES.LArmSpO2EnterBootRsp,
                T_BOOT_TYPES.LArmSpO2BootEraseReq, T_BOOT_TYPES.LArmSpO2BootEraseRsp,
                T_BOOT_TYPES.LArmSpO2BootRowReq, T_BOOT_TYPES.LArmSpO2BootRowRsp,
                T_BOOT_TYPES.LArmSpO2BootDoneReq, T_BOOT_TYPES.LArmSpO2BootDoneRsp,
                new Version(1, 2, 4, 40)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.SpO2RightArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.SpO2RightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.RArmSpO2VersionReq, T_VERSION_TYPES.RArmSpO2VersionResp,
                T_BOOT_TYPES.RArmSpO2BootVerReq, T_BOOT_TYPES.RArmSpO2BootVerRsp,
                T_BOOT_TYPES.RArmSpO2BootUartForceSpO2Req, T_BOOT_TYPES.RArmSpO2BootUart2ForceSpO2Rsp,
                T_BOOT_TYPES.RArmSpO2EnterBootReq, T_BOOT_TYPES.RArmSpO2EnterBootRsp,
                T_BOOT_TYPES.RArmSpO2BootEraseReq, T_BOOT_TYPES.RArmSpO2BootEraseRsp,
                T_BOOT_TYPES.RArmSpO2BootRowReq, T_BOOT_TYPES.RArmSpO2BootRowRsp,
                T_BOOT_TYPES.RArmSpO2BootDoneReq, T_BOOT_TYPES.RArmSpO2BootDoneRsp,
                new Version(1, 2, 4, 40)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.NiBPOscLeftArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.NiBPOscLeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.LArmNIBPOSCVersionReq, T_VERSION_TYPES.LArmNIBPOSCVersionResp,
                T_BOOT_TYPES.LArmNIBPOSCBootVerReq, T_BOOT_TYPES.LArmNIBPOSCBootVerRsp,
                T_BOOT_TYPES.LArmNIBPOSCBootUartForceNIBPOSCReq, T_BOOT_TYPES.LArmNIBPOSCBootUart2ForceNIBPOSCRsp,
                T_BOOT_TYPES.LArmNIBPOSCEnterBootReq, T_BOOT_TYPES.LArmNIBPOSCEnterBootRsp,
                T_BOOT_TYPES.LArmNIBPOSCBootEraseReq, T_BOOT_TYPES.LArmNIBPOSCBootEraseRsp,
                T_BOOT_TYPES.LArmNIBPOSCBootRowReq, T_BOOT_TYPES.LArmNIBPOSCBootRowRsp,
                T_BOOT_TYPES.LArmNIBPOSCBootDoneReq, T_BOOT_TYPES.LArmNIBPOSCBootDoneRsp,
                new Version(1, 1, 1, 39)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.NiBPOscRightArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.NiBPOscRightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.RArmNIBPOSCVersionReq, T_VERSION_TYPES.RArmNIBPOSCVersionResp,
                T_BOOT_TYPES.RArmNIBPOSCBootVerReq, T_BOOT_TYPES.RArmNIBPOSCBootVerRsp,
                T_BOOT_TYPES.RArmNIBPOSCBootUartForceNIBPOSCReq, T_BOOT_TYPES.RArmNIBPOSCBootUart2ForceNIBPOSCRsp,
                T_BOOT_TYPES.RArmNIBPOSCEnterBootReq, T_BOOT_TYPES.RArmNIBPOSCEnterBootRsp,
                T_BOOT_TYPES.RArmNIBPOSCBootEraseReq, T_BOOT_TYPES.RArmNIBPOSCBootEraseRsp,
                T_BOOT_TYPES.RArmNIBPOSCBootRowReq, T_BOOT_TYPES.RArmNIBPOSCBootRowRsp,
                T_BOOT_TYPES.RArmNIBPOSCBootDoneReq, T_BOOT_TYPES.RArmNIBPOSCBootDoneRsp,
                new Version(1, 1, 1, 39)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.ConvulsionLeftArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.ConvulsionLeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.LArmConvulsionVersionReq, T_VERSION_TYPES.LArmConvulsionVersionResp,
                T_BOOT_TYPES.LArmConvulsionBootVerReq, T_BOOT_TYPES.LArmConvulsionBootVerRsp,
                T_BOOT_TYPES.LArmConvulsionBootUartForceConvulsionReq, T_BOOT_TYPES.LArmConvulsionBootUart2ForceConvulsionRsp,
                T_BOOT_TYPES.LArmConvulsionEnterBootReq, T_BOOT_TYPES.LArmConvulsionEnterBootRsp,
                T_BOOT_TYPES.LArmConvulsionBootEraseReq, T_BOOT_TYPES.LArmConvulsionBootEraseRsp,
                T_BOOT_TYPES.LArmConvulsionBootRowReq, T_BOOT_TYPES.LArmConvulsionBootRowRsp,
                T_BOOT_TYPES.LArmConvulsionBootDoneReq, T_BOOT_TYPES.LArmConvulsionBootDoneRsp,
                new Version(1, 0, 1, 24)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.ConvulsionRightArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.ConvulsionRightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.RArmConvulsionVersionReq, T_VERSION_TYPES.RArmConvulsionVersionResp,
                T_BOOT_TYPES.RArmConvulsionBootVerReq, T_BOOT_TYPES.RArmConvulsionBootVerRsp,
                T_BOOT_TYPES.RArmConvulsionBootUartForceConvulsionReq, T_BOOT_TYPES.RArmConvulsionBootUart2ForceConvulsionRsp,
                T_BOOT_TYPES.RArmConvulsionEnterBootReq, T_BOOT_TYPES.RArmConvulsionEnterBootRsp,
                T_BOOT_TYPES.RArmConvulsionBootEraseReq, T_BOOT_TYPES.RArmConvulsionBootEraseRsp,
                T_BOOT_TYPES.RArmConvulsionBootRowReq, T_BOOT_TYPES.RArmConvulsionBootRowRsp,
                T_BOOT_TYPES.RArmConvulsionBootDoneReq, T_BOOT_TYPES.RArmConvulsionBootDoneRsp,
                new Version(1, 0, 1, 24)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.PulseLeftArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.PulseLeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.LArmPulseVersionReq, T_VERSION_TYPES.LArmPulseVersionResp,
                T_BOOT_TYPES.LArmPulseBootVerReq, T_BOOT_TYPES.LArmPulseBootVerRsp,
                T_BOOT_TYPES.LArmPulseBootUartForcePulseReq, T_BOOT_TYPES.LArmPulseBootUart2ForcePulseRsp,
                T_BOOT_TYPES.LArmPulseEnterBootReq, T_BOOT_TYPES.LArmPulseEnterBootRsp,
                T_BOOT_TYPES.LArmPulseBootEraseReq, T_BOOT_TYPES.LArmPulseBootEraseRsp,
                T_BOOT_TYPES.LArmPulseBootRowReq, T_BOOT_TYPES.LArmPulseBootRowRsp,
                T_BOOT_TYPES.LArmPulseBootDoneReq, T_BOOT_TYPES.LArmPulseBootDoneRsp,
                new Version(1, 1, 2, 32)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.PulseRightArm, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.PulseRightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3,
                T_VERSION_TYPES.RArmPulseVersionReq, T_VERSION_TYPES.RArmPulseVersionResp,
                T_BOOT_TYPES.RArmPulseBootVerReq, T_BOOT_TYPES.RArmPulseBootVerRsp,
                T_BOOT_TYPES.RArmPulseBootUartForcePulseReq, T_BOOT_TYPES.RArmPulseBootUart2ForcePulseRsp,
                T_BOOT_TYPES.RArmPulseEnterBootReq, T_BOOT_TYPES.RArmPulseEnterBootRsp,
                T_BOOT_TYPES.RArmPulseBootEraseReq, T_BOOT_TYPES.RArmPulseBootEraseRsp,
                T_BOOT_TYPES.RArmPulseBootRowReq, T_BOOT_TYPES.RArmPulseBootRowRsp,
                T_BOOT_TYPES.RArmPulseBootDoneReq, T_BOOT_TYPES.RArmPulseBootDoneRsp,
                new Version(1, 1, 2, 32)
            ));
            _boards.Add(FirmwareDefines.FirmwareBoardType.IVBoard, new FirmwareBoard(FirmwareDefines.FirmwareBoardType.IVBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1,
                T_VERSION_TYPES.IvVersionReq, T_VERSION_TYPES.IvVersionResp,
                T_BOOT_TYPES.IVBootVersionReq, T_BOOT_TYPES.IVBootVersionResp,
                T_BOOT_TYPES.None, T_BOOT_TYPES.None,
                T_BOOT_TYPES.IVEnterBoot, T_BOOT_TYPES.IVEnterBootRsp,
                T_BOOT_TYPES.IVBootEraseReq, T_BOOT_TYPES.IVBootEraseRsp,
                T_BOOT_TYPES.IVBootRowReq, T_BOOT_TYPES.IVBootRowRsp,
                T_BOOT_TYPES.IVBootDoneReq, T_BOOT_TYPES.IVBootDoneRsp,
                new Version(2, 0, 0, 0)));
        }

        /// <summary>
        /// Sends the exit-power-save signal on the service port without waiting for a reply, then
        /// disconnects, which from that port includes the service_disconnect_sleep wait. It does
        /// not take _accessLock; errors are logged, not thrown.
        /// </summary>
        public void ExitPowersave()
        {
            try
            {
                ConnectIfNeeded(m_ServicePort);
                Log.Info("Exit powersave");
                SendCommand((byte)UnifiedTools_CS.T_SIGNAL.C_POWERSAVE, (byte)UnifiedTools_CS.T_POWERSAVE.M_EXIT_POWERSAVE_MODE); // Last known packet ID
                Disconnect(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exiting power save");
            }
        }

        /// <summary>
        /// Reports whether the simulator runs on the power cord, on battery, or unknown. It waits
        /// at most one second for _accessLock and returns Unknown when busy. Every exception inside
        /// the try is caught, so the disconnect and Monitor.Exit after it always run.
        /// </summary>
        public PowerStatusEnum PollIsConnectedToPower()
        {
            if (!Monitor.TryEnter(_accessLock, new TimeSpan(0, 0, 1)))
            {
                return PowerStatusEnum.Unknown;
            }

            PowerStatusEnum ret = PowerStatusEnum.Unknown;

            try
            {

                // With logging off, Connect neither logs nor throws when the connection fails,
                // which is why isConnected is checked next instead of relying on an exception.
                Connect(m_MainPort, true);

                if (UpdateService.BaseboardClient.Instance.isConnected)
                {

                    // Sends a general request with message id 1 and waits up to 12000 ms for a
                    // C_POWER battery-status packet; with requireOneInData false this returns the
                    // packet or throws TimeoutException, which the catch turns into Unknown.
                    var cmd = SendAndWaitForResponse((byte)UnifiedTools_CS.T_SIGNAL.C_GENERAL, 1, (byte)UnifiedTools_CS.T_SIGNAL.C_POWER, (byte)UnifiedTools_CS.T_POWER.M_BATTERIES_STATUS, 12000, false);


                    // T_BATTERIES_STAT.FromData decodes the payload and only its ManikinPower
                    // field decides the result: PowerCord gives Connected, RunningWithBattery
                    // gives Disconnected, anything else Unknown.
                    var bat_status = T_BATTERIES_STAT.FromData(cmd.getData);

                    bat_status.HasReceivedBatteryStatus = true;

                    if (bat_status.ManikinPower == T_BATTERIES_STAT.ManikinPowerEnum.PowerCord)
                    {
                        ret = PowerStatusEnum.Connected;
                    }
                    else if (bat_status.ManikinPower == T_BATTERIES_STAT.ManikinPowerEnum.RunningWithBattery)
                    {
                        ret = PowerStatusEnum.Disconnected;
                    }
                    else
                    {
                        ret = PowerStatusEnum.Unknown;
                    }
                }
                else
                {
                    Log.Info("Skip polling, since no connection to baseboard");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when polling for connected to power");
            }
            // Quiet disconnect; the main port does not trigger the service-port sleep.
            Disconnect(true);

            Monitor.Exit(_accessLock);

            Log.Info("Power connection: " + ret.ToString());

            return ret;
        }

        /// <summary>
        /// Returns the baseboard version as "hardware / app a.b.c.d / boot a.b.c.d", dropping parts
        /// the reply is too short for, or null on timeout or any other failure. While a process
        /// named ri_app runs it throws UnauthorizedAccessException before touching the connection.
        /// The connection is left open on the service port.
        /// </summary>
        public string GetBaseboardVersion()
        {
            lock (_accessLock)
            {
                ThrowIfCannotAccessBaseboard();

                ConnectIfNeeded(m_ServicePort);
                // GetBoard throws outside the try when the table is empty, which is the case until
                // Initialize has run.
                var board = GetBoard(FirmwareDefines.FirmwareBoardType.BaseBoard.ToString());
                DataPacket resp = null;
                try
                {
                    resp = SendAndWaitForResponse((byte)UnifiedTools_CS.T_SIGNAL.C_VERSION, (byte)board.version_command, (byte)UnifiedTools_CS.T_SIGNAL.C_VERSION, (byte)board.version_response, 200, false);
                    if (resp != null)
                    {
                        var software_version = "";
                        var data = resp.getData;
                        software_version = data[0].ToString();
                        if (data[0] > 10)
                        {
                            software_version = ((char)data[0]).ToString();
                        }
                        if (data.Length >= 6)
                        {
                            ushort u_ver = (ushort)(data[4] << 8);
                            u_ver += data[5];
                            software_version += " / app " + data[1] + "." + data[2] + "." + data[3] + "." + u_ver;
                            if (data.Length >= 11)
                            {
                                u_ver = (ushort)(data[9] << 8);
                                u_ver += data[10];
                                software_version += " / boot " + data[6] + "." + data[7] + "." + data[8] + "." + u_ver;
                            }
                        }
                        return software_version;
                    }
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Looks up running processes by the exact name ri_app and throws when any is found, so
        /// callers stop before connecting.
        /// </summary>
        private void ThrowIfCannotAccessBaseboard()
        {
            var res = Process.GetProcessesByName("ri_app");
            if (res.Length != 0)
            {
                throw new UnauthorizedAccessException("Not allowed to contact baseboard if ri_app is running");
            }
        }

        /// <summary>
        /// Evaluated on each access, so it returns the values of whichever dictionary AddBoards
        /// last built.
        /// </summary>
        public IEnumerable<FirmwareBoard> FirmwareBoards => _boards.Values;

        /// <summary>
        /// idmodule must be the name (or numeric value) of a FirmwareBoardType member, matched
        /// case-sensitively, and that board must be in the table; otherwise Enum.Parse or the
        /// dictionary indexer throws.
        /// </summary>
        public FirmwareBoard GetBoard(string idmodule)
        {
            return _boards[(FirmwareDefines.FirmwareBoardType)Enum.Parse(typeof(FirmwareDefines.FirmwareBoardType), idmodule)];
        }

        /// <summary>
        /// Flashes one board from payloadpath under _accessLock. Skip rules come first; each
        /// reports 100 through progressCallback and throws an Exception whose message starts with
        /// "Skipped:". It then connects on the service port and picks the path from
        /// manifest.updater: BaseBoard streams the image over raw TCP, BaseBoardFFS sends an
        /// unzipped file tree, and any other value is parsed by iHexConv and written row by row in
        /// boot mode. progressCallback gets 0 before the update and 100 at the end or on failure.
        /// </summary>
        public void Install(ModuleStatusManager statusManager, string idmodule, string payloadpath, FirmwareManifest manifest, Action<int> progressCallback, bool forcedInstall)
        {
            lock (_accessLock)
            {
                if (!File.Exists(payloadpath))
                {
                    throw new FileNotFoundException("Unable to find payload for " + idmodule + " at " + payloadpath);
                }
                // A board with no recorded version (GrabVersions got neither app nor boot version)
                // is skipped, except BaseBoard, which is flashed anyway.
                if (string.IsNullOrEmpty(statusManager.GetStatus(idmodule).version))
                {
                    if (idmodule != FirmwareDefines.FirmwareBoardType.BaseBoard.ToString())
                    {
                        Log.Info("Skipped due to no current version on firmware (no app or boot)");
                        if (progressCallback != null)
                        {
                            progressCallback(100);
                        }
                        throw new Exception("Skipped: No boot version");
                    }
                    else
                    {
                        Log.Info("Baseboard is lacking app and boot version, but is not skipped anyway");
                    }
                }
                var minimumVersion = GetBoard(idmodule).minimumRequiredVersion;
                Log.Info("Minimum version for " + idmodule + " is " + manifest.version);
                if (Version.TryParse(manifest.version, out var manifestVersion))
                {
                    if (manifestVersion < minimumVersion)
                    {
                        Log.Info($"Skipped {idmodule} due to version ({manifest.version}) being lower than minimum ({minimumVersion})");
                        if (progressCallback != null)
                        {
                            progressCallback(100);
                        }
                        throw new Exception("Skipped: Below minimum version");
                    }
                }

                if (!forcedInstall && ModuleStatusManager.IsVersionSame(statusManager.GetStatus(idmodule).version, manifest.version))
                {
                    Log.Info("Skipped due to already being the same version");
                    if (progressCallback != null)
                    {
                        progressCallback(100);
                    }
                    throw new Exception("Skipped: Same version");
                }

                if (!forcedInstall)
                {
                    if (idmodule == FirmwareDefines.FirmwareBoardType.LegBoard.ToString() && !string.IsNullOrEmpty(statusManager.GetStatus(idmodule).version))
                    {
                        if (statusManager.GetStatus(idmodule).version == "2.0.3" || statusManager.GetStatus(idmodule).version == "2.0.3.0")
                        {
                            Log.Info("Skipped due to unable to update");
                            if (progressCallback != null)
                            {
                                progressCallback(100);
                            }
                            throw new Exception("Skipped: Unable to update");
                        }
                    }
                }

                var board = GetBoard(idmodule);

                // A failed service-port connection is tolerated only for BaseBoard manifests,
                // whose path writes its enter-boot packet with errors ignored and then connects to
                // the bootloader port itself; for any other identifier the exception is rethrown.
                try
                {
                    ConnectIfNeeded(m_ServicePort);
                }
                catch (Exception ex)
                {
                    if (manifest.identifier != FirmwareDefines.FirmwareBoardType.BaseBoard.ToString())
                    {
                        throw ex;
                    }
                }
                // Tracks whether the board is in boot mode, so the outer catch can send exit-boot
                // before rethrowing.
                bool inBoot = false;
                if (progressCallback != null)
                {
                    progressCallback(0);
                }
                try
                {
                    switch (manifest.updater)
                    {
                        // Baseboard image update. The enter-boot packet is written without waiting
                        // for a reply and write errors are ignored; the client then disconnects
                        // and, after 20 s, connects to the bootloader port, where the exchange
                        // switches to raw text and bytes.
                        case "BaseBoard":
                            try
                            {
                                Log.Info("Enter boot");
                                try
                                {
                                    var packetToSend = new DataPacket((byte)T_SOURCE.SourceCSL, 0, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.enterboot_command, System.Text.Encoding.ASCII.GetBytes(""));
                                    UpdateService.BaseboardClient.Instance.WriteToStream(packetToSend);
                                }
                                catch { }
                                Log.Info("Restart connection towards boot port");
                                Disconnect(false);
                                // A failed Connect after this wait throws into the handler below,
                                // which still runs BaseBoardEndUpdate before rethrowing.
                                Thread.Sleep(20000);
                                Connect(m_BootLoaderPort);
                                inBoot = true;
                                Log.Info("Prepare for update");
                                var fi = new FileInfo(payloadpath);
                                long fileSize = fi.Length;
                                // 12-byte header: the ASCII text UPDATE, a zero byte, the file
                                // size as four little-endian bytes, and a closing zero. A
                                // 0x00012345-byte file puts 0x45, 0x23, 0x01, 0x00 at indexes 7 to
                                // 10. The bootloader must answer "ACK" within 1000 ms or the
                                // update fails with a TimeoutException.
                                byte[] updatePacket = new byte[12];
                                System.Text.Encoding.ASCII.GetBytes("UPDATE").CopyTo(updatePacket, 0);
                                updatePacket[6] = 0x00;
                                updatePacket[7] = (byte)(fileSize & 0x000000FF);
                                updatePacket[8] = (byte)((fileSize & 0x0000FF00) >> 8);
                                updatePacket[9] = (byte)((fileSize & 0x00FF0000) >> 16);
                                updatePacket[10] = (byte)((fileSize & 0xFF000000) >> 24);
                                updatePacket[11] = 0x00;
                                UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(updatePacket);
                                var input = UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(1000);

                                if (input != "ACK")
                                {
                                    throw new System.TimeoutException("No ACK received from baseboard");
                                }
                                Log.Info("Transfer data");
                                // The whole image is read into memory and written in one raw
                                // write; the bootloader then reports progress as text while it
                                // writes flash.
                                var tx = File.ReadAllBytes(payloadpath);
                                UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(tx);
                                Log.Info("Writing to flash");
                                string result = null;
                                var writeStart = DateTime.Now;
                                var errCount = 0;
                                var retryCount = 0;
                                var maxRetryCount = 30;
                                // Reads progress text every 1000 ms until "DONE" or ten minutes
                                // have passed. One read may hold several ';'-separated tokens:
                                // numeric tokens are byte counts turned into percent (100000 of a
                                // 400000-byte file reports 25), and a token containing DONE or
                                // ABORT ends the loop. Any other non-empty token throws and counts
                                // as an error.
                                do
                                {
                                    try
                                    {
                                        result = UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(1000);
                                        // This abort is final: retryCount is set to the maximum so
                                        // the catch raises it past maxRetryCount (30 becomes 31)
                                        // and throws at once instead of retrying.
                                        if (result.Contains("ABORT -Bad sim format"))
                                        {
                                            retryCount = maxRetryCount;
                                            throw new Exception("Failed to write to baseboard flash");
                                        }
                                        if (result != "DONE")
                                        {
                                            foreach (var res in result.Split(';'))
                                            {
                                                if (res.Contains("DONE") || res.Contains("ABORT"))
                                                {
                                                    result = "DONE";
                                                }
                                                else if (res.Length > 0)
                                                {
                                                    var count = 0;
                                                    if (int.TryParse(res, out count))
                                                    {
                                                        if (progressCallback != null)
                                                        {
                                                            progressCallback((int)(count * 100L / fileSize));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new Exception("Unkown response: " + result);
                                                    }
                                                }
                                            }
                                        }
                                        // Any read that did not throw resets the count, so the
                                        // 30-failure limit applies to failures in a row; errCount
                                        // keeps the total for the log.
                                        retryCount = 0;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(ex, "Error writing");
                                        Thread.Sleep(10);
                                        errCount++;
                                        retryCount++;
                                        if (retryCount > maxRetryCount)
                                        {
                                            throw new Exception("Too many errors while writing");
                                        }
                                    }
                                } while (DateTime.Now - writeStart < TimeSpan.FromMinutes(10) && result != "DONE");
                                if (errCount > 0)
                                {
                                    Log.Info(errCount + " errors while writing");
                                }
                                Log.Info("Received progress: " + result);
                            }
                            catch (Exception ex)
                            {
                                // On any failure the bootloader is still asked to reboot through
                                // BaseBoardEndUpdate before the exception goes on to the outer
                                // handler.
                                Log.Info(ex, "Ending baseboard due to exception");
                                BaseBoardEndUpdate();
                                throw ex;
                            }

                            // After the write loop the baseboard is rebooted, then Initialize
                            // reloads the board table and versions with the current address.
                            // Initialize takes _accessLock again, which works because Monitor
                            // locks are reentrant; the two waits come from
                            // post_baseboard_install_wait and
                            // post_baseboard_install_initialize_wait.
                            BaseBoardEndUpdate();
                            Thread.Sleep(GetConfigInt("post_baseboard_install_wait", 2000));
                            Initialize(m_IPAddress.ToString(), false);
                            Thread.Sleep(GetConfigInt("post_baseboard_install_initialize_wait", 3000));
                            break;
                        // File-system update: the payload zip is extracted into the service temp
                        // folder and each file is sent by SendBaseboardFolder under its relative
                        // path. An empty path returned by UnzipFile is treated as a failed unzip.
                        // The extracted folder is deleted on success and on failure, and a failed
                        // delete is only logged so the original error is kept.
                        case "BaseBoardFFS":
                            var actualPayloadPath = Unzip.UnzipFile(payloadpath, FolderManager.GetTempServiceFolder());
                            try
                            {
                                if (actualPayloadPath == string.Empty)
                                {
                                    throw new Exception("Failed to unzip payload");
                                }
                                var curFileIndex = 0;
                                var maxFileIndex = 0;
                                SendBaseboardFolder(actualPayloadPath, "", ref curFileIndex, ref maxFileIndex, progressCallback);

                                try
                                {
                                    Log.Info("Clean up tmp folder");
                                    WindowsPlatformManager.RecursiveDelete(actualPayloadPath, new string[0], true);
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Failed to clean up tmp folder");
                                }
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    Log.Info("Clean up tmp folder");
                                    WindowsPlatformManager.RecursiveDelete(actualPayloadPath, new string[0], true);
                                }
                                catch (Exception ex2)
                                {
                                    Log.Error(ex2, "Failed to clean up tmp folder");
                                }
                                throw ex;
                            }
                            break; //New case for xml+files set
                        // Node board update. iHexConv loads the payload and cuts it into row
                        // frames in the format the updater names: STM32 Gen1 rows of 0x80 with
                        // removeFFs false, STM32 Gen2 rows of 0xF0 with removeFFs true, or PIC24
                        // rows. Any other updater name throws NotImplementedException before the
                        // board is touched.
                        default:
                            Log.Info("Load firmware payload");
                            var conv = new iHexConv(payloadpath);
                            ArrayList framePayload = new ArrayList();
                            var dataLength = 0xf0; //240
                            bool removeFFs = true;
                            switch (manifest.updater)
                            {
                                case "STM32Gen1HexParser":
                                    framePayload = conv.makeSTM32rows(0x80, false);
                                    break;
                                case "PIC24HexParser":
                                    framePayload = conv.makePIC24Hrows();
                                    break;
                                case "STM32Gen2HexParser":
                                    framePayload = conv.makeSTM32rows((ushort)dataLength, removeFFs);
                                    break;
                                default:
                                    throw new NotImplementedException("Unknown format : " + manifest.updater);
                            }
                            // The checksum covers the whole parsed image and is sent after the
                            // last row with the enable-user-program request.
                            ushort checksum = conv.getCRC();
                            // Status progress counts entering boot, reading boot version and each
                            // row, so prgUpdateMaximum is rows + 2. With 8 rows the maximum is 10:
                            // status shows 10 before entering boot, 20 before the boot version,
                            // then 30 up to 100 as rows are sent.
                            int prgUpdateMaximum = framePayload.Count + 2;
                            int prgUpdateValue = 0;
                            prgUpdateValue++;
                            statusManager.UpdateStatus(idmodule,
                                status => { status.action_progress_percent = (prgUpdateValue * 100) / prgUpdateMaximum; });
                            Log.Info("Enter boot");
                            inBoot = false;
                            // With retryCount at 1 this makes a single attempt; raising it adds
                            // attempts 100 ms apart. A null reply means the board answered without
                            // 1 in its first data byte and is treated as denied. If no attempt
                            // succeeds, the connection is closed, 5 s pass and a TimeoutException
                            // is thrown with inBoot false, so no exit-boot is tried.
                            for (int i = 0, retryCount = 1; i < retryCount; i++)
                            {
                                try
                                {
                                    var enterboot_timeout = board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3 ? enterboot_newcard_timeout : enterboot_oldcard_timeout;
                                    var resp = SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.enterboot_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.enterboot_response, enterboot_timeout, true);
                                    if (resp != null)
                                    {
                                        inBoot = true;
                                        break;
                                    }
                                    else
                                    {
                                        Log.Info("Entering boot was denied");
                                        throw new Exception("Entering boot was denied");
                                    }
                                }
                                catch
                                {
                                    if (i + 1 < retryCount)
                                    {
                                        Log.Info("Retry entering boot");
                                        Thread.Sleep(100);
                                    }
                                }
                            }
                            if (!inBoot)
                            {
                                Disconnect(false);
                                Thread.Sleep(5000);
                                throw new System.TimeoutException("Timeout while entering boot");
                            }
                            // After entering boot, Gen1 and Gen2 boards get 5000 ms and Gen3
                            // boards 1500 ms before the next request.
                            switch (board.gen)
                            {
                                case FirmwareDefines.FirmwareBoardGeneration.Gen1:
                                    Thread.Sleep(5000);
                                    break;
                                case FirmwareDefines.FirmwareBoardGeneration.Gen2:
                                    Thread.Sleep(5000);
                                    break;
                                case FirmwareDefines.FirmwareBoardGeneration.Gen3:
                                    Thread.Sleep(1500);
                                    break;
                            }
                            // Only Gen3 boards get an explicit erase. The reply must hold at least
                            // two bytes, read as a big-endian wait in ms: {0x01, 0xF4} is 500 ms,
                            // so the sleep below is 550 ms.
                            if (board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3)
                            {
                                Log.Info("Erase flash");
                                var resp = SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.eraseflash_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.eraseflash_response, 500, false);
                                if (resp == null)
                                {
                                    throw new Exception("Erase flash denied");
                                }

                                if (resp.getData.Length < 2)
                                {
                                    throw new Exception("Node board failed to erase flash (no data in response)!");
                                }

                                int newEraseTimeOutMs = (resp.getData[0] << 8) + resp.getData[1]; // New erase timeout from baseboard to be used
                                Log.Info("Erasure sleep time gotten: " + resp.getData[0] + ";" + resp.getData[1] + " => " + newEraseTimeOutMs + " ms"); // Measured in ms

                                // Adding 50 ms to make up for the fact that the above sleep timeout is the module processing time.
                                // The bridging and packet transmission (nor computer delays) are included. Small delays have show earlier so adding some more ms here.
                                Thread.Sleep(newEraseTimeOutMs + 50);
                            }

                            // The boot version must be answered within 500 ms or the install
                            // fails; the parsed text is only logged and not stored on the board.
                            Log.Info("Get boot version");
                            prgUpdateValue++;
                            statusManager.UpdateStatus(idmodule,
                                status => { status.action_progress_percent = (prgUpdateValue * 100) / prgUpdateMaximum; });
                            var bootver = SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.bootver_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.bootver_response, 500, false);
                            if (bootver == null)
                            {
                                throw new Exception("Reading boot version denied");
                            }
                            var bootverstr = ParseBootVersion(bootver.getData);
                            Log.Info("Boot version received: " + bootverstr);
                            Log.Info("Program rows");
                            // Each row frame gets up to 3 attempts of 500 ms, and the reply must
                            // carry 1 in its first data byte. A row that fails all attempts aborts
                            // with a TimeoutException, which the outer catch turns into an
                            // exit-boot attempt. progressCallback reports the share of rows before
                            // the current one, so it stays below 100 until the end.
                            var retries = 3;
                            var frameIndex = -1;
                            foreach (var frame in framePayload)
                            {
                                frameIndex++;
                                var frameData = (byte[])frame;
                                prgUpdateValue++;
                                statusManager.UpdateStatus(idmodule,
                                    status => { status.action_progress_percent = (prgUpdateValue * 100) / prgUpdateMaximum; });
                                Log.Info("Send row " + frameIndex);
                                bool progressed = false;
                                for (int retry = 0; retry < retries; retry++)
                                {
                                    try
                                    {
                                        var resp = SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.progrow_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.progrow_response, 500, true, frameData);
                                        if (resp != null)
                                        {
                                            progressed = true;
                                            break;
                                        }
                                        else
                                        {
                                            Log.Info("Sending row was denied");
                                            throw new Exception("Programming of row was denied");
                                        }
                                    }
                                    catch
                                    {
                                        Log.Info("Retry sending row");
                                    }
                                }
                                if (!progressed)
                                {
                                    throw new System.TimeoutException("Timeout while writing row");
                                }
                                if (progressCallback != null)
                                {
                                    progressCallback(frameIndex * 100 / framePayload.Count);
                                }
                            }
                            // The checksum goes out big-endian, 0xABCD as {0xAB, 0xCD}; the board
                            // must confirm with 1 in its first data byte within 1000 ms.
                            byte[] checkSumPayload = new byte[2];
                            checkSumPayload[0] = Convert.ToByte(checksum >> 8);
                            checkSumPayload[1] = Convert.ToByte(checksum & 0x00ff);
                            Log.Info("Enable user prog");
                            if (SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.enableuserprog_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.enableuserprog_response, 1000, true, checkSumPayload) == null)
                            {
                                throw new System.TimeoutException("Timeout while entering user prog");
                            }
                            // After the 500 ms pause, exit-boot is sent with the same
                            // generation-based timeout as entering; a denial throws, and inBoot is
                            // cleared only once the exit is confirmed.
                            Thread.Sleep(500);
                            if (inBoot)
                            {
                                Log.Info("Exit boot");
                                var exitboot_timeout = board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3 ? enterboot_newcard_timeout : enterboot_oldcard_timeout;
                                if (SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.exitboot_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.exitboot_response, exitboot_timeout, true) == null)
                                {
                                    throw new System.TimeoutException("Timeout while exiting boot");
                                }
                                inBoot = false;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Failure path for every updater: if the board is still marked in boot mode,
                    // one exit-boot request is tried and any error from it is ignored; progress is
                    // then set to 100 and the original exception is rethrown.
                    try
                    {
                        Log.Error(ex, "Error");
                        if (inBoot)
                        {
                            Log.Info("Exit boot");
                            var exitboot_timeout = board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3 ? enterboot_newcard_timeout : enterboot_oldcard_timeout;
                            SendAndWaitForResponse((byte)T_COMMANDS.BaseSimSignaling, (byte)board.exitboot_command, (byte)T_COMMANDS.BaseSimSignaling, (byte)board.exitboot_response, exitboot_timeout, true);
                            inBoot = false;
                        }
                    }
                    catch
                    {
                    }
                    if (progressCallback != null)
                    {
                        progressCallback(100);
                    }
                    throw ex;
                }

                // Reached only when the chosen path finished without throwing.
                if (progressCallback != null)
                {
                    progressCallback(100);
                }
            }
        }

        /// <summary>
        /// Writes one DataPacket from the CSL source with the given class and message id, then
        /// waits for the matching reply through WaitForResponse. A null payload becomes a single
        /// zero byte; callers wanting an empty payload pass new byte[0]. Virtual, so a subclass can
        /// replace the exchange.
        /// </summary>
        protected virtual DataPacket SendAndWaitForResponse(byte classIdRequest, byte msgIdRequest, byte classIdResponse, byte msgIdResponse, int timeoutMs, bool requireOneInData, byte[] data = null)
        {
            if (data == null)
            {
                data = new byte[1];
            }
            UpdateService.BaseboardClient.Instance.WriteToStream(new DataPacket((byte)T_SOURCE.SourceCSL, 0, classIdRequest, msgIdRequest, data));
            return WaitForResponse(classIdResponse, msgIdResponse, timeoutMs, requireOneInData);
        }

        /// <summary>
        /// Polls the shared client for a packet with classId and msgId, where msgId 0 accepts any
        /// message of that class. The first matching packet decides: it is returned, or with
        /// requireOneInData it is returned only when its first data byte is 1 and null is returned
        /// otherwise. Non-matching packets read in the same batch are dropped. Running out of
        /// attempts or time throws TimeoutException.
        /// </summary>
        private DataPacket WaitForResponse(byte classId, byte msgId, int timeoutMs, bool requireOneInData)
        {
            var start = DateTime.Now;
            // Both limits apply: with timeoutMs 200 each empty poll sleeps 20 ms, so ten polls
            // roughly span the timeout; below 10 ms the sleep is 0 and the ten polls follow back
            // to back.
            for (int retry = 0; retry < 10 && (DateTime.Now - start).TotalMilliseconds <= timeoutMs; retry++)
            {
                try
                {
                    if (!UpdateService.BaseboardClient.Instance.isConnected)
                    {
                        Log.Info("No connection here...");
                        Thread.Sleep(timeoutMs / 10);
                    }
                    else if (!UpdateService.BaseboardClient.Instance.DataAvailable)
                    {
                        Thread.Sleep(timeoutMs / 10);
                    }
                    else
                    {
                        var dataPackets = new List<DataPacket>();
                        // The batch is read with the caller's timeout and scanned in order; only
                        // the first packet matching class and message decides the result.
                        UpdateService.BaseboardClient.Instance.ReadMultipleFromStream(timeoutMs, ref dataPackets);
                        foreach (var src in dataPackets)
                        {
                            if (src.getClassId == classId && (src.getMsgId == msgId || msgId == 0))
                            {
                                var data = src.getData;
                                if (requireOneInData)
                                {
                                    if (data != null && data.Length > 0 && data[0] == 1)
                                    {
                                        return src;
                                    }
                                    else
                                    {
                                        return null;
                                    }
                                }
                                else
                                {
                                    return src;
                                }
                            }
                        }
                    }
                }
                catch (IOException iox)
                {
                    // I/O errors are retried within the same limits after a timeoutMs / 10 pause;
                    // once the time has passed the loop stops and the TimeoutException below is
                    // thrown, so callers see a timeout rather than the IOException for failures
                    // while reading.
                    Log.Error(iox, "IOError in com, time passed: " + ((int)((DateTime.Now - start).TotalMilliseconds)) + " ms");
                    if ((DateTime.Now - start).TotalMilliseconds > timeoutMs)
                    {
                        break;
                    }
                    Thread.Sleep(timeoutMs / 10);
                    // Dump details about the exception.
                    if (iox.TargetSite != null) { Log.Info("TargetSite\t:" + iox.TargetSite); }
                    if (iox.HelpLink != null) { Log.Info("HelpLink\t:" + iox.HelpLink); }
                    if (iox.InnerException != null) { Log.Info("InnerException\t:" + iox.InnerException); }
                    if (iox.Message != null) { Log.Info("Message\t:" + iox.Message); }
                    if (iox.Source != null) { Log.Info("Source\t:" + iox.Source); }
                    if (iox.StackTrace != null) { Log.Info("StackTrace\t:" + iox.StackTrace); }
                    if (iox.Data != null) { Log.Info("Data\t:" + iox.Data); }

                    // Validate connection usability
                    Log.Info("Connected: " + UpdateService.BaseboardClient.Instance.isConnected);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error in com, time passed: " + ((int)((DateTime.Now - start).TotalMilliseconds)) + " ms");
                    if ((DateTime.Now - start).TotalMilliseconds > timeoutMs)
                    {
                        break;
                    }
                    Thread.Sleep(timeoutMs / 10);
                }
            }
            Log.Info(((int)((DateTime.Now - start).TotalMilliseconds)) + " ms passed");
            throw new System.TimeoutException("Timed out waiting for response, ");
        }

        /// <summary>
        /// Formats a boot-version reply as "hardware:a.b.c.DDDD" for the log. Byte 0 follows the
        /// hardware rule of the version reply (above 10 means an ASCII character) and bytes 4 and 5
        /// are each printed as two decimal digits. {3, 1, 0, 4, 1, 44} gives "3:1.0.4.0144"; a
        /// reply shorter than 6 bytes gives only "3", and an empty one throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string ParseBootVersion(byte[] Data)
        {
            var boot_version = "";
            var hardwareVersionByte = Data[0];
            var hardware_version = Data[0].ToString();
            if (hardwareVersionByte > 10)
            {
                hardware_version = ((char)hardwareVersionByte).ToString();
            }
            boot_version = hardware_version;
            if (Data.Length >= 6)
            {
                var new_value = boot_version;
                new_value += ":";
                new_value += Data[1];
                new_value += ".";
                new_value += Data[2];
                new_value += ".";
                new_value += Data[3];
                new_value += ".";

                new_value += Data[4].ToString("D2");
                new_value += Data[5].ToString("D2");

                boot_version = new_value;
            }
            return boot_version;
        }

        /// <summary>
        /// Sends every file under src to the baseboard file system, recursing into subfolders
        /// before sending the folder's own files. tgt is the relative path built so far, "" at the
        /// top. curFileIndex is shared through ref, so progress is the share of files finished
        /// across the whole tree. Any refused step throws and ends the transfer.
        /// </summary>
        private void SendBaseboardFolder(string src, string tgt, ref int curFileIndex, ref int maxFileIndex, Action<int> progressCallback)
        {
            Log.Info("SendBaseboard folder " + src + " to " + tgt);
            if (maxFileIndex == 0)
            {
                // Counted once, on the first call while still 0, across all subfolders; an empty
                // tree keeps 0, but then no file is sent and no percentage is computed.
                maxFileIndex = Directory.GetFiles(src, "*", SearchOption.AllDirectories).Length;
            }
            foreach (var dir in Directory.GetDirectories(src))
            {
                var di = Path.GetFileName(dir);
                var tgtDir = tgt == "" ? di : Path.Combine(tgt, di);
                SendBaseboardFolder(dir, tgtDir, ref curFileIndex, ref maxFileIndex, progressCallback);
            }
            foreach (var file in Directory.GetFiles(src))
            {
                var fi = Path.GetFileName(file);
                var fileSend = tgt == "" ? fi : Path.Combine(tgt, fi);
                // Target names always start with a backslash: file app.bin in folder fw becomes
                // "\fw\app.bin".
                if (!fileSend.StartsWith("\\"))
                {
                    fileSend = "\\" + fileSend;
                }
                Log.Info("Init file transfer for " + fi);
                // Each file is a four-step exchange on File2Base: init with the ASCII path, size,
                // data chunks, CRC. Every reply must have the matching *_RESP message id and 0x01
                // as the first payload character.
                var packetToSend = new DataPacket((byte)T_SOURCE.SourceCSL, 0, (byte)T_COMMANDS.File2Base, (byte)T_FILE_CMDS.FILE_INIT_REQ, System.Text.Encoding.ASCII.GetBytes(fileSend));


                UpdateService.BaseboardClient.Instance.WriteToStream(packetToSend);
                ReadResponse(T_COMMANDS.File2Base, ref packetToSend);
                if (packetToSend.getMsgId != (byte)T_FILE_CMDS.FILE_INIT_RESP || System.Text.Encoding.ASCII.GetString(packetToSend.getData)[0] != 0x01)
                {
                    throw new Exception("Failed to initialize file transfer");
                }
                var fi2 = new FileInfo(file);
                long fileSize = fi2.Length;
                Log.Info("Set size: " + fileSize);
                // Size is sent big-endian in four bytes: 70000 (0x11170) becomes {0x00, 0x01,
                // 0x11, 0x70}.
                var size = new byte[4];
                size[0] = (byte)(fileSize >> 24);
                size[1] = (byte)(fileSize >> 16);
                size[2] = (byte)(fileSize >> 8);
                size[3] = (byte)(fileSize & 0xff);
                packetToSend = new DataPacket((byte)T_SOURCE.SourceCSL, 0, (byte)T_COMMANDS.File2Base, (byte)T_FILE_CMDS.FILE_SIZE_REQ, size);

                UpdateService.BaseboardClient.Instance.WriteToStream(packetToSend);
                ReadResponse(T_COMMANDS.File2Base, ref packetToSend);
                if (packetToSend.getMsgId != (byte)T_FILE_CMDS.FILE_SIZE_RESP || System.Text.Encoding.ASCII.GetString(packetToSend.getData)[0] != 0x01)
                {
                    throw new Exception("Failed to initialize file size");
                }
                var frameData = File.ReadAllBytes(file);
                Log.Info("Send data");
                long idx = 0;
                // Data goes in chunks of at most 65520 bytes, each acknowledged before the next: a
                // 150000-byte file is sent as 65520, 65520 and 18960 bytes. A zero-length file
                // sends no data packets but still goes through the CRC step.
                var chunkSize = 65520;
                while (idx < fileSize)
                {
                    var left = fileSize - idx;
                    var pack = chunkSize;
                    if (left < chunkSize)
                    {
                        pack = (int)left;
                    }
                    var data = new byte[pack];
                    System.Array.Copy(frameData, idx, data, 0, pack);
                    packetToSend = new DataPacket((byte)T_SOURCE.SourceCSL, 0, (byte)T_COMMANDS.File2Base, (byte)T_FILE_CMDS.FILE_DATA_REQ, data);
                    UpdateService.BaseboardClient.Instance.WriteToStream(packetToSend);
                    ReadResponse(T_COMMANDS.File2Base, ref packetToSend);
                    if (packetToSend == null || packetToSend.getMsgId != (byte)T_FILE_CMDS.FILE_DATA_RESP || System.Text.Encoding.ASCII.GetString(packetToSend.getData)[0] != 0x01)
                    {
                        throw new Exception("Failed to send file data to baseboard");
                    }
                    idx += pack;
                }
                Log.Info("Bytes sent: " + idx);
                Log.Info("Verify CRC");
                // The CRC is computed by CalculateCRC over the whole file and sent big-endian for
                // the baseboard to check against what it stored.
                var crc = new CalculateCRC();
                ushort checksum = crc.CalcCRC(frameData);
                var verifyCrc = new byte[2];
                verifyCrc[0] = (byte)(checksum >> 8);
                verifyCrc[1] = (byte)(checksum & 0x00ff);
                packetToSend = new DataPacket((byte)T_SOURCE.SourceCSL, 0, (byte)T_COMMANDS.File2Base, (byte)T_FILE_CMDS.FILE_CRC_REQ, verifyCrc);

                UpdateService.BaseboardClient.Instance.WriteToStream(packetToSend);
                ReadResponse(T_COMMANDS.File2Base, ref packetToSend);
                if (packetToSend == null || packetToSend.getMsgId != (byte)T_FILE_CMDS.FILE_CRC_RESP || System.Text.Encoding.ASCII.GetString(packetToSend.getData)[0] != 0x01)
                {
                    if (packetToSend == null)
                    {
                        throw new Exception("No response from FILE_TO_BASE_B_RESP");
                    }
                    else
                    {
                        throw new Exception("CRC verification failure");
                    }
                }
                curFileIndex++;
                if (progressCallback != null)
                {
                    // With 4 files in the tree, each finished file adds 25.
                    progressCallback(100 * curFileIndex / maxFileIndex);
                }
            }
        }

        /// <summary>
        /// Makes up to five reads, each with a 30000 ms limit, until a packet of the expected class
        /// arrives. Read exceptions are written to the console and use up an attempt. If five reads
        /// bring no packet of that class, the method returns without error and the caller's checks
        /// on pDataPacket decide the outcome.
        /// </summary>
        private void ReadResponse(T_COMMANDS classID, ref DataPacket pDataPacket)
        {
            var retryCount = 0;
            do
            {
                try
                {
                    UpdateService.BaseboardClient.Instance.ReadFromStream(30000, ref pDataPacket);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                if (pDataPacket != null && pDataPacket.getClassId == (byte)classID)
                {
                    return;
                }
            } while (++retryCount < 5);
        }

        /// <summary>
        /// Tests whether a connection to the given port can be opened, loading the address from
        /// BaseBoardIP when it is still null. Connect with logging on throws on failure, which
        /// becomes false here; on success the connection stays open.
        /// </summary>
        public bool DebugConnection(int port)
        {
            try
            {
                if (m_IPAddress == null)
                {
                    m_IPAddress = IPAddress.Parse(ConfigurationManager.AppSettings.Get("BaseBoardIP"));
                }
                Connect(port);  // This will throw an exception on failure
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the string as ASCII bytes straight to the socket, without DataPacket framing; no
        /// lock, no connection check and no reply read.
        /// </summary>
        public void SendRaw(string data)
        {
            Log.Info($"Send raw: {data}");
            UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(System.Text.Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// Sends a packet with an empty payload without waiting for a reply or taking _accessLock.
        /// </summary>
        public void SendCommand(byte classId, byte msgId)
        {
            Log.Info("Send command: " + classId + "," + msgId);
            var comm = new DataPacket((byte)T_SOURCE.SourceCSL, 0, classId, msgId, new byte[] { });
            UpdateService.BaseboardClient.Instance.WriteToStream(comm);
        }

        /// <summary>
        /// Logs raw text from the connection in an endless loop, one read per 1000 ms limit; read
        /// errors are logged and the loop continues, so this never returns.
        /// </summary>
        public void DebugRead()
        {
            while (true)
            {
                try
                {
                    var data = UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(1000);
                    Log.Info("Data: " + data);
                }
                catch (Exception ex)
                {
                    Log.Info(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Asks the baseboard to reboot on the service port without reading a reply. It returns at
        /// once when PhysicalAccessManager.IsVirtual() is true, and loads the address and service
        /// port from settings when they are unset. Unlike RebootBaseboardOrTimeout it waits for
        /// _accessLock as long as needed.
        /// </summary>
        public void RebootBaseboard()
        {
            Log.Info("RebootBaseboard");

            if (PhysicalAccessManager.IsVirtual())
            {
                Log.Info("PhysicalAccessManager detected IsVirtual, therefore there is no baseboard to reboot.");
                Log.Info("Skipping baseboard reboot");
                return;
            }

            if (m_IPAddress == null)
            {
                m_IPAddress = IPAddress.Parse(ConfigurationManager.AppSettings.Get("BaseBoardIP"));

                if (m_IPAddress == null)
                {
                    Log.Error("We have no IP address to baseboard, therefore we cannot connect to baseboard. Skipping baseboard reboot");
                    return;
                }
            }
            if (m_ServicePort == 0)
            {
                m_ServicePort = int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardServicePort"));
            }

            lock (_accessLock)
            {
                ConnectIfNeeded(m_ServicePort);
                // Send packet
                var packetToSend = new DataPacket((byte)T_SOURCE.SourceCSL, 0, (byte)T_COMMANDS.BaseSimSignaling, (byte)T_SIGNAL.REBOOT_BASEBOARD,
                    System.Text.Encoding.ASCII.GetBytes(""));
                UpdateService.BaseboardClient.Instance.WriteToStream(packetToSend);
            }
        }

        /// <summary>
        /// Same reboot request, but it waits at most timeoutMS for _accessLock and otherwise throws
        /// TimeoutException "Baseboard busy". It relies on Initialize having set the address and
        /// port, and the finally releases the lock even when connecting throws.
        /// </summary>
        public void RebootBaseboardOrTimeout(int timeoutMS = 1000)
        {
            Log.Info("RebootBaseboardOrTimeout");
            if (Monitor.TryEnter(_accessLock, timeoutMS))
            {
                try
                {
                    ConnectIfNeeded(m_ServicePort);
                    var packetToSend = new DataPacket((byte)T_SOURCE.SourceCSL, 0, (byte)T_COMMANDS.BaseSimSignaling, (byte)T_SIGNAL.REBOOT_BASEBOARD,
                        System.Text.Encoding.ASCII.GetBytes(""));
                    UpdateService.BaseboardClient.Instance.WriteToStream(packetToSend);
                }
                finally
                {
                    Monitor.Exit(_accessLock);
                }
            }
            else
            {
                throw new System.TimeoutException("Baseboard busy");
            }
        }

        /// <summary>
        /// Closes the shared client connection. After leaving the service port it waits
        /// service_disconnect_sleep ms (8000 by default), so every disconnect from that port costs
        /// that long. All exceptions are swallowed, so it can run inside catch blocks and the
        /// finalizer without throwing.
        /// </summary>
        public void Disconnect(bool ignoreLogging = false)
        {
            try
            {
                if (!ignoreLogging)
                {
                    Log.Info("Disconnect from baseboard");
                }
                UpdateService.BaseboardClient.Instance.Disconnect();
                if (UpdateService.BaseboardClient.Instance.Port == m_ServicePort)
                {
                    Log.Info("Was last in service port, so sleep a bit");
                    Thread.Sleep(GetConfigInt("service_disconnect_sleep", 8000));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the shared client on m_IPAddress and port. A missing address is only logged and
        /// the attempt still goes ahead. A refused connection throws TimeoutException only when
        /// logging is on; with ignoreLogging true it returns quietly and the caller must check
        /// isConnected.
        /// </summary>
        private void Connect(int port, bool ignoreLogging = false)
        {
            if (!ignoreLogging)
            {
                Log.Info("Connect to baseboard on port " + port);
            }
            if (m_IPAddress == null)
            {
                Log.Error("FirmwareManager: We have no IP address to baseboard. This is probably because FirmwareManager has not been initialized.");
            }

            if (!UpdateService.BaseboardClient.Instance.MakeConnection(m_IPAddress, port))
            {
                if (!ignoreLogging)
                {
                    Log.Info("Failed to connect");
                    throw new System.TimeoutException("Unable to connect to baseboard");
                }
            }

        }
        /// <summary>
        /// Keeps one connection at a time: if the client is connected to another port it is closed
        /// first, with the service-port wait when leaving that port, and it connects when nothing
        /// is open. An existing connection to the same port is reused without checking that it
        /// still answers. Virtual for subclasses.
        /// </summary>
        public virtual void ConnectIfNeeded(int port)
        {
            Log.Info("Connect if needed to " + port);
            if (UpdateService.BaseboardClient.Instance.Port != port && UpdateService.BaseboardClient.Instance.isConnected)
            {
                Log.Info("Port differs, so disconnect");
                Disconnect();
            }
            if (!UpdateService.BaseboardClient.Instance.isConnected)
            {
                Connect(port);
            }
            else
            {
                Log.Info("Already connected to port");
            }
        }

        /// <summary>
        /// Takes the baseboard out of its bootloader: connects to the bootloader port, discards
        /// pending output with a 1000 ms read, sends raw REBOOT and requires a trimmed "ACK" within
        /// 1000 ms, otherwise throws. It then waits 30 s and makes up to five attempts, 5 s apart,
        /// to reach the service port, only logging when they fail. It ends disconnected, which adds
        /// the service-port wait.
        /// </summary>
        public void BaseBoardEndUpdate()
        {
            Disconnect();
            ConnectIfNeeded(m_BootLoaderPort);
            Log.Info("Request baseboard reboot");
            try
            {
                UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(1000); // Clean any unexpected baseboard output that we don't know of.
            }
            catch
            {
            }
            var toSend = System.Text.Encoding.ASCII.GetBytes("REBOOT");
            UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(toSend);
            var result = UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(1000);
            if (result == null || result.Trim() != "ACK")
            {
                throw new Exception("Did not receive 'ACK' from reboot command");
            }
            Disconnect();
            Thread.Sleep(30000); //Wait for reboot after flash
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    ConnectIfNeeded(m_ServicePort);
                    Thread.Sleep(1000);
                    Log.Info("Baseboard up and available again");
                }
                catch
                {
                    Log.Info("Still not able to reconnect to baseboard");
                    try
                    {
                        Disconnect();
                    }
                    catch
                    {
                    }
                    Thread.Sleep(5000);
                    continue;
                }
                break;
            }

            Disconnect();
        }

        /// <summary>
        /// Returns the integer app setting for key, or defaultValue when the setting is missing or
        /// not an integer, since every exception from the lookup or int.Parse is caught.
        /// </summary>
        public static int GetConfigInt(string key, int defaultValue)
        {
            try
            {
                return int.Parse(ConfigurationManager.AppSettings.Get(key));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads custom settings through CustomSettingsManager with the stored address and main
        /// port while holding _accessLock. Waits at most timeoutMS for the lock, then throws
        /// TimeoutException "Baseboard busy"; exceptions from the read itself propagate after the
        /// lock is released.
        /// </summary>
        public SimulatorCustomSettingsDto GetSimulatorCustomSettingsOrTimeOut(int timeoutMS = 1000)
        {
            SimulatorCustomSettingsDto ret;
            if (Monitor.TryEnter(_accessLock, timeoutMS))
            {
                try
                {
                    ret = CustomSettingsManager.GetSimulatorCustomSettings(m_IPAddress, m_MainPort);
                }
                finally
                {
                    Monitor.Exit(_accessLock);
                }
            }
            else
            {
                throw new System.TimeoutException("Baseboard busy");
            }
            return ret;
        }
        /// <summary>
        /// Writes the settings map the same way and returns CustomSettingsManager's result; lock
        /// and timeout behaviour match GetSimulatorCustomSettingsOrTimeOut.
        /// </summary>
        public bool SetSimulatorCustomSettingsOrTimeout(Dictionary<string, string> map, int timeoutMS = 1000)
        {
            Log.Info("SetSimulatorCustomSettingsOrTimeout");
            bool ret;
            if (Monitor.TryEnter(_accessLock, timeoutMS))
            {
                try
                {
                    ret = CustomSettingsManager.SetSimulatorCustomSettings(map, m_IPAddress, m_MainPort);
                }
                finally
                {
                    Monitor.Exit(_accessLock);
                }
            }
            else
            {
                throw new System.TimeoutException("Baseboard busy");
            }
            return ret;
        }

        /// <summary>
        /// Sends the board's version request and treats any reply of the right type within
        /// timeoutMs as a working link; a timeout or other exception returns false.
        /// </summary>
        private bool CheckConnection(FirmwareBoard board, int timeoutMs)
        {
            try
            {
                return SendAndWaitForResponse((byte)UnifiedTools_CS.T_SIGNAL.C_VERSION, (byte)board.version_command, (byte)UnifiedTools_CS.T_SIGNAL.C_VERSION, (byte)board.version_response, timeoutMs, false) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries to get an answering service-port connection to the baseboard, returning false at
        /// once when PhysicalAccessManager.IsVirtual() is true. Otherwise it runs up to three
        /// rounds; each round makes three attempts to connect and get a version reply within 500
        /// ms, disconnecting after each failure, and if all fail it calls BaseBoardEndUpdate to
        /// send the bootloader reboot sequence. It returns true at the first reply, leaving the
        /// connection open.
        /// </summary>
        protected virtual bool EnsureServiceConnectionToBaseboard()
        {
            Log.Info("EnsureServiceConnectionToBaseboard");

            if (PhysicalAccessManager.IsVirtual())
            {
                Log.Info(@"PhysicalAccessManager detected IsVirtual, skipping this test");
                return false;
            }

            var board = GetBoard(FirmwareDefines.FirmwareBoardType.BaseBoard.ToString());

            // Monitor thread/task may try to use FirmwareManager and try to fix connection problems that we are in
            // the middle of finding a solution for, so try a couple of times (the FirmwareManager._accessLock will prevent too much bad parallel
            // activity.)
            for (int j = 0; j < 3; j++)
            {
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            ConnectIfNeeded(m_ServicePort);
                            // First try if it is in servicemode already
                            if (CheckConnection(board, 500))
                            {
                                Log.Info("Got connection");
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Info($"Connection exception: {ex}");
                        }
                        Log.Info("Failed to get connection");
                        try { Disconnect(); }
                        catch (Exception ex) { Log.Info($"Disconnect exception: {ex}"); };
                    }
                    Log.Info("No connection found, try repair");
                    // A failed reboot attempt is only logged, and the next round starts again with
                    // fresh connection attempts; after three rounds the method returns false.
                    try { BaseBoardEndUpdate(); }
                    catch (Exception ex) { Log.Info($"Exception inside {nameof(BaseBoardEndUpdate)}: {ex}"); }
                }
                catch (Exception ex)
                {
                    Log.Info($"Outer exception in {nameof(EnsureServiceConnectionToBaseboard)}: {ex}");
                }
            }
            return false;
        }

    }
}
