using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using TelriLin.Perun.PerunClient.Model;
using TelriLin.Perun.PerunConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelriLin.Common.Utility;
using TelriLin.Contracts.Common.Utility;
using System.IO.Abstractions;
using System.Text;
using TelriLin.Common.PersistenceProviders;
using TelriLin.Perun.PerunConfiguration;

namespace TelriLin.Perun.PerunClient
{
    /// <summary>
    /// Utility class to send data to Perun engine.
    /// </summary>
    public class PerunClient : IPerunClient
    {
        /// <summary>
        /// Default class constructor.
        /// </summary>
        /// <param name="logger">Logger instance.</param>
        /// <param name="sendService">Service used to send the messages.</param>
        /// <param name="fileSystem">File system abstraction.</param>
        /// <param name="downloadUtility">Download utility used by the configuration loader.</param>
        /// <param name="fileIoUtility">File IO utility used by the configuration loader.</param>
        public PerunClient(IMspLogT<MspLogTypePerun> logger, ISendService sendService, IFileSystem fileSystem, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
        {
            _logger = logger;
            _sendService = sendService;
            _fileSystem = fileSystem;
            _perunConfigurationLoader = new PerunConfigurationLoader(_logger, downloadUtility, fileIoUtility);
        }

        /// <summary>
        /// Send patch metadata to Perun via the configured send service - SQS or SNS. Instance of an actual sender is created on method call.
        /// </summary>
        /// <param name="data">Patch metadata.</param>
        /// <param name="agentId">Agent identifier.</param>
        /// <param name="agentProfile">Agent profile.</param>
        /// <param name="agentRegion">Agent region.</param>
        /// <param name="agentVersion">Agent version.</param>
        /// <param name="hostApplication">Information about host application.</param>
        public void SendPatchMetadata(IEnumerable<PerunPatchMetadata> data, string agentId, string agentProfile, string agentRegion, string agentVersion, string hostApplication)
        {
            if (data == null || !data.Any())
            {
                _logger.Info("PerunClient.SendPatchMetadata => empty data set. Canceling submitting");
                return;
            }
            // Configuration is loaded on every call, so a changed target name switches to a
            // different pair of persistence files.
            var queueName = PerunConnectorFactory.GetQueueName(_perunConfigurationLoader.LoadConfiguration());   // name of queue or topic where messages are sent to
            
            // read saved info - sent patches and patches on the way, this is needed for splitting the messages into chunks
            // and getting rid of already sent patches
            ReadPersistedData(queueName);

            try
            {
                var messagesToSend = GetMessages(
                    patchesMetadata: data,
                    agentId: agentId,
                    agentProfile: agentProfile,
                    agentRegion: agentRegion,
                    agentVersion: agentVersion,
                    hostApplication: hostApplication
                );
                
                foreach (var message in messagesToSend)
                {
                    LogMessage(message);
                    var sendRequestId = _sendService.Send(message.Item1, "PatchMetadata");
                    // The patch ids are stored under the send request id, so they count as sent
                    // only after a later call finds that request finished.
                    _patchesOnTheWay[sendRequestId] = message.Item2;
                }
            }
            catch (Exception e)
            {
                _logger.Error($"{FullClassName}.SendPatchMetadata => error in saving adapted data. {e}");
            }
            finally
            {
                // save for future use
                SavePersistedData(queueName);
            }
        }

        private void LogMessage(Tuple<string, List<string>> message)
        {
            var info = new StringBuilder();
            var separator = string.Empty;
            var counter = 0;
            // limit log, so it doesn't print all patch ids
            foreach (var patchId in message.Item2)
            {
                info.Append(separator + patchId);
                separator = ", ";
                // Stops after six ids and appends an ellipsis, so a large message does not flood
                // the log.
                if (counter++ < 5) continue;
                info.Append(", ...");
                break;
            }
            _logger.Info($"{FullClassName}.SendPatchMetadata => Sending message: " +
                         $"{message.Item2.Count} patches, {message.Item1.Length/1024} kB, content: {info}");
        }

        private void ReadPersistedData(string queueName)
        {
            var safeQueueName = FileIoUtility.GetSafeFileName(queueName);
            var sentPatchesProvider = new BinaryPersistenceProvider<HashSet<string>>(_logger, _fileSystem);
            // The files are keyed by the safe queue name, so each queue or topic keeps its own
            // history; a missing or unreadable file starts empty.
            _sentPatches = sentPatchesProvider.Load(Path.Combine(GetPersistenceStorePath(), "SentPatches_" + safeQueueName + ".bin")) ?? new HashSet<string>();
            var patchesOnTheWayProvider = new BinaryPersistenceProvider<Dictionary<Guid, List<string>>>(_logger, _fileSystem);
            _patchesOnTheWay = patchesOnTheWayProvider.Load(Path.Combine(GetPersistenceStorePath(), "PatchesOnTheWay_" + safeQueueName + ".bin")) ?? new Dictionary<Guid, List<string>>();
        }

        private void SavePersistedData(string queueName)
        {
            var safeQueueName = FileIoUtility.GetSafeFileName(queueName);
            var sentPatchesProvider = new BinaryPersistenceProvider<HashSet<string>>(_logger, _fileSystem);
            sentPatchesProvider.Save(Path.Combine(GetPersistenceStorePath(), "SentPatches_" + safeQueueName + ".bin"), _sentPatches);
            var patchesOnTheWayProvider = new BinaryPersistenceProvider<Dictionary<Guid, List<string>>>(_logger, _fileSystem);
            patchesOnTheWayProvider.Save(Path.Combine(GetPersistenceStorePath(), "PatchesOnTheWay_" + safeQueueName + ".bin"), _patchesOnTheWay);
        }

        private string GetPersistenceStorePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelriLin", "Perun", "persistence");
        }

        private IEnumerable<Tuple<string, List<string>>> GetMessages(IEnumerable<PerunPatchMetadata> patchesMetadata, string agentId, string agentProfile, string agentRegion, string agentVersion, string hostApplication)
        {
            var resultMessages = new List<Tuple<string, List<string>>>();
            var patchesToSend = FilterOutSentPatches(patchesMetadata);

            while (patchesToSend.Count > 0)
            {
                int maxPatchesCountUnderLimit = 0;  // maximal number of patches (1..max) that are under the limit
                // The search keeps maxPatchesCountUnderLimit below minPatchesCountOverLimit;
                // starting min at Count+1 lets the full set be tried first without being excluded
                // by the clamp.
                int minPatchesCountOverLimit = patchesToSend.Count+1; // minimal number of patches (min..Count) that are over the limit, initialized to even larger value
                int patchesToPack = patchesToSend.Count; // how many patches to try to pack (start off with number of all patches)

                while (true)
                {
                    // The whole message is serialized for every guess, so the size check includes
                    // the agent block, products and classifications that come with the chosen
                    // patches.
                    var messageCandidate =  GetMessage(patchesToSend.GetRange(0, patchesToPack), agentId, agentProfile,
                        agentRegion, agentVersion, hostApplication);
                    // if under the limit, store how many patches we packed
                    if (messageCandidate.Length <= MaxPerunMessageSize)
                    {
                        if (patchesToPack > maxPatchesCountUnderLimit)  // store maximum
                            maxPatchesCountUnderLimit = patchesToPack;
                        // Scales the count by how much room is left, e.g. 100 patches producing
                        // 200 kB gives 255/200*100 = 127 to try next; the clamp below keeps the
                        // guess inside the open range.
                        patchesToPack =
                            (int) ((double) MaxPerunMessageSize / messageCandidate.Length * patchesToPack); // add more
                    }
                    else
                    {
                        // if over the limit, store how many patches would we packed, if we could (if we removed all the overhead)
                        if (patchesToPack < minPatchesCountOverLimit) // store minimum
                            minPatchesCountOverLimit = patchesToPack;
                        // try reducing the set of packed patches, deduce how low we can get based on how much over the limit we are
                        patchesToPack =
                            (int) ((double) MaxPerunMessageSize / messageCandidate.Length * patchesToPack);
                    }

                    // if we arrived at the same point in two iterations in row, break out
                    if (maxPatchesCountUnderLimit == patchesToSend.Count || maxPatchesCountUnderLimit >= minPatchesCountOverLimit - 1 || minPatchesCountOverLimit == 1)
                        break;
                    // clamp patchesToPack into valid range (maxPatchesCountUnderLimit..minPatchesCountOverLimit]
                    if (patchesToPack <= maxPatchesCountUnderLimit)
                        patchesToPack = maxPatchesCountUnderLimit+1;
                    if (patchesToPack >= minPatchesCountOverLimit)
                        patchesToPack = minPatchesCountOverLimit-1;
                }

                // the message cannot be split into smaller than set limit parts
                if (maxPatchesCountUnderLimit == 0)
                {
                    _logger.Warn($"{FullClassName}.GetMessages => Perun message cannot be split into {MaxPerunMessageSize} bytes chunks. Not sending.");
                    break;
                }

                // store messages and data about what was sent in it
                resultMessages.Add(new Tuple<string, List<string>>(
                    GetMessage(patchesToSend.GetRange(0, maxPatchesCountUnderLimit), agentId, agentProfile, agentRegion, agentVersion, hostApplication),
                    // store what was actually sent
                    patchesToSend.GetRange(0, maxPatchesCountUnderLimit).Select(p => p.Id).ToList()));

                // remove the patches that were stored in the message
                patchesToSend.RemoveRange(0, maxPatchesCountUnderLimit);
                _logger.Debug($"{FullClassName}.GetMessages => Splitting message - sending {maxPatchesCountUnderLimit} patches, {patchesToSend.Count} patches remaining");
            }
            return resultMessages;
        }

        private List<PerunPatchMetadata> FilterOutSentPatches(IEnumerable<PerunPatchMetadata> patchesMetadata)
        {
            RefreshPatchesOnTheWay();
            var toSend = new List<PerunPatchMetadata>(patchesMetadata);
            // Patches already sent and patches of a message still on its way are both left out.
            toSend.RemoveAll(p => _sentPatches.Contains(p.Id) || _patchesOnTheWay.Values.Any(onTheWay => onTheWay.Contains(p.Id)));
            _logger.Debug($"{FullClassName}.FilterOutSentPatches => Filtered out already sent patches, {toSend.Count} patches remain to send.");
            return toSend;
        }
        
        private void RefreshPatchesOnTheWay()
        {
            // check if sending of messages finished (with success or failure), if so, remove them from the list
            foreach (var requestId in _patchesOnTheWay.Keys.ToArray())
            {
                // A finished request moves its patches into the sent set; Queued and
                // PermanentlyFailed only drop the record, so those patches are sent again on the
                // next call. Any other status leaves the entry for a later check.
                switch (_sendService.GetStatus(requestId).Status)
                {
                    case SendStatus.Finished:
                        _patchesOnTheWay[requestId].ForEach(p => _sentPatches.Add(p));
                        _patchesOnTheWay.Remove(requestId);
                        break;
                    case SendStatus.Queued:
                    case SendStatus.PermanentlyFailed:
                        _patchesOnTheWay.Remove(requestId);
                        break;
                }
            }
        }

        /// <summary>
        /// Camel case is applied to property names but not to names set explicitly by attributes.
        /// </summary>
        private string GetMessage(IList<PerunPatchMetadata> patchesMetadata, string agentId, string agentProfile, string agentRegion, string agentVersion, string hostApplication)
        {
            var contractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy {OverrideSpecifiedNames = false}
            };
            var metadataRequest = new PerunMetadataRequest()
            {
                Agent = new Agent()
                {
                    Id = agentId,
                    Profile = agentProfile,
                    Region = agentRegion,
                    Version = agentVersion,
                    Host = hostApplication
                },
                Patches = patchesMetadata
            };
            // Classifications and products are derived only from the patches in this message, so
            // each chunk is complete on its own.
            metadataRequest.Classifications = GetClassifications(metadataRequest.Patches);
            metadataRequest.Products = GetProducts(metadataRequest.Patches);

            return JsonConvert.SerializeObject(metadataRequest, new JsonSerializerSettings
            {
                ContractResolver = contractResolver
            });
        }

        private List<PerunClassificationMetadata> GetClassifications(IEnumerable<PerunPatchMetadata> data)
        {
            var classificationsList = new List<PerunClassificationMetadata>();

            foreach (var dataRow in data)
            {
                if (dataRow.ClassificationMetadata == null)
                    continue;
                // Classifications with an empty GUID as id are skipped; duplicates are removed by
                // id, keeping the first.
                if (dataRow.ClassificationMetadata.Id == Guid.Empty.ToString())
                    continue;
                if (classificationsList.All(i => i.Id != dataRow.ClassificationMetadata.Id))
                    classificationsList.Add(dataRow.ClassificationMetadata);
            }
            return classificationsList;
        }

        private List<PerunProductMetadata> GetProducts(IEnumerable<PerunPatchMetadata> data)
        {
            var productsList = new List<PerunProductMetadata>();
            foreach (var patch in data)
            {
                var productsTree = patch.ProductsMetadata;
                foreach (var perunProduct in ConvertProductsTreeToList(productsTree))
                {
                    // Products are removed by id, so a parent shared by several patches appears
                    // once.
                    if (!productsList.Any(x => x.Id.Equals(perunProduct.Id)))
                    {
                        productsList.Add(perunProduct);
                    }
                }
            }
            return productsList;
        }

        private IList<PerunProductMetadata> ConvertProductsTreeToList(IEnumerable<PerunProductMetadata> productsTree)
        {
            var products = new List<PerunProductMetadata>();
            // A null ProductsMetadata on a patch throws here.
            foreach (var product in productsTree)
            {
                products.AddRange(ConvertTreeToList(product));
            }
            return products;
        }

        /// <summary>
        /// Walks up the Parent chain, returning the product followed by all its ancestors; a null
        /// product ends the recursion.
        /// </summary>
        private IList<PerunProductMetadata> ConvertTreeToList(PerunProductMetadata product)
        {
            var products = new List<PerunProductMetadata>();
            if (product == null) return products;
            products.Add(product);
            products.AddRange(ConvertTreeToList(product.Parent));
            return products;
        }
        
        /// <summary>
        /// Limit in characters of the serialized JSON, which the message split is measured against;
        /// internal so it can be set from outside the class.
        /// </summary>
        internal int MaxPerunMessageSize { get; set; } = 255 * 1024; // 255 kB

        #region Private Members

        private readonly IMspLogT<MspLogTypePerun> _logger;
        private readonly IFileSystem _fileSystem;
        private readonly ISendService _sendService;
        private readonly IPerunConfigurationLoader _perunConfigurationLoader;
        private HashSet<string> _sentPatches;   // patches that were already sent and are processed
        private Dictionary<Guid, List<string>> _patchesOnTheWay; // patches that are still in send queue (send request id -> patches sent)

        #endregion

        #region Constants

        private const string FullClassName = "PerunClient";

        #endregion Constants
    }
}
