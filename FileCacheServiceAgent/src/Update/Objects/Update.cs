/*
 * One update entry read from XML. The XML constructor copies the text of each named child element
 * into a string property, using an empty string when the element is absent, and parses
 * DownloadAttempts to an int. The parameterless constructor leaves every property null, for
 * callers that fill the object themselves.
 */
using System.Xml.Linq;

namespace FileCacheServiceAgent.Update.Objects
{
    public class Update
    {
        public string Uuid { get; set; }
        public string Url { get; set; }
        public string Filename { get; set; }
        public string Name { get; set; }
        public string SizeNeededInBytes { get; set; }
        public string KBs { get; set; }
        public string Version { get; set; }
        public string Architecture { get; set; }
        public string Language { get; set; }
        public string CachedDateTime { get; set; }
        public string CachedLocation { get; set; }
        public string SizeInBytes { get; set; }
        public string Checksum { get; set; }
        public string DownloadError { get; set; }
        public int DownloadAttempts { get; set; }

        public Update(XContainer update)
        {
            Uuid = GetElementValue(update, "Uuid");
            Url = GetElementValue(update, "Url");
            Filename = GetElementValue(update, "Filename");
            Name = GetElementValue(update, "Name");
            SizeNeededInBytes = GetElementValue(update, "SizeNeededInBytes");
            KBs = GetElementValue(update, "KBs");
            Version = GetElementValue(update, "Version");
            Architecture = GetElementValue(update, "Architecture");
            Language = GetElementValue(update, "Language");
            CachedDateTime = GetElementValue(update, "CachedDateTime");
            CachedLocation = GetElementValue(update, "CachedLocation");
            SizeInBytes = GetElementValue(update, "SizeInBytes");
            Checksum = GetElementValue(update, "Checksum");
            DownloadError = GetElementValue(update, "DownloadError");

            // GetElementValue returns empty rather than null for a missing element, so TryParse
            // always runs. Empty or non-numeric text leaves downloadAttempts at 0, while "3" gives
            // 3.
            var downloadAttempts = 0;
            if (GetElementValue(update, "DownloadAttempts") != null)
            {
                int.TryParse(GetElementValue(update, "DownloadAttempts"), out downloadAttempts);
            }
            DownloadAttempts = downloadAttempts;
        }

        public Update()
        {
        }

        /// <summary>
        /// Element looks only at direct children by unqualified name, so deeper elements or ones in
        /// an XML namespace are not found. A null container also yields an empty string.
        /// </summary>
        private string GetElementValue(XContainer element, string name)
        {
            if (element == null || element.Element(name) == null)
            {
                return string.Empty;
            }
            return element.Element(name).Value;
        }
    }
}
