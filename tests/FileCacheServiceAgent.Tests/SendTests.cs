using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Amazon.Runtime;
using Amazon.SimpleNotificationService;
using Amazon.SQS;
using Amazon.SQS.Model;
using FileCacheServiceAgent.Interface.Client;
using FileCacheServiceAgent.Send.Objects;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using TelriLin.Common.Utility;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using TelriLin.Perun.PerunClient;
using TelriLin.Perun.PerunClient.Model;
using TelriLin.Perun.PerunConfiguration;
using Xunit;

namespace FileCacheServiceAgent.Tests
{
    /// <summary>
    /// The send service and Perun, against the moto stand-in for SNS and SQS. Each test uses its
    /// own queue, and writes the Perun configuration and metadata archive that point at it.
    /// </summary>
    [Collection("Service")]
    public class SendTests
    {
        private static readonly string PerunFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelriLin", "Perun");
        private readonly ServiceFixture _fixture;
        private readonly SendService _sendService = new SendService(ServiceFixture.Log);
        private readonly AmazonSQSClient _sqs = new AmazonSQSClient(new BasicAWSCredentials("test", "test"), new AmazonSQSConfig { ServiceURL = ServiceFixture.AwsUrl });
        private readonly string _queueName = "perun-" + Guid.NewGuid().ToString("N");

        public SendTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Writes Perun.config and a metadata archive (locked with the loader's own key) naming the
        /// queue, the topic and the preferred method.
        /// </summary>
        private void ConfigurePerun(string queueName, string topicArn = "", string preferredSendMethod = "SQS")
        {
            string metadata = JsonConvert.SerializeObject(new
            {
                Configuration = new { Threshold = 0, SqsQueueName = queueName, SnsTopicArn = topicArn, AWSRegion = "us-east-1" },
                Credentials = new { SessionToken = "token", AccessKey = "test", SecretKey = "test", Expiration = "" },
            });
            string key = (string)typeof(PerunConfigurationLoader).GetMethod("GetKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { 0 } });
            using (var zip = new ZipOutputStream(File.Create(Path.Combine(_fixture.WebRoot, queueName + ".zip"))) { Password = key })
            {
                zip.PutNextEntry(new ZipEntry("perunMetadata"));
                byte[] bytes = Encoding.ASCII.GetBytes(metadata);
                zip.Write(bytes, 0, bytes.Length);
            }
            Directory.CreateDirectory(Path.Combine(PerunFolder, "config"));
            File.WriteAllText(Path.Combine(PerunFolder, "config", "Perun.config"),
                "<Configuration>" +
                $"<PerunMetadataUrl>{ServiceFixture.WebUrl}{queueName}.zip</PerunMetadataUrl>" +
                "<MaxAgeOfPerunMetadataInMinutes>0</MaxAgeOfPerunMetadataInMinutes>" +
                $"<PreferredSendMethod>{preferredSendMethod}</PreferredSendMethod>" +
                "</Configuration>");
            File.Delete(Path.Combine(PerunFolder, "temp", "PerunMetadata.zip"));
        }

        private string CreateQueue() => _sqs.CreateQueue(_queueName).QueueUrl;

        private List<string> Receive(string queueUrl, int waitSeconds)
        {
            var request = new ReceiveMessageRequest(queueUrl) { MaxNumberOfMessages = 10, WaitTimeSeconds = waitSeconds };
            return _sqs.ReceiveMessage(request).Messages.Select(m => m.Body).ToList();
        }

        private SendResult WaitForStatus(Guid id, SendStatus status, List<SendStatus> seen = null)
        {
            SendResult result = null;
            ServiceFixture.Wait(() =>
            {
                result = _sendService.GetStatus(id);
                seen?.Add(result.Status);
                return result.Status == status;
            }, 60);
            return result;
        }

        private PerunClient CreatePerunClient()
        {
            var downloadUtility = new DownloadUtility(new MspLogT<MspLogTypeDownloadUtility>(), new UpdateService(ServiceFixture.Log));
            return new PerunClient(new MspLogT<MspLogTypePerun>(), _sendService, new System.IO.Abstractions.FileSystem(), downloadUtility, new FileIoUtility(ServiceFixture.Log));
        }

        private static List<PerunPatchMetadata> Patches(params string[] ids)
        {
            var product = new PerunProductMetadata { Id = "product-1", Title = "Product" };
            return ids.Select(id => new PerunPatchMetadata { Id = id, Title = "Patch " + id, ProductsMetadata = new[] { product } }).ToList();
        }

        [Fact]
        public void Send_IsDeliveredToTheQueueAndFinishes()
        {
            string queueUrl = CreateQueue();
            ConfigurePerun(_queueName);

            Guid id = _sendService.Send("{\"hello\":\"perun\"}", "PatchMetadata");
            WaitForStatus(id, SendStatus.Finished);
            Assert.Equal(new[] { "{\"hello\":\"perun\"}" }, Receive(queueUrl, 5));
        }

        [Fact]
        public void Send_FailingIsRetriedThenFailedForGood()
        {
            ConfigurePerun("perun-no-such-queue");

            var seen = new List<SendStatus>();
            Guid id = _sendService.Send("{}", "PatchMetadata");
            SendResult result = WaitForStatus(id, SendStatus.PermanentlyFailed, seen);
            Assert.Contains(SendStatus.FailedWaitingForRetry, seen);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }

        [Fact]
        public void Send_UnknownHandlerFailsAtOnce()
        {
            Guid id = _sendService.Send("{}", "NoSuchHandler");
            Assert.Contains("NoSuchHandler", WaitForStatus(id, SendStatus.PermanentlyFailed).ErrorMessage);
        }

        [Fact]
        public void SendQueue_ReadsBackItsOwnFilesButNoOtherTypes()
        {
            string folder = Path.Combine(_fixture.Root, "sendCache-" + _queueName);
            PersistentSendMessageQueue NewQueue() => new PersistentSendMessageQueue(new MspLogT<MspLogTypeSendManager>(), new System.IO.Abstractions.FileSystem()) { SendCacheLocation = folder };
            PersistentSendMessageQueue queue = NewQueue();
            queue.Start();
            var message = new SendInfo("{\"hello\":\"queue\"}", "PatchMetadata");
            queue.Add(message);
            // A retry list written by someone else, holding a message of a type the service never writes.
            var foreign = new SendInfo(new StringBuilder("not a queue message"), "PatchMetadata");
            using (Stream stream = File.Create(Path.Combine(folder, "FailedWaitingForRetryQueue.bin")))
                new BinaryFormatter().Serialize(stream, new List<SendInfo> { foreign });

            queue = NewQueue();
            queue.Start();
            Assert.Equal(SendStatus.Pending, queue.GetStatus(message.Id).Status);
            Assert.Equal(SendStatus.NotFound, queue.GetStatus(foreign.Id).Status);
        }

        [Fact]
        public void PerunClient_SendsNewPatchesOnceToSqs()
        {
            string queueUrl = CreateQueue();
            ConfigurePerun(_queueName);
            PerunClient perunClient = CreatePerunClient();

            perunClient.SendPatchMetadata(Patches("patch-1", "patch-2"), "agent-1", "profile", "region", "1.0", "host");
            List<string> messages = Receive(queueUrl, 20);
            Assert.Single(messages);
            Assert.Contains("patch-1", messages[0]);
            Assert.Contains("patch-2", messages[0]);
            Assert.Contains("agent-1", messages[0]);

            // The service marks the request finished just after the queue has the message; only
            // then do its patches count as sent.
            System.Threading.Thread.Sleep(2000);
            perunClient.SendPatchMetadata(Patches("patch-1", "patch-2", "patch-3"), "agent-1", "profile", "region", "1.0", "host");
            messages = Receive(queueUrl, 20);
            Assert.Single(messages);
            Assert.DoesNotContain("patch-1", messages[0]);
            Assert.Contains("patch-3", messages[0]);
        }

        [Fact]
        public void PerunClient_DoesNotResendPatchesOfAMessageStillOnItsWay()
        {
            ConfigurePerun(_queueName);
            PerunClient perunClient = CreatePerunClient();

            // The queue is made only after both calls, so the first message is still being tried at the second.
            perunClient.SendPatchMetadata(Patches("patch-1", "patch-2"), "agent-1", "profile", "region", "1.0", "host");
            perunClient.SendPatchMetadata(Patches("patch-1", "patch-2", "patch-3"), "agent-1", "profile", "region", "1.0", "host");
            string queueUrl = CreateQueue();

            var messages = new List<string>();
            ServiceFixture.Wait(() => { messages.AddRange(Receive(queueUrl, 1)); return messages.Count >= 2; }, 60);
            Assert.Equal(2, messages.Count);
            Assert.DoesNotContain("patch-1", Assert.Single(messages, m => m.Contains("patch-3")));
        }

        [Fact]
        public void PerunConfiguration_IsLoadedWhileAnotherReaderHoldsTheFile()
        {
            ConfigurePerun(_queueName);
            var loader = new PerunConfigurationLoader(new MspLogT<MspLogTypePerun>(), new DownloadUtility(new MspLogT<MspLogTypeDownloadUtility>(), new UpdateService(ServiceFixture.Log)), new FileIoUtility(ServiceFixture.Log));
            using (new FileStream(Path.Combine(PerunFolder, "config", "Perun.config"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(_queueName, loader.LoadConfiguration().SqsQueueName);
        }

        [Fact]
        public void PerunClient_SendsThroughSnsWhenPreferred()
        {
            string queueUrl = CreateQueue();
            var sns = new AmazonSimpleNotificationServiceClient(new BasicAWSCredentials("test", "test"), new AmazonSimpleNotificationServiceConfig { ServiceURL = ServiceFixture.AwsUrl });
            string topicArn = sns.CreateTopic(_queueName).TopicArn;
            string queueArn = _sqs.GetQueueAttributes(queueUrl, new List<string> { "QueueArn" }).QueueARN;
            sns.Subscribe(topicArn, "sqs", queueArn);
            ConfigurePerun(_queueName, topicArn, "SNS");

            CreatePerunClient().SendPatchMetadata(Patches("patch-sns"), "agent-2", "profile", "region", "1.0", "host");
            List<string> messages = Receive(queueUrl, 20);
            Assert.Single(messages);
            Assert.Contains("patch-sns", messages[0]);
            Assert.Contains(topicArn, messages[0]);
        }
    }
}
