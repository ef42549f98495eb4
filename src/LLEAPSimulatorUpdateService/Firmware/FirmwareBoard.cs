/*
 * Describes one firmware board: its board type and generation, its reported version strings, a
 * command and response code for version and for each boot step, and a minimum required version.
 * The full constructor fills in the codes and the minimum, while the version strings are left for
 * callers to set afterwards.
 */
namespace LLEAPSimulatorUpdateService.Firmware
{
    using System;
    using UpdateServiceCommonLibrary;
    public class FirmwareBoard
    {
        #region Properties

        public FirmwareDefines.FirmwareBoardType id { get; set; }
        public FirmwareDefines.FirmwareBoardGeneration gen { get; set; }

        /// <summary>
        /// Neither constructor sets these three, so they stay null until a caller assigns them.
        /// </summary>
        public string hardware_version { get; set; }
        public string software_version { get; set; }
        public string boot_version { get; set; }

        /// <summary>
        /// The version pair uses T_VERSION_TYPES, while every boot step pair below uses
        /// T_BOOT_TYPES.
        /// </summary>
        public T_VERSION_TYPES version_command { get; set; }
        public T_VERSION_TYPES version_response { get; set; }
        public T_BOOT_TYPES enterboot_command { get; set; }
        public T_BOOT_TYPES enterboot_response { get; set; }
        public T_BOOT_TYPES eraseflash_command { get; set; }
        public T_BOOT_TYPES eraseflash_response { get; set; }
        public T_BOOT_TYPES bootver_command { get; set; }
        public T_BOOT_TYPES bootver_response { get; set; }
        public T_BOOT_TYPES progrow_command { get; set; }
        public T_BOOT_TYPES progrow_response { get; set; }
        public T_BOOT_TYPES enableuserprog_command { get; set; }
        public T_BOOT_TYPES enableuserprog_response { get; set; }
        public T_BOOT_TYPES exitboot_command { get; set; }
        public T_BOOT_TYPES exitboot_response { get; set; }

        /// <summary>
        /// Private setter: outside code can read it, but only constructors in this class assign it.
        /// </summary>
        public Version minimumRequiredVersion { get; private set; }

        #endregion Properties

        /// <summary>
        /// Sets nothing, so minimumRequiredVersion stays null here, unlike with the full
        /// constructor.
        /// </summary>
        public FirmwareBoard()
        {
        }

        public FirmwareBoard(FirmwareDefines.FirmwareBoardType anID,
      FirmwareDefines.FirmwareBoardGeneration aGeneration,
      T_VERSION_TYPES aVersionCommand,
      T_VERSION_TYPES aVersionResponse,
      T_BOOT_TYPES anEnterBootCommand,
      T_BOOT_TYPES anEnterBootResponse,
      T_BOOT_TYPES anEraseFlashCommand,
      T_BOOT_TYPES anEraseFlashResponse,
      T_BOOT_TYPES anBootverCommand,
      T_BOOT_TYPES anBootverResponse,
      T_BOOT_TYPES aProgRowCommand,
      T_BOOT_TYPES aProgRowResponse,
      T_BOOT_TYPES aEnableUserProgCommand,
      T_BOOT_TYPES aEnableUserProgResponse,
      T_BOOT_TYPES aExitBootCommand,
      T_BOOT_TYPES aExitBootResponse,
      Version aMinimumRequiredVersionOrNull = null)
        {
            id = anID;
            gen = aGeneration;
            version_command = aVersionCommand;
            version_response = aVersionResponse;
            enterboot_command = anEnterBootCommand;
            enterboot_response = anEnterBootResponse;
            eraseflash_command = anEraseFlashCommand;
            eraseflash_response = anEraseFlashResponse;
            bootver_command = anBootverCommand;
            bootver_response = anBootverResponse;
            progrow_command = aProgRowCommand;
            progrow_response = aProgRowResponse;
            enableuserprog_command = aEnableUserProgCommand;
            enableuserprog_response = aEnableUserProgResponse;
            exitboot_command = aExitBootCommand;
            exitboot_response = aExitBootResponse;
            minimumRequiredVersion = aMinimumRequiredVersionOrNull;
            // A null argument, including the default, becomes new Version(), which is 0.0. Boards
            // built this way therefore always carry a non-null minimum.
            if (minimumRequiredVersion == null)
            {
                minimumRequiredVersion = new Version();
            }
        }
    }
}
