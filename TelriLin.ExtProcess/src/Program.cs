/*
 * Runs one job in a separate process, as directed by a JSON input file whose path is the first
 * argument. The input names a runner type and assembly file. The type is loaded and instantiated,
 * and its RunFromExtProcess is called with the input parameters. The data it returns, a result
 * flag and any exception are serialized to the output file named in the input.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TelriLin.Contracts.ExtProcess;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using Newtonsoft.Json;

internal static class GlobalConstants
{
	public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}

namespace TelriLin.ExtProcess
{
	internal static class Program
	{
		private const string FullClassName = "TelriLin.ExtProcess.ExtProcess.Program";

		internal static void Main(string[] args)
		{
			var log = new MspLogT<MspLogTypeExtProcess>();
			log.Debug(string.Format("Enter >>> {0}.RunExtProc({1} args)", FullClassName, args?.Length));

			// Result starts as Error, so it stays Error without any recorded exception when the
			// loaded type does not implement IExtProcessRunner.
			var output = new ExtProcessOutput<object> { Result = ExtProcessResult.Error };

			// Stays empty unless the input was read and parsed, so earlier failures produce no
			// output file, only the console message.
			var outputFileName = string.Empty;

			try
			{
				if (args != null && args.Length > 0)
				{
					var inputFileName = args[0];

					log.Debug($"Reading input from {inputFileName}");
					var json = File.ReadAllText(inputFileName);

					log.Debug("Deserializing input object...");
					var extProcessInput = JsonConvert.DeserializeObject<ExtProcessInput>(json);

					outputFileName = extProcessInput.OutputFile;

					// Type holds "TypeName, AssemblyPath": "My.Runner, C:\r.dll" gives type
					// "My.Runner" and file "C:\r.dll"; text after a second comma is ignored, and a
					// missing second part throws into the catch below.
					var runnerTypeName = extProcessInput.Type.Split(',').First().Trim();
					var runnerAssemblyName = extProcessInput.Type.Split(',').ElementAt(1).Trim();

					log.Debug($"Loading assembly \"{runnerAssemblyName}\"");
					var runnerAssembly = Assembly.LoadFile(runnerAssemblyName);

					log.Debug($"Loading type \"{runnerTypeName}\"");

					if (Activator.CreateInstance(runnerAssembly.GetType(runnerTypeName)) is IExtProcessRunner runner)
					{
						log.Debug(runnerTypeName + ".RunFromExtProcess() starting...");

						output.Data = runner.RunFromExtProcess(extProcessInput.InputParams);

						log.Debug(runnerTypeName + ".RunFromExtProcess() finished");
						output.Result = ExtProcessResult.Success;
					}
				}
				else
				{
					throw new ArgumentException("No arguments passed!", nameof(args));
				}
			}
			catch (Exception exception)
			{
				output.Result = ExtProcessResult.Error;
				output.Exception = exception;

				log.Error("Error in external process", exception);
				Console.WriteLine(exception.Message);
			}

			if (!string.IsNullOrEmpty(outputFileName))
			{
				try
				{
					// TypeNameHandling.All writes .NET type names into the JSON so a reader can
					// restore the concrete Data and Exception types.
					var serializerSettings = new JsonSerializerSettings
					{
						TypeNameHandling = TypeNameHandling.All,
						Formatting = Formatting.Indented
					};

					var json = JsonConvert.SerializeObject(output, serializerSettings);

					log.Debug($"Saving output to {outputFileName}");
					File.WriteAllText(outputFileName, json);
				}
				catch (Exception e)
				{
					// Save failures are only logged; the process still exits normally.
					log.Error($"Error when saving output file {outputFileName}, message: {e.Message}", e);
				}
			}

			log.Debug(string.Format("Exit  <<< {0}.RunExtProc({1} args)", FullClassName, args?.Length));
		}
	}
}
