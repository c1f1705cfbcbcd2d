/*
 * Builds a DiagnosticsContract by starting the diagnostics engine in its own application domain.
 * The single-argument overload reads the install folder from the 32-bit LocalMachine registry
 * view. Both overloads return null when the executable or folder is absent. Creation registers an
 * assembly resolver on the host domain, creates a shadow-copying domain rooted at the engine
 * folder, and unwraps a remote instance of the entry type. The contract takes the resolver and
 * domain and releases them on dispose; if any step throws, they are released here instead.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace CYMEVIA.Diagnostics.Contract
{
   public static class ContractFactory
   {
      private const string EntryAssemblyName = "CYMEVIA.Diagnostics.exe";
      private const string EntryTypeName = "CYMEVIA.Diagnostics.InternalDiagnosticsContract";

      public static DiagnosticsContract Create(IDiagnosticLog log)
      {
         var installedExePath = GetInstalledExePath();
         if (!File.Exists(installedExePath))
         {
            // This is also reached when no registry key exists, since a null path never counts as
            // an existing file.
            return null;
         }

         return Create(
            Path.GetDirectoryName(installedExePath),
            log);
      }

      public static DiagnosticsContract Create(
         string enginePath,
         IDiagnosticLog log)
      {
         DiagnosticsContract instance = null;
         if (Directory.Exists(enginePath))
         {
            instance = CreateDiagnosticsContract(enginePath, log);
            // The contract passes EnginePath to every proxy call.
            instance.EnginePath = enginePath;
         }

         return instance;
      }

      private static string GetInstalledExePath()
      {
         // Open the 32bit view of the registry
         using (
            RegistryKey hklmRegistry = RegistryKey.OpenBaseKey(
               RegistryHive.LocalMachine,
               RegistryView.Registry32))
         {
            // Attempt to get the registry key
            using (RegistryKey coreKey = hklmRegistry.OpenSubKey(@"SOFTWARE\TelriLin\Orion\Core"))
            {
               if (coreKey != null)
               {
                  return Path.Combine(
                     coreKey.GetValue("InstallPath") as string,
                     EntryAssemblyName);
               }
            }
         }

         return null;
      }

      private static DiagnosticsContract CreateDiagnosticsContract(
         string enginePath,
         IDiagnosticLog log)
      {
         AssemblyResolver resolver = null;
         AppDomain domain = null;
         try
         {
            log.DebugFormat(
               "Creating Diagnostics domain for path {0}",
               enginePath);
            resolver = new AssemblyResolver(enginePath, log);
            // The resolver is registered before the domain and proxy exist, so the host can find
            // engine assemblies it needs while unwrapping the remote type.
            resolver.RegisterResolver();
            domain = CreateDomain(enginePath);

            log.Debug("Creating Diagnostics proxy.");
            var entryAssemblyPath = Path.Combine(
               enginePath,
               EntryAssemblyName);
            var proxy =
               domain.CreateInstanceFromAndUnwrap(
                  entryAssemblyPath,
                  EntryTypeName) as IInternalDiagnosticsContract;

            log.Debug("Diagnostics proxy created.");
            return new DiagnosticsContract(proxy, domain, resolver, log);
         }
         catch (Exception e)
         {
            log.Debug($"Creating Diagnostics domain failed. Exception: {e}");
            // Only what was acquired before the failure is released, and the exception still
            // reaches the caller.
            resolver?.UnregisterResolver();
            if (domain != null)
            {
               AppDomain.Unload(domain);
            }

            throw;
         }
      }

      private static AppDomain CreateDomain(string enginePath)
      {
         // Shadow copying makes the new domain load copies of the engine DLLs rather than the
         // files in the engine folder.
         var domainSetup = new AppDomainSetup
         {
            ApplicationBase = enginePath,
            ShadowCopyFiles = "true"
         };
         var configFile = Path.Combine(enginePath, "CYMEVIA.Diagnostics.exe.config");
         if (File.Exists(configFile))
         {
            domainSetup.ConfigurationFile = configFile;
         }

         return AppDomain.CreateDomain("domain-Diagnostics", null, domainSetup);
      }
   }
}
