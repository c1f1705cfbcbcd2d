/*
 * Runs as a Windows service whose start work happens on a background thread. That thread refuses
 * to run beside a second copy of this executable, calls PolicyProcessKiller.KillAllProcesses
 * unless a blocking process is running, and starts an RPC server with a single route. It then
 * makes sure the engine binaries listed in Settings.xml sit in a folder named after the current
 * assembly version under the engine base path. The upgrade.config file under program data drives
 * that step: it decides whether binaries are copied fresh, an older version's folder is replaced,
 * or the file count is only checked. Any exception on the start thread is logged and stops the
 * service, and stopping shuts down the RPC server if one was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using AutomationManager.Common.Helpers;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Logging;
using TelriLin.Contracts.Common.Utility;
using FileIoUtility = TelriLin.Common.Utility.FileIoUtility;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Rpc;
using TelriLin.RpcLibrary;
using TelriLin.Logging;
using System.Diagnostics;
using PolicyExecutor;
using TelriLin.Common.Utility;
using Processes = System.Diagnostics.Process;
using System.Xml.Serialization;
using AutomationManager.Common.Models;

namespace AutomationManager.AgentService
{
    public partial class AutomationManagerAgent : ServiceBase
    {
        /// <summary>
        /// Assigned only on the start thread, so it stays null when a stop arrives before
        /// InternalStart builds the server or after it failed early; InternalStop checks for that.
        /// </summary>
        private RpcServer rpcServer;

        protected static readonly Log _log = new Log();

        /// <summary>
        /// Folder of the service's own assembly: the source of every binary copied into the engine
        /// folder and the place Settings.xml is read from.
        /// </summary>
        private static readonly string _executingAssemblyPath =
            System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Process names as GetProcessesByName expects them, without the .exe extension; if any
        /// process with one of these names is running, leftover processes are not killed on start.
        /// </summary>
        private static readonly string[] _blockingProcessNames = new[] { "AutomationManager", "ScriptRunner" };

        /// <summary>
        /// Whether this file exists, and which version it holds, selects the copy path
        /// InternalStart takes.
        /// </summary>
        private readonly string _upgradeCheckMetadataFilePath = Path.Combine(PathHelper.AutomationManagerProgramDataPath, "upgrade.config");

        public AutomationManagerAgent()
        {
            _log.Debug($"{nameof(AutomationManagerAgent)}: Entering");
            InitializeComponent();
            _log.Debug($"{nameof(AutomationManagerAgent)}: Leaving");
        }

        /// <summary>
        /// OnStart returns as soon as the thread is started, so RPC setup and file copying finish
        /// after the service control manager sees the start complete; exceptions on that thread
        /// never reach OnStart.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _log.Debug($"{nameof(OnStart)}(): Entering");
            using (_log.Block())
            {
                _log.Debug($"{nameof(OnStart)}(): {nameof(InternalStart)} thread starting");
                (new Thread(InternalStart)).Start();
                _log.Debug($"{nameof(OnStart)}(): {nameof(InternalStart)} thread started");
            }
        }

        protected override void OnStop()
        {
            _log.Debug($"{nameof(OnStop)}(): Entering");
            using (_log.Block())
            {
                _log.Debug($"{nameof(OnStop)}(): {nameof(InternalStop)}");
                InternalStop();
                _log.Debug($"{nameof(OnStop)}(): {nameof(InternalStop)} returned");
            }
            _log.Debug($"{nameof(OnStop)}(): Leaving");
        }

        private void InternalStart()
        {
            try
            {
                _log.Debug($"{nameof(InternalStart)}(): Entering");

                // Do not allow 2 Automation Manager Agents running
                if (Processes.GetProcessesByName(Assembly.GetExecutingAssembly().GetName().Name).Count() > 1)
                {
                    _log.ErrorFormat("Error on Automation Manager Agent service start because" +
                                     " there is more than one process with the same name.");
                    // The count includes this process, so a result of 2 means another instance is
                    // running; the bare exception exists only to reach the outer catch, which logs
                    // and stops the service.
                    throw new Exception();
                }

                _log.Info($"Stopping all abandoned AutomationManager.ScriptRunner32/64.exe processes...");
                // Abandoned processes are only killed when neither blocking name is running.
                if (!CheckForBlockingProcesses())
                {
                    PolicyProcessKiller.KillAllProcesses();
                }
                _log.Info($"All abandoned AutomationManager.ScriptRunner32/64.exe processes are stopped.");

                // Combined with the service folder to give the configuration file of the RPC
                // route.
                var confignameBase = $"AutomationManager.AgentService.exe.config";

                var rpcServerConfiguration = new RequestHandlerAgentConfiguration
                {
                    IId = AppConfiguration.IId,
                    Protocol = AppConfiguration.Protocol,
                    Id = AppConfiguration.Id
                };
                // A single route with an empty prefix; its assembly and type come from
                // AppConfiguration.
                rpcServerConfiguration.Routes.Add(
                    new RpcServerRoute
                    {
                        Name = "AutomationManager.RpcServerApiWrapper",
                        ApplicationBase = _executingAssemblyPath,
                        Prefix = "",
                        ConfigurationFile = $"{_executingAssemblyPath}\\{confignameBase}",
                        Assembly = AppConfiguration.Assembly,
                        Type = AppConfiguration.Type
                    });

                var logT = new MspLogT<MspLogTypeRpcServer>();
                var logName = "AutomationManager.AgentService";
                var fileIo = new FileIoUtility(new MspLog(logName));
                // The queue gets its own MspLog and FileIoUtility instances, separate from the
                // fileIo passed to the server.
                var queue = new WrapperQueue(new MspLog(logName), new FileIoUtility(new MspLog(logName)));

                this.rpcServer = new RpcServer(logT, fileIo, queue);
                // The server is initialised with its configuration before Start is called.
                this.rpcServer.InitWithAuth(rpcServerConfiguration);

                _log.Debug($"{nameof(InternalStart)}(): Starting RPC server");
                this.rpcServer.Start();
                _log.Debug($"{nameof(InternalStart)}(): RPC server started");


                // when we upgrade the files in Engine folder are not replaced
                // this snippet does that
                var currentAssemblyVersion = new NormalizedVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString());

                // Four cases follow: no file copies the binaries and saves the version; an
                // unreadable file or empty version copies the binaries only; an older saved
                // version copies, removes the old version folder and saves the new version;
                // otherwise the file count is checked and binaries copied on mismatch.
                if (!File.Exists(_upgradeCheckMetadataFilePath))
                {
                    _log.Info("Could not find upgrade configuration, copying initial binaries...");
                    try
                    {
                        CopyInitialAMBinaries();
                    }
                    catch (Exception)
                    {
                        _log.ErrorFormat($"Error when copying initial AM binaries.");
                        throw;
                    }

                    // Recorded so that a later start with a newer service version deletes this one.
                    new UpgradeConfigManager().SaveVersion(currentAssemblyVersion.ToString());
                }
                else
                {
                    // May return null after deleting an unreadable file, or after the read retries
                    // time out.
                    var config = ReadCurrentUpdateInfo();

                    if (config == null || String.IsNullOrEmpty(config.LastAmVersion))
                    {
                        _log.Info("Could not find last saved Automation Manager version, copying initial binaries...");
                        try
                        {
                            CopyInitialAMBinaries();
                        }
                        catch (Exception)
                        {
                            _log.ErrorFormat($"Error when copying initial AM binaries.");
                            throw;
                        }
                    }
                    else if (new NormalizedVersion(config.LastAmVersion) < currentAssemblyVersion)
                    {
                        // NormalizedVersion comparison, so the saved string and the running
                        // assembly version are compared as versions, not as text.
                        _log.Info("Last saved version is smaller than the current version, copying initial binaries...");

                        try
                        {
                            CopyInitialAMBinaries();
                        }
                        catch (Exception)
                        {
                            _log.ErrorFormat($"Error when copying initial AM binaries.");
                            throw;
                        }

                        // The old folder has the same layout CopyInitialAMBinaries creates, but is
                        // named by the saved LastAmVersion string.
                        var folderOfOldAssemblies = Path.Combine(PathHelper.AutomationManagerEngineBasePath,
                            config.LastAmVersion);

                        if (Directory.Exists(folderOfOldAssemblies))
                        {
                            var dirInfoOfOldAssemblies = new DirectoryInfo(folderOfOldAssemblies);

                            // The temporary folder sits inside the old version folder and takes
                            // a random name.
                            var tempDirectory =
                                Directory.CreateDirectory(Path.Combine(folderOfOldAssemblies,
                                    Path.GetRandomFileName()));

                            // Each top-level file is copied to the temporary folder before the
                            // original is deleted. If anything throws, the catch restores the
                            // copies, so a failed delete leaves the old folder with its files.
                            try
                            {
                                foreach (var fileInfo in dirInfoOfOldAssemblies.EnumerateFiles())
                                {
                                    fileInfo.CopyTo(Path.Combine(tempDirectory.FullName, fileInfo.Name));
                                    fileInfo.Delete();
                                }

                                // The recursive delete also removes the temporary folder, because
                                // it lies inside the old folder.
                                Directory.Delete(folderOfOldAssemblies, true);
                                _log.DebugFormat("Old {0} assemblies are deleted.", config.LastAmVersion);
                            }
                            catch
                            {
                                // Only files whose original is already gone are moved back, so
                                // originals not yet deleted are not overwritten.
                                foreach (var tempFile in tempDirectory.EnumerateFiles())
                                {
                                    if (!File.Exists(Path.Combine(dirInfoOfOldAssemblies.FullName, tempFile.Name)))
                                    {
                                        tempFile.MoveTo(Path.Combine(dirInfoOfOldAssemblies.FullName, tempFile.Name));
                                    }
                                }

                                // Removed after the restore; any copy whose original still exists
                                // is discarded with it.
                                tempDirectory.Delete(true);
                                _log.Error($"Old {config.LastAmVersion} assemblies could not be deleted.");
                            }
                        }
                        else
                        {
                            _log.Error($"Old {config.LastAmVersion} assemblies could not be deleted because the directry does not exist.");
                        }

                        // The version is saved whether or not the old folder was removed, so the
                        // next start with this version goes to the count check.
                        var manager = new UpgradeConfigManager();
                        manager.SaveVersion(currentAssemblyVersion.ToString());

                        _log.Info($"Last saved version is smaller than the current version, updating the upgrade.config file.");
                    }
                    else
                    {
                        // Reached when the saved version is equal to or newer than the running
                        // one.
                        if (!CheckBinaryFilesCount())
                        {
                            _log.Info("Could not find all expected files, copying initial binaries...");
                            try
                            {
                                CopyInitialAMBinaries();
                            }
                            catch (Exception)
                            {
                                _log.ErrorFormat($"Error when copying initial AM binaries.");
                                throw;
                            }
                        }

                        _log.Info("All AM binaries are present.");
                    }
                }

                _log.Debug($"{nameof(InternalStart)}(): Leaving");
            }
            catch (Exception ex)
            {
                // Catches the rethrown copy errors as well. Stop() asks the service control
                // manager to stop, which runs OnStop and so InternalStop.
                _log.Error("An error occurred. We are going to stop the service.", ex);
                Stop();
            }
        }

        /// <summary>
        /// Reads the upgrade metadata, retrying while another process holds the file open. With the
        /// default 20000 ms and a 200 ms sleep per retry, that is about 100 attempts. A malformed
        /// or non-matching file is deleted and null returned; any other IOException propagates.
        /// </summary>
        private UpdateCheckInfo ReadCurrentUpdateInfo(int timeoutMilliseconds = 20000)
        {
            var stopWatch = Stopwatch.StartNew();
            while (stopWatch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                try
                {
                    _log.Debug("Trying to access upgrade configuration file");
                    // The first pass reads the whole document only to check it is well-formed XML;
                    // an XmlException from it deletes the file.
                    using (XmlReader reader = XmlReader.Create(_upgradeCheckMetadataFilePath))
                    {
                        while (reader.Read())
                        {
                        }
                    }

                    // The file is opened again for deserialisation because the reader above has
                    // been disposed.
                    using (var stream = new FileStream(_upgradeCheckMetadataFilePath, FileMode.Open, FileAccess.Read))
                    using (var streamReader = new StreamReader(stream))
                    {
                        var serializer = new XmlSerializer(typeof (UpdateCheckInfo));
                        return (UpdateCheckInfo) serializer.Deserialize(streamReader);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    // ERROR_SHARING_VIOLATION = 0x80070020
                    if (ex.HResult != -2147024864)
                    {
                        throw;
                    }
                    // Only sharing violations are retried; any other IOException was rethrown
                    // above and ends in InternalStart's catch.
                    _log.Debug("Could not access configuration file, retrying...");
                    Thread.Sleep(200);
                }
                catch (System.Xml.XmlException ex)
                {
                    _log.WarnFormat("Deleting the configuration file because it could not be read - {0}. ", ex);
                    File.Delete(_upgradeCheckMetadataFilePath);
                    return null;
                }
                catch (System.InvalidOperationException ex)
                {
                    _log.WarnFormat("Deleting the configuration file because it could not be read (InvalidOperationException). - {0}. ", ex);
                    File.Delete(_upgradeCheckMetadataFilePath);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies binaries into a folder named by the running assembly's version, taking the file
        /// names from Settings.xml's internal and third-party lists. A file is copied only when it
        /// exists beside the service and not yet in the target, so existing files are never
        /// overwritten and missing sources are skipped.
        /// </summary>
        private static void CopyInitialAMBinaries()
        {
            var targetPath = Path.Combine(PathHelper.AutomationManagerEngineBasePath,
                Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Directory.CreateDirectory(targetPath);

            var settings =
                SettingsXmlHelper.GetConfigurationSettings(Path.Combine(_executingAssemblyPath, "Settings.xml"));
            var assemblies = settings.InternalAssemlies.Concat(settings.ThirdPartyAssemblies).ToList();

            foreach (var assembly in assemblies)
            {
                var targetFile = Path.Combine(targetPath, assembly);
                var executableFile = Path.Combine(_executingAssemblyPath, assembly);
                if (File.Exists(executableFile) && !File.Exists(targetFile))
                {
                    try
                    {
                        File.Copy(executableFile, targetFile);
                    }
                    catch (IOException ex)
                    {
                        // ERROR_FILE_EXISTS = 80
                        if ((ex.HResult & 0xFFFF) != 80)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        private void InternalStop()
        {
            _log.Debug($"{nameof(InternalStop)}(): Entering");

            if (this.rpcServer != null)
            {
                _log.Debug($"{nameof(InternalStop)}(): Stopping RPC server");
                this.rpcServer.Stop();
                _log.Debug($"{nameof(InternalStop)}(): RPC server stopped");
            }

            // The exit code reported to the service control manager is 0 on every stop.
            ExitCode = 0;

            _log.Debug($"{nameof(InternalStop)}(): Leaving");
        }

        /// <summary>
        /// Returns true only when the number of listed binaries present beside the service equals
        /// the number of files of any name in the target folder. For example, with 10 names listed
        /// and 9 present, a target holding 9 files passes, while 8 or 10 files fail and make
        /// InternalStart copy again. The target folder is created if missing.
        /// </summary>
        private static bool CheckBinaryFilesCount()
        {
            var settings =
                SettingsXmlHelper.GetConfigurationSettings(Path.Combine(_executingAssemblyPath, "Settings.xml"));
            var assemblies = settings.InternalAssemlies.Concat(settings.ThirdPartyAssemblies).ToList();

            _log.Info($"CheckBinaryFilesCount(): {assemblies.Count()} assemblies.");

            var count = 0;
            foreach (var assembly in assemblies)
            {
                if (File.Exists(Path.Combine(_executingAssemblyPath, assembly)))
                {
                    count++;
                }
            }

            _log.Info($"CheckBinaryFilesCount(): {count} assemblies to be copied.");

            var targetPath = Path.Combine(PathHelper.AutomationManagerEngineBasePath,
                Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Directory.CreateDirectory(targetPath);

            _log.Info($"CheckBinaryFilesCount(): {Directory.GetFiles(targetPath).Count()} assemblies already in the folder.");
            // Counts all files in the target, not only listed names, so an extra unrelated file
            // also makes the counts differ.
            if (count != Directory.GetFiles(targetPath).Count())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as any process with a blocking name is found; with none running it
        /// returns false.
        /// </summary>
        private static bool CheckForBlockingProcesses()
        {
            foreach (var processName in _blockingProcessNames)
            {
                if (Processes.GetProcessesByName(processName).Length > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
