/*
 * Remotable update-cache service. Each public operation first checks the administration state
 * through UpdateServiceObserver. It then queues a submission, returns listing or download
 * information, or reads a block of a cached file. Download adds argument and path checks, so only
 * the file recorded as cached for a uuid can be read, and only within its length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelriLin.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Interface
{
  public class UpdateService : MarshalByRefObject
  {
    /// <summary>
    /// Returns without error only when no relocation is running, caching is on and the cache
    /// location is present. Otherwise it throws the matching exception, so clients can use it to
    /// probe availability.
    /// </summary>
    public void Hello()
    {
      // Relocation is checked first, so during a relocation callers get CachingRelocationException
      // even when caching is also disabled.
      if (UpdateServiceObserver.Instance().IsCachingRelocationInProgress())
        throw new CachingRelocationException();
      if (!UpdateServiceObserver.Instance().IsCachingEnabled())
        throw new CachingDisabledException();
      if (UpdateServiceObserver.Instance().IsCachingLocationNotPresent())
        throw new CachingLocationNotPresentException();
    }

    public void Submit(
      string uuid,
      string url,
      string filename,
      string name,
      string sizeNeededInBytes,
      string kbs,
      string version,
      string architecture,
      string language,
      bool recache,
      bool isPatchFile)
    {
      if (UpdateServiceObserver.Instance().IsCachingRelocationInProgress())
        throw new CachingRelocationException();
      if (!UpdateServiceObserver.Instance().IsCachingEnabled())
        throw new CachingDisabledException();
      if (UpdateServiceObserver.Instance().IsCachingLocationNotPresent())
        throw new CachingLocationNotPresentException();
      SubmissionInfo submissionInfo = new SubmissionInfo(uuid, url, filename, name, sizeNeededInBytes, kbs, version, architecture, language, recache, isPatchFile);
      // The call returns as soon as the entry is queued. AttachUpdateObserver must have been
      // called beforehand, because the queue is reached through UpdateObserver.
      UpdateServiceObserver.Instance().UpdateObserver.SubmissionQueue.Add(submissionInfo);
    }

    public void Submit(string uuid, string url, bool recache, bool isPatchFile)
    {
      // Fills the seven descriptive fields with empty strings and keeps only the uuid, the URL and
      // the two flags.
      this.Submit(uuid, url, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, recache, isPatchFile);
    }

    public List<string> ListAllUpdates()
    {
      if (UpdateServiceObserver.Instance().IsCachingRelocationInProgress())
        throw new CachingRelocationException();
      if (!UpdateServiceObserver.Instance().IsCachingEnabled())
        throw new CachingDisabledException();
      if (UpdateServiceObserver.Instance().IsCachingLocationNotPresent())
        throw new CachingLocationNotPresentException();
      return UpdateServiceObserver.Instance().ListAllUpdates();
    }

    public Dictionary<string, string> DownloadInfo(string uuid)
    {
      if (UpdateServiceObserver.Instance().IsCachingRelocationInProgress())
        throw new CachingRelocationException();
      if (!UpdateServiceObserver.Instance().IsCachingEnabled())
        throw new CachingDisabledException();
      if (UpdateServiceObserver.Instance().IsCachingLocationNotPresent())
        throw new CachingLocationNotPresentException();
      // Download information comes from the observer's UploadInfo, which yields an empty
      // dictionary when no update observer is attached.
      return UpdateServiceObserver.Instance().UploadInfo(uuid);
    }

    public Dictionary<string, string> DownloadInfoByURL(string URL)
    {
      if (UpdateServiceObserver.Instance().IsCachingRelocationInProgress())
        throw new CachingRelocationException();
      if (!UpdateServiceObserver.Instance().IsCachingEnabled())
        throw new CachingDisabledException();
      if (UpdateServiceObserver.Instance().IsCachingLocationNotPresent())
        throw new CachingLocationNotPresentException();
      return UpdateServiceObserver.Instance().UploadInfoByURL(URL);
    }

    public byte[] Download(string uuid, string location, long offset, int size)
    {
      // This check runs before the state checks, so a zero size is rejected even while caching is
      // disabled.
      if (size == 0)
        throw new ArgumentException("Size of block cannot be '0'.");
      if (UpdateServiceObserver.Instance().IsCachingRelocationInProgress())
        throw new CachingRelocationException();
      if (!UpdateServiceObserver.Instance().IsCachingEnabled())
        throw new CachingDisabledException();
      if (UpdateServiceObserver.Instance().IsCachingLocationNotPresent())
        throw new CachingLocationNotPresentException();
      // For this one uuid the request is refused while needed files are being updated. The uuid
      // comparison ignores case.
      if (string.Compare(uuid, "2caf26e1-4cc1-47c3-b6a7-867d9715c77d", StringComparison.OrdinalIgnoreCase) == 0 && UpdateServiceObserver.Instance().IsNeededFilesUpdateInProgress())
        throw new NeededFileIsUpdatingException();
      if (string.IsNullOrEmpty(location))
        throw new InvalidLocationException(location);
      if (!File.Exists(location))
        throw new InvalidLocationException(location);
      // Only the file that the service cached for this uuid is served.
      if (!UpdateServiceObserver.Instance().UploadInfo(uuid).TryGetValue("cachedLocation", out string cachedLocation) || cachedLocation != location)
        throw new InvalidLocationException(location);
      byte[] block;
      // The stream is opened read-only and is closed by the using block before the block is
      // returned.
      using (FileStream fileStream = new FileStream(location, FileMode.Open, FileAccess.Read))
      {
        // Example: a 100-byte file with offset 90 and size 20 needs 110 bytes and throws. Offset
        // 80 with size 20 ends exactly at 100 and is allowed.
        if (fileStream.Length < offset + size)
          throw new ArgumentException(string.Format("Requested block is out of range. FileSize: {0}, offset: {1}, block size: {2}", fileStream.Length, offset, size));
        block = new byte[size];
        fileStream.Seek(offset, SeekOrigin.Begin);
        fileStream.Read(block, 0, size);
      }
      return block;
    }
  }
}
