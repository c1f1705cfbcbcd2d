/*
 * Singleton facade between UpdateService and two statically attached observers. The update
 * observer supplies the update list, the download information and the submission queue, and the
 * administration observer answers the state questions. Each query falls back to a neutral value
 * when its observer is absent: an empty list or dictionary, or false for the state flags. The
 * attach methods can be called at any time and replace the observer for all callers.
 */
using System.Collections.Generic;
using TelriLin.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Interface
{
  public class UpdateServiceObserver
  {
    private static UpdateServiceObserver _instance;
    private static IUpdateObserver _updateObserver;
    private static IPublicAdministrationObserver _administrationObserver;

    public static UpdateServiceObserver Instance() => UpdateServiceObserver._instance ?? (UpdateServiceObserver._instance = new UpdateServiceObserver());

    public static void AttachUpdateObserver(IUpdateObserver observer) => UpdateServiceObserver._updateObserver = observer;

    public static void AttachAdministrationObserver(IPublicAdministrationObserver observer)
    {
      UpdateServiceObserver._administrationObserver = observer;
    }

    /// <summary>
    /// Returns the attached update observer as it is, so this is null until AttachUpdateObserver
    /// runs. UpdateService.Submit uses it directly.
    /// </summary>
    public IUpdateObserver UpdateObserver => UpdateServiceObserver._updateObserver;

    public List<string> ListAllUpdates()
    {
      return UpdateServiceObserver._updateObserver != null ? UpdateServiceObserver._updateObserver.ListAllUpdates() : new List<string>();
    }

    public Dictionary<string, string> UploadInfo(string uuid)
    {
      if (UpdateServiceObserver._updateObserver != null)
        return UpdateServiceObserver._updateObserver.UploadInfo(uuid);
      return new Dictionary<string, string>();
    }

    public Dictionary<string, string> UploadInfoByURL(string URL)
    {
      if (UpdateServiceObserver._updateObserver != null)
        return UpdateServiceObserver._updateObserver.UploadInfoByURL(URL);
      return new Dictionary<string, string>();
    }

    public bool IsCachingEnabled()
    {
      // With no administration observer attached this returns false, which makes every guarded
      // UpdateService method throw CachingDisabledException.
      return UpdateServiceObserver._administrationObserver != null && UpdateServiceObserver._administrationObserver.IsCachingEnabled();
    }

    public bool IsCachingRelocationInProgress()
    {
      return UpdateServiceObserver._administrationObserver != null && UpdateServiceObserver._administrationObserver.IsCachingRelocationInProgress();
    }

    public bool IsNeededFilesUpdateInProgress()
    {
      return UpdateServiceObserver._administrationObserver != null && UpdateServiceObserver._administrationObserver.IsNeededFilesUpdateInProgress();
    }

    public bool IsCachingLocationNotPresent()
    {
      // This wraps the administration observer's IsCacheLocationNotPresent and returns false when
      // no administration observer is attached.
      return UpdateServiceObserver._administrationObserver != null && UpdateServiceObserver._administrationObserver.IsCacheLocationNotPresent();
    }

    private UpdateServiceObserver()
    {
    }
  }
}
