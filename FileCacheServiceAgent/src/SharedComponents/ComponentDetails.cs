/*
 * Describes a downloadable component that is read from a JSON file. The controller parses the
 * file, rewrites the download URL against the current SIS URL through Update.Utility.AddSisUrl,
 * and attaches the file's FileInfo.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileCacheServiceAgent.SharedComponents
{
    [Serializable]
    public class ComponentDetails
    {
        [JsonProperty(PropertyName = "name")]
        public string Name{ get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "sha256Checksum")]
        public string Sha256Checksum { get; set; }

        [JsonProperty(PropertyName = "esha256Checksum")]
        public string ESha256Checksum { get; set; }

        /// <summary>
        /// The size is kept as the JSON string and is not parsed into a number.
        /// </summary>
        [JsonProperty(PropertyName = "fileSize")]
        public string SizeInBytes { get; set; }

        [JsonProperty(PropertyName = "uri")]
        public string DownloadURL { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        /// <summary>
        /// This is left out of JSON and is set only after reading, pointing at the file the details
        /// came from.
        /// </summary>
        [JsonIgnore]
        public FileInfo FileInfo { get; set; }
    }

    public class ComponentDetailsController
    {
        internal static ComponentDetails GetComponentDetails(string detailsXml, string sisUrl)
        {
            // When the file is missing, Read returns null and the next line throws.
            // SharedComponentClient.GetComponentDetails catches that exception and logs it.
            var details = Read(detailsXml);
            //Update the DownloadURL with the current sisUrl
            details.DownloadURL = Update.Utility.AddSisUrl(details.DownloadURL, sisUrl);
            details.FileInfo = new FileInfo(detailsXml);

            return details;
        }

        private static ComponentDetails Read(string filename)
        {
            // The file content is parsed as JSON, whatever the parameter name suggests.
            return File.Exists(filename) ? JsonConvert.DeserializeObject<ComponentDetails>(File.ReadAllText(filename)) : null;
        }
    }
}
