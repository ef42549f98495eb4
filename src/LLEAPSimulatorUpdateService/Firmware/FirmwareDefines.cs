/*
 * Maps a firmware file name to the simulator board it targets, that board's hardware generation,
 * and the updater or hex parser name used to flash it. Each lookup keys on a case-insensitive
 * five-character "SAPnn" prefix. GetUpdaterFromFilename answers the two base boards by prefix
 * directly and otherwise asks GetFirmwareBoardGenerationFromFilename for the generation. The two
 * prefix lookups keep parallel lists of the same seventeen prefixes, so a new board needs an entry
 * in both, and an unrecognised prefix makes them throw ArgumentException.
 */
using System;
using System.IO;

namespace LLEAPSimulatorUpdateService.Firmware
{
    public class FirmwareDefines
    {
        /// <summary>
        /// Members take implicit values 0 to 16 in declaration order, so inserting or reordering
        /// entries changes the numeric value of every later member.
        /// </summary>
        public enum FirmwareBoardType
        {
            BaseBoard,
            BaseBoardFFS,
            IVBoard,
            HeadBoard,
            LegBoard,
            ValveBoard,
            CompressorBoard,
            PulseBoard,
            SpO2LeftArm,
            SpO2RightArm,
            NiBPOscLeftArm,
            NiBPOscRightArm,
            ConvulsionLeftArm,
            ConvulsionRightArm,
            PulseLeftArm,
            PulseRightArm,
            HeadBoardPlus,
        };

        //Used to differentiate between bootloaders of different generations, for Gen 1 (PIC) and Gen 2 (STM32)
        public enum FirmwareBoardGeneration
        {
            Gen1,
            Gen2,
            /// <summary>
            /// Gen3 has no case in GetUpdaterFromFilename, so boards with prefixes SAP50 to SAP58
            /// receive the default "STM32Gen2HexParser" there.
            /// </summary>
            Gen3
        };

        /// <summary>
        /// Only the file name part is inspected, so a directory in the path does not change the
        /// result. Matching is by prefix alone, so "sap01_main.hex" and "SAP0199.hex" both give
        /// BaseBoard.
        /// </summary>
        public static FirmwareBoardType GetFirmwareFromFilename(string filename)
        {
            string name = Path.GetFileName(filename);
            // Checks run in order and the first matching prefix wins; the prefixes are distinct
            // five-character strings, so at most one can match.
            if (name.StartsWith("SAP01", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.BaseBoard;
            }

            if (name.StartsWith("SAP02", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.IVBoard;
            }

            if (name.StartsWith("SAP03", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.HeadBoard;
            }

            if (name.StartsWith("SAP04", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.ValveBoard;
            }

            if (name.StartsWith("SAP05", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.LegBoard;
            }

            if (name.StartsWith("SAP07", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.BaseBoardFFS;
            }

            if (name.StartsWith("SAP39", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.CompressorBoard;
            }

            if (name.StartsWith("SAP40", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.PulseBoard;
            }

            if (name.StartsWith("SAP50", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.SpO2LeftArm;
            }

            if (name.StartsWith("SAP51", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.SpO2RightArm;
            }

            if (name.StartsWith("SAP52", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.NiBPOscLeftArm;
            }

            if (name.StartsWith("SAP53", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.NiBPOscRightArm;
            }

            if (name.StartsWith("SAP54", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.ConvulsionLeftArm;
            }

            if (name.StartsWith("SAP55", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.ConvulsionRightArm;
            }

            if (name.StartsWith("SAP56", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.PulseLeftArm;
            }

            if (name.StartsWith("SAP57", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.PulseRightArm;
            }

            if (name.StartsWith("SAP58", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.HeadBoardPlus;
            }

            // Reached for any name without one of the seventeen listed prefixes, for example one
            // starting with SAP06.
            throw new ArgumentException("Unknown firmware type");
        }

        /// <summary>
        /// Returns a board name for the two base boards and otherwise a hex parser name chosen by
        /// generation. For example, "SAP39_fw.hex" is Gen2 and yields "STM32Gen1HexParser", while
        /// "SAP52_fw.hex" is Gen3, matches no case and keeps the default "STM32Gen2HexParser".
        /// </summary>
        public static string GetUpdaterFromFilename(string filename)
        {
            //Return BaseBoard firmware for Base Board
            if (filename.StartsWith("SAP01", StringComparison.InvariantCultureIgnoreCase))
            {
                return "BaseBoard";
            }
            // Returns BaseBoardFFS
            if (filename.StartsWith("SAP07", StringComparison.InvariantCultureIgnoreCase))
            {
                return "BaseBoardFFS";
            }

            //Default Command Set type
            string requiredHexParser = "STM32Gen2HexParser";

            //Get command sets required by other boards
            switch (GetFirmwareBoardGenerationFromFilename(filename))
            {
                // Only SAP02 to SAP05 end here among the Gen1 prefixes, since SAP01 and SAP07
                // already returned above.
                case FirmwareBoardGeneration.Gen1:
                    requiredHexParser = "PIC24HexParser";
                    break;
                // SAP39 and SAP40 land here; the Gen2 generation is paired with the parser named
                // Gen1.
                case FirmwareBoardGeneration.Gen2:
                    requiredHexParser = "STM32Gen1HexParser";
                    break;
            }
            // An unrecognised prefix never gets here, because the generation lookup throws first.
            return requiredHexParser;
        }

        /// <summary>
        /// Sorts the same seventeen prefixes as GetFirmwareFromFilename by generation: SAP01 to
        /// SAP05 and SAP07 are Gen1, SAP39 and SAP40 are Gen2, and SAP50 to SAP58 are Gen3.
        /// </summary>
        public static FirmwareBoardGeneration GetFirmwareBoardGenerationFromFilename(string filename)
        {
            string name = Path.GetFileName(filename);
            if (name.StartsWith("SAP01", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }

            if (name.StartsWith("SAP02", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }

            if (name.StartsWith("SAP03", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }

            if (name.StartsWith("SAP04", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }

            if (name.StartsWith("SAP05", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }

            if (name.StartsWith("SAP07", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }

            if (name.StartsWith("SAP39", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen2;
            }

            if (name.StartsWith("SAP40", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen2;
            }

            if (name.StartsWith("SAP50", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP51", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP52", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP53", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP54", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP55", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP56", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP57", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            if (name.StartsWith("SAP58", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            // Throws for the same names GetFirmwareFromFilename rejects, so GetUpdaterFromFilename
            // also throws for them unless the name starts with SAP01 or SAP07.
            throw new ArgumentException("Unknown firmware type");
        }
    }
}
