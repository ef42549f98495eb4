/*
 * Builds and holds a per-module status map for the simulator update service, keyed by module
 * identifier. Initialize fills it in a fixed order: the installed LLEAP version, third-party
 * manifests, firmware boards, bundled firmware copied into the download area, then payload and
 * firmware manifests found there, and finally the saved schedule and last results. Every change
 * goes through UpdateStatus, which creates an entry the first time an id is touched, so later
 * steps add to or overwrite what earlier ones recorded. MayAlterModule, VerifyPayload and
 * MayInstall then decide from those records whether a module may be changed, whether its
 * downloaded payload checks out, and whether it should be installed.
 */
using LLEAPSimulatorUpdateService.App_Start;
using LLEAPSimulatorUpdateService.Firmware;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Xml.Serialization;
using UnifiedTools_CS;

namespace LLEAPSimulatorUpdateService
{
    public class ModuleStatusManager
    {
        /// <summary>
        /// Status key for the LLEAP application itself; Initialize also skips a bundled firmware
        /// folder with this name.
        /// </summary>
        public static readonly string Module_LLEAP = "LLEAP";
        /// <summary>
        /// The methods of this class lock on this dictionary before each direct read or write of
        /// it; Modules hands out a list snapshot rather than the dictionary.
        /// </summary>
        public Dictionary<string, ModuleStatusModel> _map = new Dictionary<string, ModuleStatusModel>();

        public ModuleStatusManager()
        {
            // Stays UNKNOWN until a caller assigns the property.
            this.IsConnectedToPower = PowerStatusEnum.UNKNOWN;
        }

        /// <summary>
        /// Steps run in order so that later sources overlay earlier ones. For example, the schedule
        /// step can mark a module that the firmware scan registered as queued, and the last-result
        /// step then adds its stored error text.
        /// </summary>
        public void Initialize (FirmwareManager firmwareManager)
        {
            
            string lleapversion = FileHandler.GetLleapVersion()?.ToString();

            // A missing LLEAP version is stored as an empty string. MayInstall's package branch
            // treats an empty version as installable.
            if (lleapversion == null)
            {
                lleapversion = string.Empty;
            }

            UpdateStatus(Module_LLEAP, (status) =>
            {
                status.version = lleapversion;
            });

            Log.Info("LLEAP version found: " + lleapversion);

            Log.Info("Add third party components");
            // Each XML manifest is handled inside its own try, so one unreadable file is logged
            // and skipped while the rest still register.
            foreach (var path in Directory.GetFiles(FolderManager.GetThirdPartyApplicationManifestFolder(), "*.xml"))
            {
                try
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(PatchProductInfo));
                    var xmlContent = File.ReadAllText(path);
                    // The text is re-encoded as UTF-8 bytes and fed to the serializer through a
                    // MemoryStream.
                    PatchProductInfo info = (PatchProductInfo)deserializer.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xmlContent)));
                    UpdateStatus(info.PatchName, (status) =>
                    {
                        status.version = info.Version;
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to read third party component " + path);
                }
            }

            Log.Info("Add firmware");
            foreach (FirmwareBoard board in firmwareManager.FirmwareBoards)
            {
                // Boards that report neither a boot nor a software version get no entry here, so
                // HasModule later reports them as absent.
                if (!String.IsNullOrEmpty(board.boot_version) || !String.IsNullOrEmpty(board.software_version))
                {
                    UpdateStatus(board.id.ToString(), (status) =>
                    {
                        status.version = !String.IsNullOrEmpty(board.software_version) ? board.software_version : (!String.IsNullOrEmpty(board.boot_version) ? "0.0.0.0" : "");
                        
                        // Notes are replaced with a fresh dictionary on each call, not merged with
                        // earlier ones.
                        status.notes = new Dictionary<String, String>();

                        status.notes["boot_version"] = board.boot_version;
                        status.notes["hardware_version"] = board.hardware_version;
                    });
                }
            }

            SimulatorSerial = firmwareManager.SimulatorSerial;

            var datadiskArea = FolderManager.GetDownloadArea();

            // The download area is created up front because the payload scan below enumerates its
            // subfolders.
            if (!Directory.Exists(datadiskArea))
            {
                Directory.CreateDirectory(datadiskArea);
            }

            // Folder of firmware bundled with the installed service, under Program Files (x86).
            var installationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Zalrevel Medical", "SimSW Server", "LLEAPSimulatorUpdateService", "firmware");

            if (Directory.Exists(installationPath))
            {
                foreach (var folder in Directory.GetDirectories(installationPath))
                {
                    try
                    {
                        var moduleIdentifier = Path.GetFileName(folder);
                        if (moduleIdentifier == Module_LLEAP)
                            continue;

                        var datadiskModulefolder = Path.Combine(datadiskArea, moduleIdentifier);
                        // Copying happens only when the module's download folder is missing or
                        // holds no "<id>.firmware.*" file.
                        if (!Directory.Exists(datadiskModulefolder) || Directory.GetFiles(datadiskModulefolder, moduleIdentifier + ".firmware.*").Length == 0)
                        {
                            Log.Info("Copying firmware for " + moduleIdentifier + " from installation since it's missing");
                            if (!Directory.Exists(datadiskModulefolder))
                            {
                                Directory.CreateDirectory(datadiskModulefolder);
                            }

                            foreach (var file in Directory.GetFiles(folder, "*.*"))
                            {
                                // File.Copy is called without overwrite, so a same-named file
                                // already in the target throws. The catch logs it and moves on to
                                // the next module folder, and the remaining files of this folder
                                // are not copied.
                                File.Copy(file, Path.Combine(datadiskArea, moduleIdentifier, Path.GetFileName(file)));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error copying firmware from installation to data disk");
                    }
                }
            }

            Log.Info("Check for payloads");
            // Each subfolder name is taken as a module id. Only files named "<id>.payload.*" or
            // "<id>.firmware.*" are considered.
            foreach (var folder in Directory.GetDirectories(datadiskArea))
            {
                var idmodule = Path.GetFileName(folder);

                //If there is payload, then add status information
                foreach (var file in Directory.GetFiles(folder, idmodule + ".payload.*"))
                {
                    // Several matching payload files resolve to the same manifest path, so each
                    // one just sets the same package_manifest again.
                    var manifestFilePath = FolderManager.GetManifestFilePath(idmodule);

                    if (File.Exists(manifestFilePath))
                    {
                        var manifest = InstallationPackageManifest.CreateFromFile(manifestFilePath);
                        Log.Info("Found manifest for payload " + idmodule + " v " + manifest.version);
                        UpdateStatus(idmodule, (status) =>
                        {
                            // package_manifest is what MayInstall's package branch later reads.
                            status.package_manifest = manifest;
                        });
                    }
                    else
                    {
                        Log.Error("Unable to find manifest for payload " + file + "; at " + manifestFilePath);
                    }
                }

                //If there is firmware, we add status information
                foreach (var file in Directory.GetFiles(folder, idmodule + ".firmware.*"))
                {
                    if (!HasModule(idmodule))
                    {
                        // This only logs; the UpdateStatus calls below still create an entry for
                        // the unknown module.
                        Log.Info("Found firmware for module that we do not have: " + idmodule);
                    }
                    var manifestFile = FolderManager.GetFirmwareManifestFilePath(idmodule);
                    if (File.Exists(manifestFile))
                    {
                        var manifest = FirmwareManifest.CreateFromFile(manifestFile);

                        // firmware_manifest is recorded only when the payload path derived from
                        // the manifest exists. Otherwise the module keeps no firmware manifest
                        // from this step.
                        if (File.Exists(FolderManager.GetFirmwarePayloadPath(idmodule, manifest)))
                        {
                            UpdateStatus(idmodule, (status) =>
                            {
                                // The status receives a new instance read again from the same
                                // manifest file.
                                status.firmware_manifest = FirmwareManifest.CreateFromFile(manifestFile);
                            });
                        }
                        else
                        {
                            Log.Error("Unable to find payload for firmware with manifest: " + idmodule);
                        }
                    }
                    else
                    {
                        Log.Error("Unable to find manifest for firmware " + file);

                        //This is some kind of legacy firmware and we will fake a manifest file
                        var board = firmwareManager.GetBoard(idmodule);
                        // Without a manifest, a synthetic one is built. The updater defaults to
                        // this value for any generation other than the two matched below.
                        var updater = "STM32Gen2HexParser";
                        switch (board.gen)
                        {
                            case FirmwareDefines.FirmwareBoardGeneration.Gen1:
                                updater = "PIC24HexParser";
                                break;
                            case FirmwareDefines.FirmwareBoardGeneration.Gen2:
                                updater = "STM32Gen1HexParser";
                                break;
                        }

                        UpdateStatus(idmodule, (status) =>
                        {
                            status.firmware_manifest = new FirmwareManifest()
                            {
                                identifier = idmodule,
                                version = "1.0.0.0",
                                updater = updater
                            };
                        });
                    }
                }
            }

            Log.Info("Init schedule");
            // InitializeSchedule returns immediately on null, so a missing saved schedule leaves
            // statuses as the scan set them.
            this.InitializeSchedule(InstallationSchedule.Load());

            Log.Info("Init last result");
            // This runs last so error files found on disk override the error text the executed
            // steps just copied in.
            this.InitializeLastResult();
        }

        /// <summary>
        /// Scans a snapshot from Modules and compares each model's idmodule field, not the
        /// dictionary key.
        /// </summary>
        private bool HasModule(String idmodule)
        {
            foreach (var status in this.Modules)
            {
                if (status.idmodule == idmodule)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resets the action fields on each model, but outside the map lock, since it edits the
        /// model objects from the snapshot. It also deletes each module's error file; File.Delete
        /// does not throw when that file is absent.
        /// </summary>
        public void ClearStatus()
        {
            Log.Info("Clearing status in preparation for installation");
            foreach (ModuleStatusModel model in this.Modules)
            {
                model.action_error = "";
                model.action_progress_percent = 0;
                model.action_in_progress = "";
                model.action_executed = false;

                File.Delete(FolderManager.GetModuleErrorFile(model.idmodule));
            }
        }

        /// <summary>
        /// Merges per-module error files into the executed steps of the saved results file and into
        /// module status, then writes the file back. Any exception is logged and swallowed, so
        /// Initialize continues.
        /// </summary>
        public void InitializeLastResult()
        {
            try
            {
                Log.Info("Initialize last result file with any distributed error files found");
                var lastResultsPath = FolderManager.GetInstallationResultPath();
                // A null or empty path, or a missing file, ends the method without changing
                // anything.
                if (String.IsNullOrEmpty(lastResultsPath) || !File.Exists(lastResultsPath))
                {
                    Log.Info("No last results file found");
                    return;
                }

                InstallationSchedule lastResults = Newtonsoft.Json.JsonConvert.DeserializeObject<InstallationSchedule>(File.ReadAllText(lastResultsPath));
                if (lastResults == null || lastResults.executed == null)
                {
                    Log.Info("No last results found");
                    return;
                }

                foreach (var installationStep in lastResults.executed)
                {
                    var idmodule = installationStep.idmodule;
                    var errorFile = FolderManager.GetModuleErrorFile(idmodule);
                    if (File.Exists(errorFile))
                    {
                        Log.Info("Found error file on module " + idmodule);
                        // Error files are only read here, not deleted; ClearStatus removes them
                        // before the next installation.
                        installationStep.error = File.ReadAllText(errorFile);

                        UpdateStatus(idmodule, (status) =>
                        {
                            status.action_error = installationStep.error;
                        });
                    }
                }

                // The results file is rewritten even when no error file was found, re-serializing
                // the same content.
                File.WriteAllText(lastResultsPath, Newtonsoft.Json.JsonConvert.SerializeObject(lastResults));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in InitializeLastResult");
            }
        }

        /// <summary>
        /// Scheduled steps become "queued" at 0%; executed steps become finished at 100% with their
        /// stored error. A module in both lists ends as executed, because that loop runs second.
        /// </summary>
        public void InitializeSchedule(InstallationSchedule schedule)
        {
            if (schedule == null) return;

            // We mark all scheduled ones as waiting to be initialized
            foreach (var installationStep in schedule.scheduled)
            {
                UpdateStatus(installationStep.idmodule, (status) =>
                {
                    // A non-empty action_in_progress such as "queued" makes MayAlterModule return
                    // false for this module.
                    status.action_in_progress = "queued";
                    status.action_progress_percent = 0;
                    status.action_error = "";
                });
            }

            // We mark all executed ones as done (just to be safe)
            foreach (var installationStep in schedule.executed)
            {
                UpdateStatus(installationStep.idmodule, (status) =>
                {
                    status.action_in_progress = "";
                    status.action_progress_percent = 100;
                    status.action_error = installationStep.error;
                    status.action_executed = true;
                });
            }
        }





        public IEnumerable<ModuleStatusModel> Modules
        {
            get
            {
                lock (_map)
                {
                    // ToList copies the references under the lock, so callers can enumerate while
                    // other threads change the map. The model objects themselves are shared, not
                    // copied.
                    return _map.Values.ToList();
                }
            }
        }

        public string SimulatorSerial { get; set; }

        public PowerStatusEnum IsConnectedToPower { get; set; }

        public string SimulationMaster { get; set; }

        public ModuleStatusModel GetStatus(string idmodule)
        {
            // Returns the live model object, not a copy, or null for an unknown id.
            lock (_map)
            {
                ModuleStatusModel status = null;
                if (_map.TryGetValue(idmodule, out status))
                {
                    return status;
                }
                return null;
            }
        }

        public void SetStatus(String idmodule, ModuleStatusModel model)
        {
            lock (_map)
            {
                // Replaces the whole entry. The key is not checked against model.idmodule.
                _map[idmodule] = model;
            }
        }

        /// <summary>
        /// Get-or-create: an unknown id gets a new model with idmodule set. The callback then runs
        /// while the lock is held, so other threads wait for it. In VerifyPayload, this includes
        /// the file hashing and certificate check.
        /// </summary>
        public void UpdateStatus(string idmodule, Action<ModuleStatusModel> alterModelCallback)
        {
            lock (_map)
            {
                ModuleStatusModel status = null;
                if (!_map.TryGetValue(idmodule, out status))
                {
                    status = new ModuleStatusModel{idmodule = idmodule};
                    _map[idmodule] = status;
                }

                alterModelCallback(status);
            }
        }


        public bool MayAlterModule(String idmodule)
        {
            var model = GetStatus(idmodule);
            if (model == null)
            {
                // Unknown modules may be altered; only a pending action blocks a known one.
                return true;
            }

            if (!string.IsNullOrEmpty(model.action_in_progress))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks, in order, size, MD5, and then a certificate trust check for ids that are not
        /// firmware board types. The first failure is returned. Because it uses UpdateStatus,
        /// calling it with an unknown id creates an empty status entry.
        /// </summary>
        public Result VerifyPayload(string idmodule, InstallationPackageManifest manifest)
        {
            object threadLock = new object();
            // Initial value is a signature failure, which is returned if the callback ends without
            // assigning a result.
            Result result = ObjectResult<PayloadVerificationFailure>.Failure(PayloadVerificationFailure.Signature, "Failed to verify signature");

            UpdateStatus(idmodule, (status) =>
            {
                var path = FolderManager.GetPayloadFilePath(idmodule, manifest);

                FirmwareDefines.FirmwareBoardType board;

                // The size check runs only when the manifest gives a size. For example, a file of
                // 1048000 bytes against a manifest value of 1048576 returns a Size failure and
                // skips the MD5 check.
                if (manifest.size_bytes != null)
                {
                    var info = new FileInfo(path);
                    if (info.Length != manifest.size_bytes)
                    {
                        Log.Error("Size differs for payload " + idmodule + ", " + info.Length + " != " + manifest.size_bytes);

                        lock (threadLock)
                        {
                            result = ObjectResult<PayloadVerificationFailure>.Failure(PayloadVerificationFailure.Size, "Size differs for payload " + idmodule + ", " + info.Length + " != " + manifest.size_bytes);
                        }

                        return;
                    }
                }

                if (manifest.md5 != null)
                {
                    string hash = "";
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(path))
                        {
                            byte[] hashBytes = md5.ComputeHash(stream);
                            StringBuilder sb = new StringBuilder(hashBytes.Length * 2);

                            foreach (byte b in hashBytes)
                            {
                                // Produces lowercase hex, two digits per byte. The comparison
                                // below ignores case, so an uppercase manifest hash still matches.
                                sb.AppendFormat("{0:x2}", b);
                            }

                            hash = sb.ToString();
                        }
                    }

                    if (!hash.Equals(manifest.md5, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Error("MD5 differs for payload " + idmodule + ", " + hash + " != " + manifest.md5);

                        lock (threadLock)
                        {
                            result = ObjectResult<PayloadVerificationFailure>.Failure(PayloadVerificationFailure.MD5, "MD5 differs for payload " + idmodule + ", " + hash + " != " + manifest.md5);
                        }

                        return;
                    }
                }


                // Ids that parse as FirmwareBoardType skip the trust check. Enum.TryParse also
                // accepts numeric strings, so a numeric id counts as a firmware board here.
                if (!Enum.TryParse(idmodule, out board))
                {
                    Log.Info("Non-firmware, so check if trusted");
                    try
                    {
                        if (!CertificateManager.IsTrusted(path))
                        {
                            Log.Error("Payload for " + idmodule + " is not trusted");

                            lock (threadLock)
                            {
                                result = ObjectResult<PayloadVerificationFailure>.Failure(PayloadVerificationFailure.Signature, "Payload for " + idmodule + " is not trusted");
                            }

                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Unable to verify payload file " + path);
                        // The exception is rethrown out of UpdateStatus, so the caller gets an
                        // exception instead of a Result.
                        throw;
                    }
                }

                lock (threadLock)
                {
                    result = Result.Success();
                }
            });

            lock (threadLock)
            {
                return result;
            }
        }

        /// <summary>
        /// The firmware branch is decided by version comparison and the board's reported versions.
        /// The package branch is decided by patch validity and version. Modules with neither
        /// manifest, or unknown ids, return false.
        /// </summary>
        public bool MayInstall(FirmwareManager fwManager, String idmodule, bool forceUpdate = false)
        {
            var model = GetStatus(idmodule);

            if (model == null)
            {
                return false;
            }

            if (model.firmware_manifest != null)
            {
                try
                {
                    Version cversion;

                    if (!Version.TryParse(model.version, out cversion))
                    {
                        // An unparsable current version falls back to 0.0, which any manifest
                        // version exceeds.
                        cversion = new Version();
                    }

                    // Version.Parse throws on a malformed manifest version; the catch below logs
                    // it and returns false.
                    var version = Version.Parse(model.firmware_manifest.version);

                    // Equal versions are skipped even when forceUpdate is set.
                    if (!String.IsNullOrEmpty(model.version) && IsVersionSame(model.firmware_manifest.version, model.version))
                    {
                        Log.Info("Skipped installation of " + idmodule + " due to version being the same");
                        return false;
                    }

                    // Forcing allows any differing version, including a downgrade. For example,
                    // current "2.1" with manifest "2.0" and forceUpdate returns true.
                    if (forceUpdate && !IsVersionSame(model.firmware_manifest.version, model.version))
                    {
                        Log.Info("Allow due to forced and not same version");
                        return true;
                    }

                    var hasVersion = false;
                    try
                    {
                        // If GetBoard throws, including on a null board, the catch below treats
                        // the module as lacking versions and refuses.
                        hasVersion = !String.IsNullOrEmpty(fwManager.GetBoard(model.idmodule).boot_version) || !String.IsNullOrEmpty(fwManager.GetBoard(model.idmodule).software_version);
                    }
                    catch
                    {
                        Log.Info("Skip, since lacking boot or app ver");
                        return false;
                    }

                    if (!hasVersion)
                    {
                        Log.Info("Skip, since lacking boot or app ver");
                        return false;
                    }

                    if (String.IsNullOrEmpty(model.version))
                    {
                        // Reached only when the board reports a boot or software version but the
                        // status holds no version string.
                        Log.Info("Allow installing on broken node");
                        return true;
                    }

                    if (!IsVersionSame(model.firmware_manifest.version, model.version) && version > cversion)
                    {
                        Log.Info("Allow due to newer version");
                        return true;
                    }

                    Log.Error("Denied installation of " + idmodule + " due to version: forced: " + forceUpdate + ", current: " + cversion + ", available: " + version);
                    return false;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }

                return false;
            }
            else if (model.package_manifest != null)
            {
                // A patch that fails its validity check blocks installation, whatever the versions
                // are.
                if (model.package_manifest.patchinfo != null && !model.package_manifest.patchinfo.IsValid(false, false))
                {
                    Log.Info("Package is not valid to install");
                    return false;
                }

                if (!String.IsNullOrEmpty(model.version))
                {
                    //Not LLEAP and has payload, let us compare versions
                    try
                    {
                        Version cversion;
                        if (!Version.TryParse(model.version, out cversion))
                        {
                            cversion = new Version();
                        }
                        // Only a strictly newer package version allows installation. An equal or
                        // lower one, or a parse failure, falls through to the final false.
                        if (Version.Parse(model.package_manifest.version) > cversion)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.ToString());
                    }
                }
                else
                {
                    // An empty current version, such as an LLEAP version that could not be read,
                    // allows installation without comparison.
                    return true;
                }
            }

            //Defaults to no previous file to verify, which does not allow update
            return false;
        }

        public static bool IsVersionSame(String v1str, String v2str)
        {
            var v1empty = String.IsNullOrEmpty(v1str);
            var v2empty = String.IsNullOrEmpty(v2str);

            if (v1empty && v2empty)
                return true;

            if (v1empty || v2empty)
                return false;

            var elements1 = v1str.Split('.').Length;
            for (var i = 0; i < 4 - elements1; i++)
                v1str += ".0";

            var elements2 = v2str.Split('.').Length;
            for (var i = 0; i < 4 - elements2; i++)
                v2str += ".0";

            // Strings with more than four parts, or non-numeric parts, make the Version
            // constructor throw. The calls in MayInstall sit inside its try and turn this into
            // false.
            return new Version(v1str) == new Version(v2str);
        }
    }
}
