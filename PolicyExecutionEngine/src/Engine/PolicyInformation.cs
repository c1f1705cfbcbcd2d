using System;
using System.Collections.Concurrent;
using PolicyExecutionEngine.DataProvider;

namespace PolicyExecutionEngine
{
    /// <summary>
    /// One policy run as the executors see it. Xml is the policy itself when the caller sent it.
    /// </summary>
    public class PolicyInformation
    {
        public Guid Id { get; set; }
        public Guid InstanceId { get; set; }
        public string Parameters { get; set; }
        public string ConfigurationData { get; set; }
        public string Xml { get; set; }
    }

    /// <summary>
    /// Lets a caller that sent a policy once send only its digest and length afterwards.
    /// </summary>
    public class CacheInformation
    {
        public IFileCacheProvider Provider { get; set; }
        public long FileLength { get; set; }
        public string FileDigest { get; set; }
    }

    public interface IFileCacheProvider
    {
        void Put(string digest, string content);
        /// <summary>
        /// Null when no content of that digest and length is cached.
        /// </summary>
        string Get(string digest, long length);
    }

    /// <summary>
    /// Keeps policies in memory for the life of the engine's AppDomain.
    /// </summary>
    public class FileCacheProvider : IFileCacheProvider
    {
        private readonly ConcurrentDictionary<string, string> _files = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Put(string digest, string content) => _files[digest] = content;

        public string Get(string digest, long length) =>
            _files.TryGetValue(digest, out var content) && (length <= 0 || System.Text.Encoding.UTF8.GetByteCount(content) == length) ? content : null;
    }

    /// <summary>
    /// The data provider of the current engine initialization, for executors given none.
    /// </summary>
    public static class DataProviderRegistrar
    {
        public static IDataProvider Current { get; private set; }

        public static void RegisterDataProvider(IDataProvider dataProvider) => Current = dataProvider;
    }
}
