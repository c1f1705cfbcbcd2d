using System;
using System.Diagnostics;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.WindowsService;

namespace TelriLin.WindowsService
{
  public class WindowsServiceHelper : IWindowsServiceHelper
  {
    private readonly IMspLog _logger;

    private const string FullClassName = "TelriLin.WindowsService.WindowsServiceHelper";
    public WindowsServiceHelper(IMspLogT<MspLogTypeWindowsServiceHelper> logger)
    {
      _logger = logger;
    }

    public void Install(string[] args)
    {
      // A null argument array installs nothing.
      if (args != null)
        ManagedInstallerClass.InstallHelper(args);
    }

    public int StartProcess(Process process)
    {
      // Redirecting standard output requires UseShellExecute to be false.
      process.StartInfo.UseShellExecute = false;
      process.StartInfo.RedirectStandardOutput = true;
      process.Start();
      // Reading all output before waiting avoids a deadlock: the child can block on a full stdout
      // pipe while this thread waits for it to exit.
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      _logger.Debug(output);
      return process.ExitCode;
    }

    public void Run(ServiceBase[] services)
    {
      ServiceBase.Run(services);
    }

    public void WaitForConsole(IServiceThread serviceThread)
    {
      _logger.Debug("Enter >>> " + FullClassName + ".WaitForConsole(\"" + serviceThread.GetType().FullName + "\")");
      try
      {
        // Without a console (input redirected) Mono's ReadKey returns at once instead of throwing
        // as .NET does, so this takes the wait-without-console path below itself.
        if (Console.IsInputRedirected)
          throw new InvalidOperationException("No console to read keys from.");
        Console.WriteLine(@"Press ESC to stop the program." + "\n" + @"Press 'p' to start a poll for commands." + "\n");
        ConsoleKey consoleKey;
        do
        {
          consoleKey = Console.ReadKey().Key;
          // Escape stops the loop and is never passed to the worker.
          if (consoleKey != ConsoleKey.Escape)
          {
            serviceThread.OnConsoleKeyPressed(consoleKey);
          }
        }
        while (!ServiceBaseWithThreads.ExitCleanlyFromDebugMode && consoleKey != ConsoleKey.Escape);
      }
      catch (InvalidOperationException)
      {
        do
        {
          Thread.Sleep(100);
        }
        while (!ServiceBaseWithThreads.ExitCleanlyFromDebugMode);
      }
      _logger.Debug("Exit  <<< " + FullClassName + ".WaitForConsole(\"" + serviceThread.GetType().FullName + "\")");
    }

    public int CurrentProcessRunningCount()
    {
      // The count includes this process, so it is at least 1 when the name lookup succeeds.
      Process[] processesArray = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
      _logger.Debug(processesArray.Length + " copy(s) of our process are currently running.");
      return processesArray.Length;
    }
  }
}
