/*
 * Resolves assemblies the host domain fails to find by loading the same-named DLL from the engine
 * folder. RegisterResolver and UnregisterResolver add and remove the handler on the current
 * domain's AssemblyResolve event, so they are used as a pair. When the current domain does not
 * shadow copy, each requested DLL is copied once into a temp folder and the copy is loaded instead
 * of the engine file.
 */
using System;
using System.IO;
using System.Reflection;

namespace CYMEVIA.Diagnostics.Contract
{
   [Serializable]
   internal class AssemblyResolver
   {
      private readonly string enginePath;
      private readonly IDiagnosticLog log;
      private string tempPath;

      public AssemblyResolver(string enginePath,
         IDiagnosticLog log)
      {
         this.enginePath = enginePath;
         this.log = log;
      }

      /// <summary>
      /// The folder gets a random name on first use and is then reused, so every copy made by one
      /// resolver lands in the same folder.
      /// </summary>
      private string TempPath
      {
         get
         {
            if (string.IsNullOrEmpty(tempPath))
            {
               tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
               if (!Directory.Exists(tempPath))
               {
                  Directory.CreateDirectory(tempPath);
               }

               log.DebugFormat("CreateTemp: {0}", tempPath);
            }

            return tempPath;
         }
      }

      public void RegisterResolver()
      {
         AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
      }

      public void UnregisterResolver()
      {
         AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
      }

      private Assembly CurrentDomain_AssemblyResolve(
         object sender,
         ResolveEventArgs args)
      {
         Assembly assembly = null;
         try
         {
            // A missing or unloadable file yields null, which tells the runtime this handler could
            // not resolve the request.
            assembly = Assembly.LoadFrom(GetAssemblyFilePath(args));
         }
         catch (FileNotFoundException)
         {
         }
         catch (FileLoadException)
         {
         }

         return assembly;
      }

      private string GetAssemblyFilePath(ResolveEventArgs args)
      {
         var assemblyName = new AssemblyName(args.Name).Name;
         var assemblyPath = Path.Combine(enginePath, $"{assemblyName}.dll");
         var path = assemblyPath;
         if (!AppDomain.CurrentDomain.ShadowCopyFiles)
         {
            if (args.RequestingAssembly != null)
            {
               log.DebugFormat(
                  "GetAssemblyFilePath: request from {0} {1}",
                  args.RequestingAssembly.FullName,
                  args.RequestingAssembly.ImageRuntimeVersion);
            }

            path = Path.Combine(TempPath, $"{assemblyName}.dll");
            // An existing copy is reused. If the engine file is missing, nothing is copied, the
            // load of the temp path fails, and the handler returns null.
            if (!File.Exists(path) && File.Exists(assemblyPath))
            {
               log.DebugFormat(
                  "AppDomain.CurrentDomain.ShadowCopyFiles is turned off, manually \"shadow copying\" {0} to {1}",
                  assemblyPath,
                  path);
               File.Copy(
                  assemblyPath,
                  path);
            }
         }

         return path;
      }
   }
}
