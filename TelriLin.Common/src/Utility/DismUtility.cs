/*
 * Runs the Windows DISM tool against the running system and turns its text output into DismPackage
 * objects. GetPackages asks for the package list as a table and parses each row, while
 * FillPackageInfo queries one package and copies two fields from the reply. Both go through
 * RunDismCommand, which starts dism.exe from a path chosen by OS bitness, reads both output
 * streams and throws TimeoutException if the tool has not exited in time. Parsing relies on the
 * current culture's date patterns and on the exact labels in DISM's output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.Logging;

namespace TelriLin.Common.Utility
{
    public class DismUtility : IDismUtility
    {
        private readonly IMspLog _logger;

        public DismUtility(IMspLog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns an empty list when DISM prints nothing; rows that fail to parse are logged and
        /// left out rather than thrown.
        /// </summary>
        public List<DismPackage> GetPackages()
        {
            var result = RunDismCommand("/online /get-packages /format:table");

            return ParseDismPackages(result);
        }

        public void FillPackageInfo(DismPackage dismPackage)
        {
            // A null package and one with an empty identity both raise ArgumentNullException named
            // for the parameter.
            if (dismPackage == null || String.IsNullOrEmpty(dismPackage.PackageIdentity))
            {
                throw new ArgumentNullException("dismPackage");
            }

            // The identity goes unquoted into the command line, so a space, tab, quote or slash
            // would split it or begin another DISM switch; such identities are refused before any
            // process starts.
            if (dismPackage.PackageIdentity.IndexOfAny(new[] { ' ', '\t', '"', '/' }) >= 0)
            {
                throw new ArgumentException("Invalid package identity.", "dismPackage");
            }

            var result = RunDismCommand(String.Format("/Online /Get-PackageInfo /PackageName:{0}", dismPackage.PackageIdentity));

            // Output is read as lines of the form label : value; only Description and Install
            // Package Name are copied, and fields not found keep whatever the package already
            // held.
            var lines = result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var tokens = line.Split(new[] { " : " }, StringSplitOptions.RemoveEmptyEntries);
                // A value that itself contains ' : ' gives more than two tokens and the line is
                // skipped, as are lines without the separator.
                if (tokens.Length == 2)
                {
                    var value = tokens[1].Trim();
                    // Labels must match exactly and case-sensitively; tokens[0] is not trimmed, so
                    // leading spaces stop a match.
                    switch (tokens[0])
                    {
                        case "Description":
                            dismPackage.Description = value;
                            break;
                        case "Install Package Name":
                            dismPackage.InstallPackageName = value;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns standard output only; standard error appears only in the timeout message. The
        /// default limit is 2 minutes.
        /// </summary>
        private string RunDismCommand(string command, int timeoutInMinutes = 2)
        {
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = GetDismPath(),
                Arguments = command,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            _logger.Info("Running DISM command: " + command);

            Process process = null;

            try
            {
                process = Process.Start(startInfo);

                // Both streams are read at the same time while the wait runs, so neither pipe can
                // fill up and a hung tool still meets the timeout.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();

                // Minutes to milliseconds: the default 2 gives 120000.
                var timeoutInMilliseconds = 60000 * timeoutInMinutes;

                if (!process.WaitForExit(timeoutInMilliseconds))
                {
                    // Standard error is included only if it has already been read to its end;
                    // otherwise the message shows an empty value.
                    var message = String.Format("Obtaining DISM packages failed (timeout: {0} min.). Error: {1}", timeoutInMinutes, error.IsCompleted ? error.Result : null);
                    _logger.ErrorFormat(message);
                    throw new TimeoutException(message);
                }

                // Result waits for the standard output read to finish before returning the text.
                return output.Result;
            }
            finally
            {
                // Dispose releases the process handle on every path, including the timeout throw;
                // it does not stop the process.
                process?.Dispose();
            }
        }

        /// <summary>
        /// Expects DISM's table format: four '|'-separated columns of identity, state, release type
        /// and install time, plus a header row and a dashed rule that are skipped.
        /// </summary>
        private List<DismPackage> ParseDismPackages(string dismTable)
        {
            var dismPackages = new List<DismPackage>();

            // Null or empty output yields an empty list, not null.
            if (String.IsNullOrEmpty(dismTable))
            {
                return dismPackages;
            }

            var lines = dismTable.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var separator = '|';
            var headerColumnIdentity = "Package Identity";
            var headerColumnHyphen = "-----";

            // Install times are parsed with the current culture's short date and short time joined
            // by a space, e.g. M/d/yyyy h:mm tt under en-US, so parsing only succeeds when DISM
            // prints that same pattern.
            var dateFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

            foreach (var line in lines)
            {
                // Each line is parsed on its own; a bad line is logged and skipped and the loop
                // goes on.
                try
                {
                    var tokens = line.Split(separator);

                    // Any line that does not split into exactly four parts is ignored.
                    if (tokens.Length == 4 && !tokens[0].StartsWith(headerColumnIdentity) && !tokens[0].StartsWith(headerColumnHyphen))
                    {
                        var dismPackage = new DismPackage();

                        dismPackage.PackageIdentity = tokens[0].Trim();
                        dismPackage.State = tokens[1].Trim();
                        dismPackage.ReleaseType = tokens[2].Trim();

                        var installTimeString = tokens[3].Trim();

                        // An empty time column leaves InstallTimeUtc at its default; a time in
                        // another format throws and drops the whole row through the catch below.
                        if (!String.IsNullOrEmpty(installTimeString))
                        {
                            var installTime = DateTime.ParseExact(installTimeString, dateFormat, CultureInfo.CurrentCulture);
                            // DISM prints local time.
                            dismPackage.InstallTimeUtc = installTime.ToUniversalTime();
                        }

                        dismPackages.Add(dismPackage);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("ParseDismPackages => Error:" + ex.ToString());
                }
            }

            return dismPackages;
        }

        /// <summary>
        /// On 64-bit Windows the path goes through Sysnative, the alias through which a 32-bit
        /// process reaches the 64-bit System32 rather than the redirected folder; otherwise the
        /// System folder is used directly.
        /// </summary>
        private string GetDismPath()
        {
            return Path.Combine(Environment.Is64BitOperatingSystem
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System)), "dism.exe");
        }
    }
}
