using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FileCacheServiceAgent.Interface.Client;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using AdministrationClient = FileCacheServiceAgent.Administration.Client.Administration;

namespace FileCache
{
    /// <summary>
    /// Example of the file cache client libraries: has the running service cache a URL,
    /// fetches the cached file into a folder and prints the cache statistics.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: FileCache <url> <destination folder>");
                return 2;
            }
            var administration = new AdministrationClient();
            var updateService = new UpdateService(new MspLogT<MspLogTypeFileCacheServiceAgent>());
            updateService.Hello();
            Console.WriteLine("Cache location: " + administration.GetConfiguration().CacheLocation);

            string uuid = Guid.NewGuid().ToString();
            updateService.Submit(uuid, args[0], false, false);
            Dictionary<string, string> info = updateService.DownloadInfo(uuid);
            for (int i = 0; i < 120 && !(info.TryGetValue("isupdatepresent", out string present) && present == "true"); i++)
            {
                if (info.TryGetValue("downloadFailed", out string failed) && failed == "true")
                {
                    Console.WriteLine("The service could not download " + args[0]);
                    return 1;
                }
                Thread.Sleep(1000);
                info = updateService.DownloadInfo(uuid);
            }
            foreach (KeyValuePair<string, string> item in info)
                Console.WriteLine($"  {item.Key} = {item.Value}");

            string destination = Path.GetFullPath(args[1]);
            DownloadStatus status = updateService.Download(uuid, info["cachedLocation"], Path.GetFileName(new Uri(args[0]).LocalPath),
                long.Parse(info["sizeinbytes"]), info["checksum"], ref destination);
            Console.WriteLine($"Download: {status}, {destination}");

            administration.GetStatistics(out _, out _, out _, out _, out ulong totalFiles, out ulong failedFiles, out ulong usedBytes, out _,
                out ulong allocatedMBs, out _, out _, out _, out _);
            Console.WriteLine($"Cache: {totalFiles} files ({failedFiles} failed), {usedBytes} bytes used of {allocatedMBs} MB");
            return status == DownloadStatus.Success ? 0 : 1;
        }
    }
}
