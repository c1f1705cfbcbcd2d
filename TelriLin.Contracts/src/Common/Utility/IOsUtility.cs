using TelriLin.Contracts.Logging;

namespace TelriLin.Contracts.Common.Utility
{
    using System;

    public interface IOsUtility
    {
        /// <summary>
        /// Returns the operating system version string (MajorVer.MinorVer.BuildNumVer)
        /// </summary>
        string GetOsVersion();

        /// <summary>
        /// Version text meant for display.
        /// </summary>
        string GetOsVersionAsReadableString();

        /// <summary>
        /// Returns an OS name as a string.
        /// </summary>
        /// <returns>String representation of OS caption</returns>
        ///
        string GetOsCaption();

        /// <summary>
        /// Returns true if OS is Windows Server Platform only.  Does not include
        /// client OS.
        /// </summary>
        bool IsServerPlatform();

        /// <summary>
        /// Returns true if OS is Windows Vista or later version, even if its a 
        /// Server Platform OS.
        /// </summary>
        bool IsWindowsVistaOrLater();

        /// <summary>
        /// Returns the True if OS is Window 8 or later OS - including Windows Server
        /// </summary>
        bool IsWin8OrLater();

        /// <summary>
        /// Returns the True if OS is Window 10 or later OS - including Windows Server
        /// </summary>
        bool IsWin10OrLater();

        /// <summary>
        /// Returns true if OS is 64 bit Windows, false if a 32 bit OS.
        /// </summary>
        bool Is64BitWindows();

        /// <summary>
        /// Returns the OS Windows directory (operating system library path)
        /// </summary>
        string GetWindowsDirectory();

        /// <summary>
        /// Returns the computer architecture type
        /// </summary>
        string GetArchitecture();

        /// <summary>
        /// Function for getting the computer language
        /// </summary>
        /// <returns>LCID represented as a string</returns>
        string GetLanguageCode();

        /// <summary>
        /// Function for parsing the major version number which MAY be NULL for unsupported OSes
        /// </summary>
        /// <returns>major version of the OS</returns>
        NormalizedVersion GetMajorOsVersion();

        /// <summary>
        /// Function for returning "system 32" directory path on the system
        /// </summary>
        string GetSystemToolsDirectory();

        /// <summary>
        /// Function for checking disk space
        /// </summary>
        bool IsDiskSpaceAvailable(double bytes);

        /// <summary>
        /// Will determine if Windows DISM is installed and present on the endpoint
        /// </summary>
        string GetDismPath();

        /// <summary>
        /// Reads the release id and logs through the given logger.
        /// </summary>
        string GetWindows10ReleaseId(TelriLin.Contracts.Logging.IMspLog logger);
        /// <summary>
        /// Current time, kept behind this interface.
        /// </summary>
        DateTime GetDateTimeNow();

        /// <summary>
        /// Null when no build number is available.
        /// </summary>
        int? GetWindows11BuildNumber();
    }
}
