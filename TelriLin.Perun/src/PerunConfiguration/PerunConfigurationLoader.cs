/*
 * Produces the Perun configuration in three steps. First it makes sure an XML config file exists
 * under the common application data folder, writing an embedded default if it does not. It then
 * deserializes that file and overlays AWS queue, topic, region and credential values from a
 * password-protected zip of JSON metadata. The zip is cached on disk and is only downloaded again
 * when its last write time is older than the configured maximum age. A failure to create or read
 * the config is logged and rethrown, while a failed download or unzip is logged and leaves the XML
 * values in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.Logging;
using TelriLin.Common.Utility;
using Newtonsoft.Json;

namespace TelriLin.Perun.PerunConfiguration
{
    public class PerunConfigurationLoader : IPerunConfigurationLoader
    {
        private readonly IMspLogT<MspLogTypePerun> _logger;
        private readonly IDownloadUtility _downloadUtility;
        private readonly IFileIoUtility _fileIoUtility;

        private readonly string ClassName = "PerunConfigurationLoader";

        /// <summary>
        /// Cached metadata zip; its last write time is the only record of when it was last
        /// downloaded.
        /// </summary>
        private readonly string PerunMetadataFile =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"TelriLin\Perun\temp", @"PerunMetadata.zip");

        private readonly string ConfigDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"TelriLin\Perun\config");

        private readonly string ConfigFile = "Perun.config";

        public PerunConfigurationLoader(IMspLogT<MspLogTypePerun> logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
        {
            _logger = logger;
            _downloadUtility = downloadUtility;
            _fileIoUtility = fileIoUtility;
        }

        /// <summary>
        /// Returns the deserialized configuration after the metadata overlay, or throws if the
        /// config file cannot be created or read.
        /// </summary>
        public PerunConfiguration LoadConfiguration()
        {
            var configFileName = Path.Combine(ConfigDir, ConfigFile);
            if (!File.Exists(configFileName))
            {
                var exceptionString = $"config file wasn't found [{configFileName}]";
                _logger.Trace($"{ClassName}.LoadConfiguration => {exceptionString}");
                // Written before the read below so the read has a file to open; if writing fails,
                // the exception propagates from here.
                CreateDefaultConfiguration();
            }

            // The XML root element is expected to be named Configuration, not after the class.
            var configSerializer = XmlSerializerStore.Get(typeof(PerunConfiguration), new XmlRootAttribute("Configuration"));

            try
            {
                using (var fileStream = new FileStream(configFileName, FileMode.Open, FileAccess.Read))
                {
                    var config = configSerializer.Deserialize(fileStream) as PerunConfiguration;
                    // Runs inside the try, so a failure while unzipping or parsing the metadata
                    // JSON is also logged as a deserialization failure and rethrown.
                    LoadConfigurationFromPerunMetadata(config);

                    return config;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.Load => couldn't deserialize config. " + ex);
                throw;
            }
        }

        /// <summary>
        /// Overwrites the AWS fields of config in place only when a current metadata zip is
        /// available and unzips to content; otherwise config keeps whatever the XML held.
        /// </summary>
        private void LoadConfigurationFromPerunMetadata(PerunConfiguration config)
        {
            if (DownloadPerunMetadataIfNeeded(config.PerunMetadataUrl, config.MaxAgeOfPerunMetadataInMinutes))
            {
                _logger.Debug(ClassName + ".LoadConfigurationFromPerunMetadata => Unzipping " + PerunMetadataFile + "...");
                using (var decompressedFile = _fileIoUtility.UnCompressFileFromZipWithPassword(PerunMetadataFile, "perunMetadata", GetKey(new[]
                {
                    0
                })))
                {
                    if (decompressedFile != null)
                    {
                        // Bytes are read as ASCII, so any non-ASCII character in the JSON becomes
                        // a question mark before parsing.
                        var perunMetadata = JsonConvert.DeserializeObject<PerunMetadataConfiguration>(Encoding.ASCII.GetString(decompressedFile.ToArray()));

                        // Threshold from the metadata is not copied; only these seven values
                        // replace the XML ones.
                        config.SqsQueueName = perunMetadata.Configuration.SqsQueueName;
                        config.SnsTopicArn = perunMetadata.Configuration.SnsTopicArn;
                        config.AWSRegion = perunMetadata.Configuration.AWSRegion;
                        config.SessionToken = perunMetadata.Credentials.SessionToken;
                        config.AccessKey = perunMetadata.Credentials.AccessKey;
                        config.SecretKey = perunMetadata.Credentials.SecretKey;
                        config.Expiration = perunMetadata.Credentials.Expiration;
                    }
                    else
                    {
                        _logger.Error(ClassName + ".LoadConfigurationFromPerunMetadata => Cannot unzip file " + PerunMetadataFile);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a string from ints. Each value's bytes from BitConverter are reversed, so on a
        /// little-endian machine each int contributes four bytes, most significant first. The bytes
        /// are concatenated, read as ASCII, and trailing whitespace is trimmed.
        /// </summary>
        private static string GetKey(int[] key)
        {
            var output = new byte[key.Length * 4];
            for (var i = 0; i < key.Length; i++)
            {
                System.Array.Copy(BitConverter.GetBytes(key[i]).Reverse().ToArray(), 0, output, i * 4, 4);
            }

            return Encoding.ASCII.GetString(output).TrimEnd();
        }

        /// <summary>
        /// Returns true when the cached zip is recent enough or a fresh download succeeded, and
        /// false only when a download was needed and failed. Age is truncated to whole minutes:
        /// with a maximum of 30, a file 30.9 minutes old counts as 30 and is kept, while one 31
        /// minutes old is downloaded again.
        /// </summary>
        private bool DownloadPerunMetadataIfNeeded(string perunMetadataUrl, int maxAgeOfPerunMetadataInMinutes)
        {
            var download = true;

            if (File.Exists(PerunMetadataFile))
            {
                var perunMetadataFile = new FileInfo(PerunMetadataFile);
                var numberOfMinutesFromLastDownload = (int)DateTime.UtcNow.Subtract(perunMetadataFile.LastWriteTimeUtc).TotalMinutes;

                if (numberOfMinutesFromLastDownload > maxAgeOfPerunMetadataInMinutes)
                {
                    _logger.Debug($"{ClassName}.DownloadPerunMetadataIfNeeded => {PerunMetadataFile} is {numberOfMinutesFromLastDownload} minutes old (max is {maxAgeOfPerunMetadataInMinutes} minutes), downloading.");
                }
                else
                {
                    _logger.Info($"{ClassName}.DownloadPerunMetadataIfNeeded => {PerunMetadataFile} is {numberOfMinutesFromLastDownload} minutes old (max is {maxAgeOfPerunMetadataInMinutes} minutes), NOT downloading.");
                    download = false;
                }
            }
            else
            {
                _logger.Debug($"{ClassName}.DownloadPerunMetadataIfNeeded => {PerunMetadataFile} doesn't exist, downloading.");
            }

            // Short-circuit: DownloadPerunMetadata runs only when download is still true.
            return !download || DownloadPerunMetadata(perunMetadataUrl);
        }

        private bool DownloadPerunMetadata(string perunMetadataUrl)
        {
            _logger.Info(ClassName + ".DownloadPerunMetadata => Downloading " + perunMetadataUrl + " to " + PerunMetadataFile + "...");
            // Creates the temp folder if needed; this does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(PerunMetadataFile));
            var downloadResult = _downloadUtility.DownloadByURL(perunMetadataUrl, PerunMetadataFile);
            if (downloadResult == Contracts.FileCacheServiceAgent.DownloadStatus.Success) return true;

            _logger.Error($"{ClassName}.DownloadPerunMetadata => Downloading of the file {perunMetadataUrl} finished with status {downloadResult}");

            return false;
        }

        /// <summary>
        /// Copies the embedded default config resource into the config folder, replacing any file
        /// of the same name; errors are logged and rethrown.
        /// </summary>
        private void CreateDefaultConfiguration()
        {
            try
            {
                using (var resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TelriLin.Perun.PerunConfiguration." + ConfigFile + ".default"))
                {
                    if (!Directory.Exists(ConfigDir)) { Directory.CreateDirectory(ConfigDir); }
                    var configFileName = Path.Combine(ConfigDir, ConfigFile);

                    _logger.Debug(ClassName + ".CreateDefaultConfiguration => saving default Perun configuration [" + configFileName + "]");
                    using (var file = new FileStream(configFileName, FileMode.Create))
                    {
                        resource.CopyTo(file);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.CreateDefaultConfiguration => saving default {ConfigFile} failed. " + ex);
                throw;
            }
        }
    }
}
