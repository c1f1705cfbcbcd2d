using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using CYMEVIA.Diagnostics.Contract;

/// <summary>
/// Drives the diagnostics engine folder that CYMEVIA.Diagnostics builds through ContractFactory:
/// Diagnostics.exe ENGINE_FOLDER [ZIP_FILE] [DAYS]
/// </summary>
internal static class Program
{
	private sealed class ConsoleLog : IDiagnosticLog
	{
		public void Debug(object message) { Console.WriteLine(message); }
		public void DebugFormat(string format, params object[] args) { Console.WriteLine(format, args); }
		public void Error(Exception e) { Console.Error.WriteLine(e); }
	}

	private static int Main(string[] args)
	{
		var enginePath = Path.GetFullPath(args.Length > 0 ? args[0] : "CYMEVIA.Diagnostics/bin/Debug/net48");
		using (var contract = ContractFactory.Create(enginePath, new ConsoleLog()))
		{
			if (contract == null)
			{
				Console.Error.WriteLine("No engine folder at " + enginePath);
				return 1;
			}

			foreach (var option in contract.GetDataCollectionOptions())
			{
				Console.WriteLine("Group: " + option.Name);
				option.Tasks.ForEach(t => Console.WriteLine("  Task: {0} [{1}]", t.Name, string.Join(", ", t.Categories)));
			}

			contract.RunDiagnostics(new ExecutionParameters
			{
				ZipFilePath = args.Length > 1 ? Path.GetFullPath(args[1]) : null,
				IgnoreFilesOlderThanDays = args.Length > 2 ? int.Parse(args[2]) : 5
			});
			var progress = contract.GetProgress();
			for (var i = 0; i < 600 && progress.State == DiagnosticsState.Running; i++)
			{
				Console.WriteLine("{0}: {1} of {2} tasks", progress.State, progress.CompletedTaskCount, progress.TotalTaskCount);
				Thread.Sleep(100);
			}

			Console.WriteLine("State: " + progress.State);
			if (progress.State != DiagnosticsState.Finished)
			{
				return 1;
			}

			Console.WriteLine("Zip: " + contract.GetDiagnosticsResult());
			using (var zip = ZipFile.OpenRead(contract.GetDiagnosticsResult()))
			{
				foreach (var entry in zip.Entries)
				{
					Console.WriteLine("  {0} ({1} bytes)", entry.FullName, entry.Length);
				}
			}
		}

		return 0;
	}
}
