/*
 * Builds, and for most getters creates on first use, the folders and file paths the update service
 * reads and writes. Base locations come from an IBaseFolders object built once from ConfigStore
 * and shared by every call. Under the data folder, LLEAPSimulatorUpdateService subfolders hold
 * downloads, temp files and setup files. Per-module paths pass the module or package id through
 * MakeUserSuppliedModuleSafe, which removes dots, slashes, backslashes and colons; for example,
 * "..\x" becomes "x". Because the getters create missing directories, even path-only lookups such
 * as GetModuleErrorFile write to the disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace LLEAPSimulatorUpdateService
{
    public static class FolderManager
    {
        /// <summary>
        /// Built in the static initializer, so if ConfigStore throws here, every member of this
        /// class throws TypeInitializationException.
        /// </summary>
        static Lleap.Common.Configs.SharedConfigurations.IBaseFolders folders = new Lleap.Common.Configs.ConfigStore(null, null).Build<Lleap.Common.Configs.SharedConfigurations.IBaseFolders>();
        /// <summary>
        /// Used only when creating the configured log folder throws.
        /// </summary>
        static readonly string fallbackLogFolder = Path.GetTempPath() + "/Zalrevel Medical/LLEAPSimulatorUpdateService";
        public static  string AssemblyDirectory {
            get
            {
                // CodeBase is a file URI. Its path is unescaped so that sequences such as %20 turn
                // back into spaces before the directory name is taken.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public static String GetRiAppVerPath()
        {
            // Resolved against the assembly folder rather than the working directory. An absolute
            // setting is returned unchanged by Path.Combine, and a missing setting throws.
            return Path.Combine(AssemblyDirectory, ConfigurationManager.AppSettings.Get("PathToServerVerFile"));
        }

        public static String GetThirdPartyApplicationManifestFolder()
        {
            String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalrevel Medical", "ApplicationUpdates");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Only builds the path; unlike the other getters it does not create the folder.
        /// </summary>
        public static String GetTemporaryFolder(String folder)
        {
            return Path.Combine(Path.GetTempPath(), folder);
        }

        public static String GetConfigFolder()
        {
            var configFolder = folders.ConfigFolder;
            if (!Directory.Exists(configFolder))
            {
                Directory.CreateDirectory(configFolder);
            }
            return configFolder;
        }

        /// <summary>
        /// If creating the configured folder throws, the fallback folder is created and returned
        /// instead; an error while creating the fallback propagates to the caller.
        /// </summary>
        public static String GetLogFolder()
        {
            var logFolder = folders.LogFolder;
            if (!Directory.Exists(logFolder))
            {
                try
                {
                    Directory.CreateDirectory(logFolder);
                }
                catch (Exception)
                {
                    Directory.CreateDirectory(fallbackLogFolder);
                    return fallbackLogFolder;
                }
            }
            return logFolder;
        }

        public static String GetDotNetUpdateArea()
        {
            var path = Path.Combine("LLEAPSimulatorUpdateService", "DotNetSetup");
            var dotNetUpdateArea = Path.Combine(folders.DataFolder, path);
            if (!Directory.Exists(dotNetUpdateArea))
            {
                Directory.CreateDirectory(dotNetUpdateArea);
            }
            return dotNetUpdateArea;
        }

        public static String GetDownloadArea()
        {
            var path = Path.Combine("LLEAPSimulatorUpdateService", "Modules");
            var downloadArea = Path.Combine(folders.DataFolder, path);
            if (!Directory.Exists(downloadArea))
            {
                Directory.CreateDirectory(downloadArea);
            }
            return downloadArea;
        }

        public static String GetTempServiceFolder()
        {
            var path = Path.Combine("LLEAPSimulatorUpdateService", "Temp");
            var tempServiceArea = Path.Combine(folders.DataFolder, path);
            if (!Directory.Exists(tempServiceArea))
            {
                Directory.CreateDirectory(tempServiceArea);
            }
            return tempServiceArea;
        }

        public static String GetModuleErrorFile(String idmodule)
        {
            return Path.Combine(GetModuleDownloadArea(idmodule), "error.txt");
        }

        public static String GetModuleDownloadArea(String idmodule)
        {
            // Example: id "a.b/c" becomes "abc", a subfolder of the download area. An id made only
            // of forbidden characters resolves to the download area itself.
            var moduleDownloadArea = Path.Combine(GetDownloadArea(), MakeUserSuppliedModuleSafe(idmodule));
            if (!Directory.Exists(moduleDownloadArea))
            {
                Directory.CreateDirectory(moduleDownloadArea);
            }
            return moduleDownloadArea;
        }

        /// <summary>
        /// Deletes only the files directly inside the module folder and keeps any subfolders. The
        /// folder always exists here, because GetModuleDownloadArea creates it.
        /// </summary>
        public static void ClearModuleDownloadArea(String idmodule)
        {
            Lleap.Simulator.Update.Common.Log.Info("Clear module download area for module " + idmodule);
            var moduleDownloadArea = GetModuleDownloadArea(idmodule);
            if (Directory.Exists(moduleDownloadArea))
            {
                DirectoryInfo dir = new DirectoryInfo(moduleDownloadArea);
                foreach (FileInfo fi in dir.GetFiles())
                {
                    fi.Delete();
                }

            }
        }

        public static String GetManifestFilePath(String idpackage)
        {
            // Sanitised here and again inside GetModuleDownloadArea, where a second pass changes
            // nothing. The cleaned id also forms the file name.
            idpackage = MakeUserSuppliedModuleSafe(idpackage);

            return Path.Combine(GetModuleDownloadArea(idpackage), idpackage + ".manifest.json");
        }

        public static String GetFirmwareManifestFilePath(String idpackage)
        {
            idpackage = MakeUserSuppliedModuleSafe(idpackage);

            return Path.Combine(GetModuleDownloadArea(idpackage), idpackage + ".firmware.manifest.json");
        }

        public static String GetPayloadFilePath(String idpackage, Lleap.Simulator.Update.Library.InstallationPackageManifest manifest)
        {
            idpackage = MakeUserSuppliedModuleSafe(idpackage);

            String extension = ".exe";
            // A null or unknown format keeps the .exe default; for example, format "msi" with id
            // "pkg" gives pkg.payload.msi. A null manifest throws.
            switch (manifest.payload_format)
            {
                case "nsis":
                    extension = ".exe";
                    break;
                case "msi":
                    extension = ".msi";
                    break;
                case "exe":
                    extension = ".exe";
                    break;
            }
            return Path.Combine(GetModuleDownloadArea(idpackage), idpackage + ".payload" + extension);
        }

        public static String GetFirmwarePayloadPath(String idmodule, Lleap.Simulator.Update.Library.FirmwareManifest manifest)
        {
            idmodule = MakeUserSuppliedModuleSafe(idmodule);

            // A null manifest or file name gives no extension; for example, id "m" with firmware
            // file fw.bin gives m.firmware.bin.
            var extension = Path.GetExtension(manifest?.filename ?? "");
            return Path.Combine(GetModuleDownloadArea(idmodule), idmodule + ".firmware" + extension);
        }

        /// <summary>
        /// The schedule and result files sit in the shared download area, not in a module folder.
        /// </summary>
        public static String GetInstallationSchedulePath()
        {
            return Path.Combine(GetDownloadArea(), "installation.schedule.json");
        }

        public static String GetInstallationResultPath()
        {
            return Path.Combine(GetDownloadArea(), "installation.result.json");
        }

        public static Lleap.Common.Configs.SharedConfigurations.IBaseFolders GetBaseFolders()
        {
            return folders;
        }

        private static readonly string[] MODULE_FORBIDDEN_STRINGS = new string[] { ".", @"\", "/", ":" };
        /// <summary>
        /// Removes every occurrence of each forbidden string in turn. A null module throws
        /// NullReferenceException.
        /// </summary>
        private static string MakeUserSuppliedModuleSafe(string module)
        {
            foreach (var forbidden in MODULE_FORBIDDEN_STRINGS)
            {
                module = module.Replace(forbidden, String.Empty);
            }
            return module;
        }
    }
}
