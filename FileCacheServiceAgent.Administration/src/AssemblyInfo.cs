using System;
using System.Reflection;

[assembly: AssemblyTitle("FileCacheServiceAgent.Administration")]
[assembly: AssemblyDescription("FileCacheServiceAgent.Administration")]
[assembly: AssemblyVersion("2.3.0.5025")]
[assembly: AssemblyFileVersion("2.3.0.5025")]
[assembly: AssemblyInformationalVersion("2.3.0.5025")]
[assembly: CLSCompliant(false)]
