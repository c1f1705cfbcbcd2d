namespace CYMEVIA.Diagnostics.Model
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    using log4net;

    #endregion

    /// <summary>
    /// Collects the files of the diagnosed product that match <see cref="Pattern"/> in
    /// <see cref="Path"/> into the diagnostics zip.
    /// </summary>
    public class DiagnosticsTask
    {
        public const string LogFilesCategory = "Log Files";

        private static readonly ILog Log = LogManager.GetLogger(typeof(DiagnosticsTask));

        public string Description { get; set; }

        public bool ShouldExecute { get; set; }

        public IEnumerable<string> Categories { get; set; }

        /// <summary>
        /// Folder of the files, relative to the engine folder unless rooted; environment variables
        /// are expanded.
        /// </summary>
        public string Path { get; set; }

        public string Pattern { get; set; }

        /// <summary>
        /// Adds the matching files under <paramref name="entryFolder"/>. Files of a "Log Files" task
        /// last written before <paramref name="notBefore"/> are skipped.
        /// </summary>
        public void Collect(ZipArchive zip, string entryFolder, string baseFolder, DateTime notBefore)
        {
            var folder = System.IO.Path.Combine(baseFolder, Environment.ExpandEnvironmentVariables(Path ?? "."));
            if (!Directory.Exists(folder))
            {
                Log.InfoFormat("{0}: folder '{1}' does not exist, nothing collected.", Description, folder);
                return;
            }

            var skipOld = Categories.Contains(LogFilesCategory);
            foreach (var file in new DirectoryInfo(folder).GetFiles(Pattern ?? "*"))
            {
                if (skipOld && file.LastWriteTime < notBefore)
                {
                    Log.DebugFormat("{0}: skipped old log file '{1}'.", Description, file.FullName);
                    continue;
                }

                AddFile(zip, entryFolder + "/" + file.Name, file.FullName);
            }
        }

        /// <summary>
        /// Reads the file with every sharing mode, so files still open for writing (live logs) are
        /// collected too.
        /// </summary>
        public static void AddFile(ZipArchive zip, string entryName, string fileName)
        {
            try
            {
                using (var source = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var target = zip.CreateEntry(entryName).Open())
                {
                    source.CopyTo(target);
                }
            }
            catch (IOException ex)
            {
                Log.Warn(string.Format("Cannot collect file '{0}'.", fileName), ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Warn(string.Format("Cannot collect file '{0}'.", fileName), ex);
            }
        }
    }
}
