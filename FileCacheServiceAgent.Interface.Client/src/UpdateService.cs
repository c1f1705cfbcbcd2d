/*
 * Wraps the remote update service at the Interface URI, passing most calls straight through and
 * adding a client-side file download. Download builds the destination path, then
 * DownloadFileInBlocks pulls the file through DownloadInternal in pieces of about a quarter
 * megabyte into a .tmp file. The file is moved into place only if every block succeeded. Remote
 * exceptions map to DownloadStatus values, and a failure removes the temp file and any leftover
 * destination. When a checksum is supplied, the finished file is compared first as a lowercase hex
 * SHA1 and then as MD5, and it is deleted if neither matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.FileCacheServiceAgent;
using System.Security.Cryptography;
using System.IO;

namespace FileCacheServiceAgent.Interface.Client
{
    public class UpdateService : BaseService<FileCacheServiceAgent.Interface.UpdateService>, IUpdateService
    {
        protected override string ObjectUri
        {
            get { return "Interface"; }
        }

        public UpdateService(IMspLog logger): base(logger) {}

        #region Implementation of IUpdateService

        /// <summary>
        /// The base constructor already rejects a default proxy; each forwarding method repeats the
        /// null check before making its remote call.
        /// </summary>
        public void Hello()
        {
            if (_remoteService == null)
            {
                throw new ArgumentNullException("Could not get object of type " + typeof (FileCacheServiceAgent.Interface.UpdateService));
            }
            _remoteService.Hello();
        }

        public void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache, bool isPatchFile)
        {
            if (_remoteService == null)
            {
                throw new ArgumentNullException("Could not get object of type " + typeof(FileCacheServiceAgent.Interface.UpdateService));
            }
            _remoteService.Submit(uuid, url, filename, name, sizeNeededInBytes, kbs, version, architecture, language, recache, isPatchFile);
        }

        public List<String> ListAllUpdates()
        {
            if (_remoteService == null)
            {
                throw new ArgumentNullException("Could not get object of type " + typeof(FileCacheServiceAgent.Interface.UpdateService));
            }
            return _remoteService.ListAllUpdates();
        }

        public Dictionary<string, string> DownloadInfo(string uuid)
        {
            if (_remoteService == null)
            {
                throw new ArgumentNullException("Could not get object of type " + typeof(FileCacheServiceAgent.Interface.UpdateService));
            }
            return _remoteService.DownloadInfo(uuid);
        }

        public Dictionary<string, string> DownloadInfoByURL(string URL)
        {
            if (_remoteService == null)
            {
                throw new ArgumentNullException("Could not get object of type " + typeof(FileCacheServiceAgent.Interface.UpdateService));
            }
            return _remoteService.DownloadInfoByURL(URL);
        }

        /// <summary>
        /// This overload verifies the finished file against checksum; the overload below passes an
        /// empty checksum with checking turned off, so nothing is compared.
        /// </summary>
        public DownloadStatus Download(string uuid, string location, string filename, long fileSize, string checksum, ref string destination)
        {
            return DownloadStub(uuid, location, filename, fileSize, checksum, true, ref destination);
        }

        public DownloadStatus Download(string uuid, string location, string filename, long fileSize, ref string destination)
        {
            return DownloadStub(uuid, location, filename, fileSize, string.Empty, false, ref destination);
        }
        public void Submit(string uuid, string url, bool recache, bool isPatchFile)
        {
            if (_remoteService == null)
            {
                throw new ArgumentNullException("Could not get object of type " + typeof(FileCacheServiceAgent.Interface.UpdateService));
            }
            _remoteService.Submit(uuid, url, recache, isPatchFile);
        }

        /// <summary>
        /// destination comes in as a directory and is rewritten to the full file path, so C:\cache
        /// with a.msi becomes C:\cache\a.msi, and the caller keeps that path even if the download
        /// then fails. A missing directory returns InvalidDirectory before destination is changed.
        /// </summary>
        private DownloadStatus DownloadStub(string uuid, string location, string filename, long fileSize, string checksum,
            bool checksumCheck, ref string destination)
        {
            if (!Directory.Exists(destination))
            {
                _logger.Debug("DownloadFileInBlocks destination doesn't exist:" + destination);
                return DownloadStatus.InvalidDirectory;
            }
            destination = destination + "\\" + filename;
            // (1024 * 1024) / 4 gives 262144 bytes per remote request.
            var status = DownloadFileInBlocks(uuid, location, destination, (1024 * 1024)/4, fileSize);
            _logger.Debug("DownloadFileInBlocks Status:" + status.ToString() + " File location [" + location + "] destination [" + destination + "]");
            if (status != DownloadStatus.Success)
            {
                return status;
            }
            // The file is checked again before hashing, because the hash helpers cannot read a
            // file that is not there.
            if (!File.Exists(destination))
            {
                _logger.Error("File download failed. Cannot do checksum. File location:[" + location + "] destination [" + destination + "]");
                return DownloadStatus.Fail;
            }
            if (checksumCheck)
            {
                // Both hash helpers produce lowercase hex and CompareOrdinal is case-sensitive, so
                // an expected checksum written in uppercase never matches.
                string downloadedFileChecksum = GetSHA1HashFromFile(destination);
                if (string.CompareOrdinal(checksum, downloadedFileChecksum) != 0)
                {
                    _logger.Error("DownloadFileInBlocks SHA1 Checksum does not match:(downloadedFileChecksum,checksum)" +
                                  downloadedFileChecksum + "," + checksum);
                    // The expected value may be in either hash form, so a SHA1 mismatch falls
                    // through to an MD5 comparison before the file is judged bad.
                    _logger.Debug("Compare MD5 checksum.");
                    downloadedFileChecksum = GetMD5HashFromFile(destination);
                    if (string.CompareOrdinal(checksum, downloadedFileChecksum) != 0)
                    {
                        _logger.Error("DownloadFileInBlocks MD5 Checksum does not match:(downloadedFileChecksum,checksum)" +
                              downloadedFileChecksum + "," + checksum);
                        // A failed delete is only logged; the result is still
                        // DownloadHashCheckFailed.
                        try
                        {
                            _logger.Error("Failed both MD5 and SHA1 Checksum so deleting file." + destination);
                            File.Delete(destination);
                        }
                        catch (Exception deleteException)
                        {
                            _logger.Error("Failed to delete file. Exception. " + deleteException);
                        }
                        return DownloadStatus.DownloadHashCheckFailed;
                    }
                    else
                    {
                        _logger.Debug("DownloadFileInBlocks MD5 Checksum match:(downloadedFileChecksum,checksum)" +
                              downloadedFileChecksum + "," + checksum);
                    }
                }
            }
            _logger.Debug("Download completed successfully. ");
            return DownloadStatus.Success;
        }

        /// <summary>
        /// Being static, this lock serializes replacing and deleting final destination files across
        /// every UpdateService instance in the process; writing the temp file is not locked.
        /// </summary>
        private static readonly object _destinationFileLock = new object();

        /// <summary>
        /// Writes fileSize bytes to destination plus .tmp in blockSize pieces and returns Success
        /// only if every piece arrived and the move into place worked. A fileSize of zero or less
        /// skips the loop and moves an empty file into place.
        /// </summary>
        private DownloadStatus DownloadFileInBlocks(string uuid, string location, string destination, int blockSize, long fileSize)
        {
            var downloadStatus = DownloadStatus.Success;

            FileInfo tempFile;
            try
            {
                var tmp = destination + ".tmp";
                // A stale .tmp from an earlier attempt is removed first; if that fails, the method
                // stops before anything is written.
                if (!SafeDelete(tmp))
                {
                    _logger.Error("UpdateService.DownloadFileInBlocks => Could not initialize temp file " + tmp + " - file already exists and cannot be deleted.");
                    return DownloadStatus.Fail;
                }
                tempFile = new FileInfo(tmp);
            }
            catch (Exception e)
            {
                _logger.Error("UpdateService.DownloadFileInBlocks => Could not initialize temp file. " + e.Message, e);
                return DownloadStatus.Fail;
            }

            // FileMode.Create truncates any temp file that appeared after the delete above.
            using (var tempFileStream = new FileStream(tempFile.FullName, FileMode.Create))
            {
                // Each request asks for the smaller of blockSize and the bytes left. For example,
                // fileSize 600000 with blockSize 262144 gives requests of 262144, 262144 and 75712
                // at offsets 0, 262144 and 524288.
                for (long positionInFile = 0; positionInFile < fileSize; )
                {
                    // Download a sized block
                    int blockDownloadSize = (int)Math.Min(blockSize, fileSize - positionInFile);
                    byte[] bytes;
                    try
                    {
                        bytes = DownloadInternal(uuid, location, positionInFile, blockDownloadSize);
                    }
                    catch (CachingRelocationException)
                    {
                        // Each known remote exception ends the loop with its own status, and the
                        // partial temp file is deleted after the using block.
                        downloadStatus = DownloadStatus.UrlNoLongerAvailable;
                        break;
                    }
                    catch (NeededFileIsUpdatingException)
                    {
                        downloadStatus = DownloadStatus.AgentBusy;
                        break;
                    }
                    catch (InvalidLocationException)
                    {
                        downloadStatus = DownloadStatus.InvalidLocation;
                        break;
                    }
                    catch (CachingLocationNotPresentException)
                    {
                        downloadStatus = DownloadStatus.CachingLocationNotPresent;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Handles service death mid-package
                        downloadStatus = DownloadStatus.Fail;
                        _logger.ErrorFormat("NUSClientPublic:UpdateService.DownloadFileInBlocks ({0}/{1}/{2}): {3}", fileSize, positionInFile, blockDownloadSize, ex.ToString());
                        break;
                    }

                    // The position advances by the requested block size; bytes.Length is used only
                    // for the write.
                    tempFileStream.Write(bytes, 0, bytes.Length);
                    positionInFile += blockDownloadSize;
                }

                // Only copy completed downloads to the final destination
                if (downloadStatus == DownloadStatus.Success)
                {
                    // The stream is disposed here so its handle is released before File.Move; the
                    // later Dispose by the using block does nothing further.
                    tempFileStream.Flush();
                    tempFileStream.Dispose();
                    try
                    {
                        lock (_destinationFileLock)
                        {
                            // An existing destination is deleted first because File.Move does not
                            // overwrite.
                            if (SafeDelete(destination))
                            {
                                // Copy to final destination
                                File.Move(tempFile.FullName, destination);
                            }
                            else
                            {
                                // The destination file is in use
                                _logger.Error("UpdateService.DownloadFileInBlocks => The destination file " + destination + " already exists and cannot be deleted!");
                                // The existing destination is left in place; the default branch
                                // below does not delete it for this status.
                                downloadStatus = DownloadStatus.DestinationFileAlreadyExists;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This path deletes the temp file itself and returns early, skipping the
                        // cleanup below.
                        _logger.Error(string.Format("UpdateService.DownloadFileInBlocks => Copying temp file failed {0} ==> {1}. {2}", tempFile.FullName, destination, ex));
                        SafeDelete(tempFile.FullName);
                        return DownloadStatus.Fail;
                    }
                }
            }
            // After a successful move the temp path no longer exists, so this only clears partial
            // data left by a failure.
            SafeDelete(tempFile.FullName);
            switch (downloadStatus)
            {
                case DownloadStatus.Success:
                case DownloadStatus.DestinationFileAlreadyExists:
                    break;
                // The destination is removed for every remaining failure status, taking the same
                // lock used when it is replaced.
                default:
                    // If we didn't successfully copy to the final destination then delete it.
                    // The destination file should be deleted even if it was opened by another thread.
                    if (File.Exists(destination))
                    {
                        try
                        {
                            lock (_destinationFileLock)
                            {
                                File.Delete(destination);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorFormat("UpdateService.DownloadFileInBlocks => Could not delete downloaded temp file '{0}'. {1}", destination, ex.ToString());
                        }
                    }
                    break;
            }
            return downloadStatus;
        }

        /// <summary>
        /// Returns true when the file did not exist or was deleted, and false when deletion threw;
        /// no exception escapes.
        /// </summary>
        private bool SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch
            {
                _logger.Warn("SafeDelete failed for file " + path);
            }
            return false;
        }

        /// <summary>
        /// Fetches size bytes starting at offset; any exception from the remote call reaches
        /// DownloadFileInBlocks, which turns it into a status.
        /// </summary>
        private byte[] DownloadInternal(string uuid, string location, long offset, int size)
        {
            if (_remoteService == null)
            {
                throw new ArgumentNullException("Could not get object of type " + typeof(FileCacheServiceAgent.Interface.UpdateService));
            }
            return _remoteService.Download(uuid, location, offset, size);
        }

        /// <summary>
        /// Reads the whole file and returns its MD5 as lowercase hex, two characters per byte. On
        /// any error it logs and returns an empty string, so only an empty expected checksum could
        /// match.
        /// </summary>
        private string GetMD5HashFromFile(string filename)
        {
            try
            {
                var file = new FileStream(filename, FileMode.Open);
                var MD5 = new MD5CryptoServiceProvider();
                var retVal = MD5.ComputeHash(file);
                file.Close();
                var sb = new StringBuilder();
                for (var i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error("GetMD5HashFromFile => Error: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Works like GetMD5HashFromFile but with SHA1, producing 40 hex characters for a readable
        /// file.
        /// </summary>
        private string GetSHA1HashFromFile(string filename)
        {
            try
            {
                var file = new FileStream(filename, FileMode.Open);
                var SHA1 = new SHA1CryptoServiceProvider();
                var retVal = SHA1.ComputeHash(file);
                file.Close();
                var sb = new StringBuilder();
                for (var i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error("GetSHA1HashFromFile => Error: " + ex.Message);
            }
            return "";
        }
        #endregion
    }
}
