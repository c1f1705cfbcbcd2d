/*
 * Runs a given runner type inside a separate executable and returns what that executable reports.
 * It writes the runner's full type name and assembly path, the input parameters and an output path
 * into a JSON file in a temp directory. It then starts the executable with that file as its only
 * argument and polls until the process exits, is cancelled or times out, and reads the output JSON
 * back. App settings supply the executable name and a minimum timeout, and both obsolete overloads
 * fall through to the context-based method.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using TelriLin.Contracts.ExtProcess;
using TelriLin.Contracts.Logging;

namespace TelriLin.ExtProcessWrapper
{
    public class ExtProcess : IExtProcess
    {
        private readonly IMspLog _logger;

        private const string FullClassName = "TelriLin.ExtProcessWrapper.ExtProcess";

        /// <summary>
        /// Resolved against this assembly's directory at run time; falls back to ExtProcess.exe
        /// when the setting is missing or empty.
        /// </summary>
        public static string ExtProcessExeFileName { get; set; }
        /// <summary>
        /// Works as a floor: any context timeout shorter than this is raised to it before the run.
        /// </summary>
        public static TimeSpan ExtProcessTimeout { get; set; }


        static ExtProcess()
        {
            ExtProcessExeFileName =
                ConfigurationManager.AppSettings["ExtProcessWrapper.ExtProcessExeFileName"];
            if (string.IsNullOrEmpty(ExtProcessExeFileName))
                ExtProcessExeFileName = "ExtProcess.exe";

            int timeoutInMinutes;
            // A missing or non-numeric setting gives 60 minutes; any integer that parses,
            // including 0 or a negative value, is used as is.
            ExtProcessTimeout = int.TryParse(ConfigurationManager.AppSettings["ExtProcessWrapper.ExtProcessTimeoutInMinutes"], out timeoutInMinutes)
                ? TimeSpan.FromMinutes(timeoutInMinutes)
                : TimeSpan.FromMinutes(60);
        }

        public ExtProcess(IMspLogT<MspLogTypeExtProcess> logger)
        {
            _logger = logger;
        }

        [Obsolete("Use ExtProcessContext class for sending CancellationToken")]
        public ExtProcessOutput<T> RunExtProc<T>(Type runnerType, Dictionary<string, object> inputParams, CancellationToken cancellationToken)
        {
            return RunExtProc<T>(runnerType, inputParams,
                new ExtProcessContext(cancellationToken, ExtProcessTimeout, Path.GetTempPath()));
        }

        [Obsolete("Use ExtProcessContext class for sending CancellationToken and Timeout")]
        public ExtProcessOutput<T> RunExtProc<T>(Type runnerType, Dictionary<string, object> inputParams, CancellationToken cancellationToken, TimeSpan timeout)
        {
            return RunExtProc<T>(runnerType, inputParams,
                new ExtProcessContext(cancellationToken, timeout, Path.GetTempPath()));
        }

        public ExtProcessOutput<T> RunExtProc<T>(Type runnerType, Dictionary<string, object> inputParams, ExtProcessContext context)
        {
            _logger.Debug($"Enter >>> {FullClassName}.RunExtProc(\"{runnerType.FullName}\", \"{inputParams?.Count}\", {context.Timeout})");
            // This changes the caller's context object. Example: configured 60 minutes and context
            // 30 minutes, so the context is set to 60 and the run may last up to an hour.
            if (ExtProcessTimeout > context.Timeout)
            {
                _logger.Debug($"{FullClassName}.RunExtProc => Changing timeout from {context.Timeout.TotalMinutes} to {ExtProcessTimeout.TotalMinutes} minute.");
                context.Timeout = ExtProcessTimeout;
            }

            // Each call gets fresh GUID file names, so concurrent runs sharing one temp directory
            // do not overwrite each other's files.
            var outFileName = Path.Combine(context.TempDir, Guid.NewGuid() + ".json");
            var input = JsonConvert.SerializeObject(new ExtProcessInput
            {
                OutputFile = outFileName,
                InputParams = inputParams,
                Type = runnerType.FullName + ", " + runnerType.Assembly.Location
            }, Formatting.Indented);

            var inputFileName = Path.Combine(context.TempDir, Guid.NewGuid() + ".json");
            _logger.Debug("Input file: " + inputFileName);
            // This write happens before the try block, so a failure here reaches the caller as an
            // exception instead of an Aborted result.
            File.WriteAllText(inputFileName, input);

            // Created up front so the catch block has an object to mark as Aborted.
            var result = new ExtProcessOutput<T>();
            try
            {
                using (var process = new Process())
                {
                    var exeFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ExtProcessExeFileName);
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.FileName = exeFile;
                    process.StartInfo.Arguments = inputFileName;

                    var started = DateTime.Now;
                    _logger.Info($"Running external process \"{ExtProcessExeFileName}\" for type {runnerType.FullName}");
                    process.Start();
                    // The child's output is read and dropped, so a child that writes more than the
                    // pipe holds does not block.
                    process.BeginOutputReadLine();

                    // Polls every 100 ms, so cancellation and timeout are noticed only between
                    // sleeps, up to about 100 ms late; both kill the child and throw into the
                    // catch below.
                    while (!process.HasExited)
                    {
                        Thread.Sleep(100);
                        if (context.CancellationToken.IsCancellationRequested)
                        {
                            process.Kill();
                            throw new OperationCanceledException();
                        }
                        if (DateTime.Now.Subtract(started).TotalSeconds >= context.Timeout.TotalSeconds)
                        {
                            process.Kill();
                            throw new TimeoutException();
                        }
                    }
                    _logger.Info("External process successfully finished");

                    // The exit code is never read; the presence of the output file is the only
                    // sign that the child produced a result.
                    if (!File.Exists(outFileName))
                    {
                        throw new FileNotFoundException($"CYMEVIA helper utility {ExtProcessExeFileName} cannot save files to local disk. Please check your AV configuration to ensure that the helper utility has not been blocked");
                    }

                    var resultText = File.ReadAllText(outFileName);
                    // TypeNameHandling.All lets the JSON name the concrete types of the objects
                    // the child wrote, so they are rebuilt as those types.
                    var jsonSetting = new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.All
                    };
                    
                    result = new ExtProcessOutput<T>(JsonConvert.DeserializeObject<ExtProcessOutput<object>>(resultText, jsonSetting));
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including cancellation and timeout, ends here, so
                // callers get an Aborted result with the exception instead of a throw.
                result.Exception = ex;
                result.Result = ExtProcessResult.Aborted;
                _logger.Error("Error when running process \"" + ExtProcessExeFileName + "\" for type " + runnerType.FullName, ex);
            }
            finally
            {
                // Both deletes run on success and failure alike; DeleteFile only logs its own
                // errors, so cleanup cannot replace the returned result.
                DeleteFile(inputFileName);
                DeleteFile(outFileName);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.RunExtProc(\"{runnerType.FullName}\", \"{inputParams?.Count}\", {context.Timeout}), returns {result.Result}");
            return result;
        }

        private void DeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }
            catch (Exception ex)
            {
                _logger.Warn("Cannot delete file " + fileName, ex);
            }
        }
    }
}
