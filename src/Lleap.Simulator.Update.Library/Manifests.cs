using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// The manifest of an installation package (&lt;idpackage&gt;.manifest.json in the module's download area),
    /// uploaded through api/upload/{idpackage}/manifest or written by "-createmanifest" (LLEAP.manifest.json).
    /// </summary>
    public class InstallationPackageManifest
    {
        public string idpackage { get; set; }

        public string version { get; set; }

        /// <summary>"nsis", "msi", "exe" or "firmware" (then firmware[0] describes the payload).</summary>
        public string payload_format { get; set; }

        /// <summary>Window title of the NSIS installer; empty means "SimSW" for LLEAP, else the idpackage.</summary>
        public string payload_installer_title { get; set; }

        /// <summary>Payload size to verify; null means not checked.</summary>
        public long? size_bytes { get; set; }

        /// <summary>Payload MD5 (hex) to verify; null means not checked.</summary>
        public string md5 { get; set; }

        /// <summary>Firmware bundled with the package; null when there is none.</summary>
        public List<FirmwareManifest> firmware { get; set; }

        /// <summary>Third-party patch description, stored as XML after installation; null for other packages.</summary>
        public PatchProductInfo patchinfo { get; set; }

        /// <summary>
        /// Reads a manifest JSON file. Throws when the file is missing or not a manifest (callers catch or
        /// check File.Exists first); never returns null.
        /// </summary>
        public static InstallationPackageManifest CreateFromFile(string path)
        {
            var manifest = JsonConvert.DeserializeObject<InstallationPackageManifest>(File.ReadAllText(path));
            if (manifest == null)
            {
                throw new InvalidDataException("Empty installation package manifest: " + path);
            }
            return manifest;
        }
    }

    /// <summary>
    /// The manifest of one firmware image (&lt;identifier&gt;.firmware.manifest.json), as split by "-splitfwmanifest".
    /// </summary>
    public class FirmwareManifest
    {
        /// <summary>The board (module) id, e.g. "BaseBoard".</summary>
        public string identifier { get; set; }

        public string version { get; set; }

        /// <summary>The parser/updater to flash with, e.g. "STM32Gen2HexParser".</summary>
        public string updater { get; set; }

        /// <summary>The image's file name in the build output; its extension names the stored payload.</summary>
        public string filename { get; set; }

        /// <summary>
        /// Reads a firmware manifest JSON file. Throws when the file is missing or not a manifest; never returns null.
        /// </summary>
        public static FirmwareManifest CreateFromFile(string path)
        {
            var manifest = JsonConvert.DeserializeObject<FirmwareManifest>(File.ReadAllText(path));
            if (manifest == null)
            {
                throw new InvalidDataException("Empty firmware manifest: " + path);
            }
            return manifest;
        }

        /// <summary>
        /// Writes this manifest as indented JSON, the same form as "-splitfwmanifest" writes.
        /// </summary>
        public void Save(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }

    /// <summary>
    /// The build server's firmware list (manifest.json read by "-splitfwmanifest" and "-debugfwinstall:").
    /// </summary>
    public class FirmwareManifestCollection
    {
        public List<FirmwareManifest> firmware { get; set; }
    }

    /// <summary>
    /// A third-party patch: part of a package manifest (JSON), and kept as XML (XmlSerializer) in the
    /// ApplicationUpdates folder once installed, where ModuleStatusManager reads it back as a module.
    /// </summary>
    public class PatchProductInfo
    {
        public string PatchName { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Whether this patch description can be installed. Always: PatchName is set and is a plain file name
        /// (InstallationManager stores the patch as &lt;PatchName&gt;.xml). With requireVersion: Version is set and
        /// parses as a version. checkInstalledProduct asks about the product on the machine, which needs the
        /// installed-product registry that this model does not read; the caller compares the installed version
        /// itself (ModuleStatusManager.MayInstall), so here the flag adds no further check.
        /// </summary>
        public bool IsValid(bool requireVersion, bool checkInstalledProduct)
        {
            if (string.IsNullOrWhiteSpace(PatchName))
            {
                return false;
            }

            if (PatchName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || PatchName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || PatchName == "." || PatchName == "..")
            {
                return false;
            }

            if (requireVersion)
            {
                System.Version parsed;
                if (string.IsNullOrWhiteSpace(Version) || !System.Version.TryParse(Version, out parsed))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
