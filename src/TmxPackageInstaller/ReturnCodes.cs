/*
 * Lists the result codes returned by the package creation and installation methods, with Success
 * at 0 and UserCancel at 5.
 */
using System;

namespace TmxPackageInstaller
{
    [Flags]
    public enum ReturnCodes : int
    {
        Success = 0,
        UserCancel = 5,

        /// <summary>
        /// Codes are grouped by their high nibble: 0x10 to 0x40 reject arguments, and 0x50 and
        /// above report runtime failures.
        /// </summary>
        InvalidArg = 0x10,
        InvalidArg_InputPath = 0x11,

        InvalidArg_Create = 0x20,
        InvalidArg_CreatePath = 0x21,
        InvalidArg_CreateExt = 0x22,

        InvalidArg_Log = 0x30,
        InvalidArg_LogPath = 0x31,

        InvalidArg_PlcLib = 0x40,

        Error_LogOpen = 0x50,

        Error_CreateExe = 0x60,
        Error_CreateZip = 0x61,
        Error_CreateZipMultiInput = 0x62,
        Error_LoadZip = 0x63,
        Error_LoadDirectory = 0x64,

        Error_Install = 0x70,
        Error_InstallNoAccess = 0x71,

        Error_ReadArchiveInfo = 0x72,
        Error_EmptyArchive = 0x73,

        Error_Extract = 0x74,

        Error_RepTool = 0x80,
        Error_RepToolNotFound = 0x81,
        Error_RepToolWrongVersion = 0x82,
        Error_CreatePlcLib = 0x83,
        Error_InstallPlcLib = 0x84,
    }
}
