// Stand-in for the probe cache service client library (NUSClientPublic), which is not available.
// It reaches a file cache service acting as the probe through .NET Remoting over TCP
// (tcp://ip:port/Interface) and downloads cached files from it in blocks with a hash check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using FileCacheServiceAgent.Interface;
using RemoteUpdateService = FileCacheServiceAgent.Interface.UpdateService;

namespace NUSClientPublic
{
    public class UpdateService : IUpdateService
    {
        private const int BlockSize = 256 * 1024;
        private readonly RemoteUpdateService _remoteService;

        /// <summary>
        /// The appliance id names the probe; the probe here is reached by its address alone.
        /// </summary>
        public string ApplianceId { get; }

        public UpdateService(IPAddress ip, int port, string applianceId)
        {
            ApplianceId = applianceId;
            _remoteService = (RemoteUpdateService)Activator.GetObject(typeof(RemoteUpdateService), $"tcp://{ip}:{port}/Interface");
        }

        public void Hello() => _remoteService.Hello();

        public void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache)
        {
            _remoteService.Submit(uuid, url, filename, name, sizeNeededInBytes, kbs, version, architecture, language, recache, false);
        }

        public Dictionary<string, string> DownloadInfo(string uuid) => _remoteService.DownloadInfo(uuid);

        /// <summary>
        /// Downloads the file into the folder destination, which then holds the file's full path.
        /// </summary>
        public DownloadStatus Download(string uuid, string location, string filename, long fileSize, string checksum, ref string destination)
        {
            if (!Directory.Exists(destination))
                return DownloadStatus.E_FILESYSTEM_ERROR;
            destination = Path.Combine(destination, filename);
            string tmp = destination + ".tmp";
            try
            {
                using (var stream = new FileStream(tmp, FileMode.Create))
                {
                    for (long offset = 0; offset < fileSize; offset += BlockSize)
                    {
                        byte[] block = _remoteService.Download(uuid, location, offset, (int)Math.Min(BlockSize, fileSize - offset));
                        stream.Write(block, 0, block.Length);
                    }
                }
                if (!string.IsNullOrEmpty(checksum) && checksum != Hash(SHA1.Create(), tmp) && checksum != Hash(MD5.Create(), tmp))
                {
                    File.Delete(tmp);
                    return DownloadStatus.E_HASH_CHECK_FAILED_ERROR;
                }
                if (File.Exists(destination))
                    File.Delete(destination);
                File.Move(tmp, destination);
                return DownloadStatus.E_SUCCEED;
            }
            catch (InvalidLocationException)
            {
                return DownloadStatus.E_CACHE_MISS;
            }
            catch (IOException)
            {
                return DownloadStatus.E_FILESYSTEM_ERROR;
            }
            catch (Exception)
            {
                return DownloadStatus.E_SERVICE_ERROR;
            }
            finally
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
        }

        private static string Hash(HashAlgorithm algorithm, string path)
        {
            using (algorithm)
            using (var file = File.OpenRead(path))
                return string.Concat(algorithm.ComputeHash(file).Select(b => b.ToString("x2")));
        }
    }
}
