namespace PSLogging
{
    /// <summary>
    /// Folder the engine's logs go to; null means the Automation Manager logs folder.
    /// </summary>
    public static class FileUtils
    {
        public static string LogPath { get; set; }
    }
}
