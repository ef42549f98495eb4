/*
 * Builds and persists the ordered list of module installation steps for the simulator update.
 * Steps come from a module status manager in three passes: AddLLEAP for the LLEAP module,
 * AddNonLLEAP for other modules without a firmware manifest, and AddFirmware for other modules
 * with one. Each pass skips modules already in the executed or scheduled lists and goes through
 * AddIfAvailable. AddLLEAP copies firmware manifests from the LLEAP package onto module statuses,
 * which moves those modules from the AddNonLLEAP pass to the AddFirmware pass, so it should run
 * first. Save and Load round-trip the whole schedule as indented JSON.
 */
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateService.Firmware;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LLEAPSimulatorUpdateService
{
    public class InstallationSchedule : InstallationScheduleModel
    {
        /// <summary>
        /// Checks both executed and scheduled steps, so a module that already ran is not queued
        /// again.
        /// </summary>
        private bool IsInList(string idmodule)
        {
            foreach (SimulatorInstallationStep x in executed)
            {
                if (x.idmodule == idmodule)
                    return true;
            }
            foreach (SimulatorInstallationStep x in scheduled)
            {
                if (x.idmodule == idmodule)
                    return true;
            }
            return false;
        }

        public void Save()
        {
            File.WriteAllText(FolderManager.GetInstallationSchedulePath(), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Returns null both when no schedule file exists and when its contents fail to
        /// deserialize, so callers cannot tell a missing file from a corrupt one.
        /// </summary>
        public static InstallationSchedule Load()
        {
            string fileName = FolderManager.GetInstallationSchedulePath();
            if (!File.Exists(fileName))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<InstallationSchedule>(File.ReadAllText(fileName));
            }
            catch
            {
                return null;
            }
        }

        public void AddLLEAP(FirmwareManager fwManager, ModuleStatusManager moduleStatusManager)
        {
            if (moduleStatusManager.Modules == null)
                return;

            // Returns early if LLEAP is already executed or scheduled, which also skips the
            // manifest copying below.
            if (IsInList(ModuleStatusManager.Module_LLEAP))
                return;

            ModuleStatusModel lleap = moduleStatusManager.Modules.FirstOrDefault(module => module.idmodule.Equals(ModuleStatusManager.Module_LLEAP));
            if (lleap == null)
                return;

            AddIfAvailable(fwManager, moduleStatusManager, scheduled, lleap);

            // Runs whether or not AddIfAvailable queued LLEAP. Only statuses with no manifest yet
            // are filled, so an existing manifest is not overwritten, and identifiers for which
            // GetStatus returns null are ignored.
            if((lleap.package_manifest != null) && (lleap.package_manifest.firmware != null))
            {
                foreach (FirmwareManifest fw in lleap.package_manifest.firmware)
                {
                    ModuleStatusModel existing = moduleStatusManager.GetStatus(fw.identifier);
                    if (existing != null && existing.firmware_manifest == null)
                    {
                        try
                        {
                            existing.firmware_manifest = fw;
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Error adding embedded firmware to schedule");
                        }
                    }
                }
            }
        }

        public void AddNonLLEAP(FirmwareManager fwManager, ModuleStatusManager moduleStatusManager)
        {
            if (moduleStatusManager.Modules == null)
                return;

            // Ordering by idmodule gives a fixed append order however Modules happens to be
            // stored.
            foreach (ModuleStatusModel module in moduleStatusManager.Modules.Where(
                    module =>
                        !module.idmodule.Equals(ModuleStatusManager.Module_LLEAP) &&
                        module.firmware_manifest == null && !IsInList(module.idmodule)).OrderBy(o => o.idmodule)) 
            {
                AddIfAvailable(fwManager, moduleStatusManager, scheduled, module);
            }
        }

        /**
         * @param forceUpdate assume that we wish to update the firmware, even it has no version change
         */
        public void AddFirmware(FirmwareManager fwManager, ModuleStatusManager moduleStatusManager, bool forceUpdate=false)
        {
            if (moduleStatusManager.Modules == null)
                return;
            Log.Info("Stepping through modules");
            
            // Same selection as AddNonLLEAP, but for modules that do carry a firmware manifest;
            // forceUpdate is passed on to MayInstall.
            foreach (ModuleStatusModel module in moduleStatusManager.Modules.Where(
                    module =>
                        !module.idmodule.Equals(ModuleStatusManager.Module_LLEAP) &&
                        module.firmware_manifest != null && !IsInList(module.idmodule)).OrderBy(o => o.idmodule))
            {
                AddIfAvailable(fwManager, moduleStatusManager, scheduled, module, forceUpdate);
            }
        }

        public static void AddIfAvailable(
            FirmwareManager fwManager,
            ModuleStatusManager moduleStatusManager,
            List<SimulatorInstallationStep> list, ModuleStatusModel module,
            bool forceUpdate = false)
        {
            // Two gates: MayInstall must allow the module, and its current status must have no
            // action in progress. The second gate returns without a log entry, after the Add
            // message has already been written.
            if (!moduleStatusManager.MayInstall(fwManager, module.idmodule, forceUpdate))
            {
                Log.Info($"Skip {module.idmodule}");
                return;
            }
            Log.Info($"Add {module.idmodule} to schedule");

            ModuleStatusModel existingModuleStatus = moduleStatusManager.GetStatus(module.idmodule);
            if (existingModuleStatus != null && !String.IsNullOrEmpty(existingModuleStatus.action_in_progress))
                return;

            SimulatorInstallationStep step = new SimulatorInstallationStep()
            {
                idmodule = module.idmodule
            };
            // BaseBoard goes directly after the first LLEAP step instead of at the end. With [A,
            // LLEAP, B], i stops at 2 and the list becomes [A, LLEAP, BaseBoard, B]. With no LLEAP
            // step, i equals the count and BaseBoard is appended; an empty list gives index 0.
            if (module.idmodule == FirmwareDefines.FirmwareBoardType.BaseBoard.ToString())
            {
                int i = 0;
                foreach (SimulatorInstallationStep s in list)
                {
                    i++;
                    if (s.idmodule == ModuleStatusManager.Module_LLEAP)
                        break;
                }

                try
                {
                    list.Insert(i, step);
                }
                catch
                {
                    list.Insert(0, step);
                }
            }
            else
                list.Add(step);

        }
    }
}
