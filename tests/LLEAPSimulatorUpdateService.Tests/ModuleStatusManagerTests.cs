using System.Collections.Generic;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateService.Firmware;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    public class ModuleStatusManagerTests
    {
        /// <summary>
        /// A manager that knows one module, "SimView", with the given installed version and a
        /// package offering the given version.
        /// </summary>
        private static ModuleStatusManager WithPackage(string installed, string offered)
        {
            var manager = new ModuleStatusManager();
            manager.SetStatus("SimView", new ModuleStatusModel
            {
                idmodule = "SimView",
                version = installed,
                package_manifest = new InstallationPackageManifest { version = offered }
            });
            return manager;
        }

        /// <summary>
        /// A null installed version counts as older than any offered one.
        /// </summary>
        [Theory]
        [InlineData("1.2.0", "1.3.0", true)]
        [InlineData("1.3.0", "1.2.0", false)]
        [InlineData(null, "1.0.0", true)]
        public void APackageInstallsOnlyOverAnOlderVersion(string installed, string offered, bool allowed)
        {
            Assert.Equal(allowed, WithPackage(installed, offered).MayInstall(null, "SimView"));
        }

        [Fact]
        public void AnUnknownModuleMayNotInstall()
        {
            Assert.False(new ModuleStatusManager().MayInstall(null, "Nothing"));
        }

        [Theory]
        [InlineData("2.1", "2.1.0.0", true)]
        [InlineData("", null, true)]
        [InlineData("2.1", "", false)]
        public void VersionsAreTheSameWhenTheirMissingPartsAreZero(string a, string b, bool same)
        {
            Assert.Equal(same, ModuleStatusManager.IsVersionSame(a, b));
        }

        [Fact]
        public void TheBaseBoardIsScheduledRightAfterLleap()
        {
            var manager = new ModuleStatusManager();
            var baseBoard = new ModuleStatusModel
            {
                idmodule = FirmwareDefines.FirmwareBoardType.BaseBoard.ToString(),
                version = "3.3.0.127",
                firmware_manifest = new FirmwareManifest { version = "3.4.0.0" }
            };
            manager.SetStatus(baseBoard.idmodule, baseBoard);
            var list = new List<SimulatorInstallationStep>
            {
                new SimulatorInstallationStep { idmodule = ModuleStatusManager.Module_LLEAP },
                new SimulatorInstallationStep { idmodule = "HeadBoard" }
            };

            // BaseBoard goes in right after LLEAP, before HeadBoard, not at the end.
            InstallationSchedule.AddIfAvailable(null, manager, list, baseBoard, true);

            Assert.Equal(new[] { "LLEAP", "BaseBoard", "HeadBoard" }, list.ConvertAll(s => s.idmodule));
        }
    }
}
