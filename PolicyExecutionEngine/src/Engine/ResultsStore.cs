using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PolicyExecutionEngine
{
    /// <summary>
    /// Status of a policy run. Every run that has ended, whatever its exit code, ends as Success.
    /// </summary>
    public enum PolicyStatus
    {
        Unknown = 0,
        Queued = 1,
        ExecutorProcessRunning = 2,
        Success = 3
    }

    [Serializable]
    public class PolicyNotFoundException : Exception
    {
        public PolicyNotFoundException(Guid instanceId)
            : base($"Policy instance {instanceId} not found.")
        {
        }

        protected PolicyNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Status, start time and output of the policy runs by instance id. Reads of an unknown id
    /// throw PolicyNotFoundException; writes to an unknown (for example stopped) id are ignored.
    /// </summary>
    public interface IResultsStore
    {
        void AddPolicy(Guid instanceId);
        void SetStatus(Guid instanceId, PolicyStatus status);
        void AppendResults(Guid instanceId, string text);
        PolicyStatus GetStatus(Guid instanceId);
        DateTime GetStartTime(Guid instanceId);
        string GetResults(Guid instanceId);
        void SetForRemoval(Guid instanceId);
        void Cleanup();
        int GetPolicyCount();
        void RemovePolicy(Guid instanceId);
    }

    public class ResultsStore : IResultsStore
    {
        private readonly object _locker = new object();
        private readonly Dictionary<Guid, Entry> _entries = new Dictionary<Guid, Entry>();

        public void AddPolicy(Guid instanceId)
        {
            lock (_locker)
                _entries[instanceId] = new Entry { Status = PolicyStatus.Queued, StartTime = DateTime.Now };
        }

        public void SetStatus(Guid instanceId, PolicyStatus status)
        {
            lock (_locker)
                if (_entries.TryGetValue(instanceId, out var entry))
                    entry.Status = status;
        }

        public void AppendResults(Guid instanceId, string text)
        {
            lock (_locker)
                if (_entries.TryGetValue(instanceId, out var entry))
                    entry.Results.Append(text);
        }

        public PolicyStatus GetStatus(Guid instanceId)
        {
            lock (_locker)
                return Get(instanceId).Status;
        }

        public DateTime GetStartTime(Guid instanceId)
        {
            lock (_locker)
                return Get(instanceId).StartTime;
        }

        public string GetResults(Guid instanceId)
        {
            lock (_locker)
                return Get(instanceId).Results.ToString();
        }

        public void SetForRemoval(Guid instanceId)
        {
            lock (_locker)
                if (_entries.TryGetValue(instanceId, out var entry))
                    entry.ForRemoval = true;
        }

        public void Cleanup()
        {
            lock (_locker)
                foreach (var id in _entries.Where(e => e.Value.ForRemoval).Select(e => e.Key).ToList())
                    _entries.Remove(id);
        }

        public int GetPolicyCount()
        {
            lock (_locker)
                return _entries.Count;
        }

        public void RemovePolicy(Guid instanceId)
        {
            lock (_locker)
                if (!_entries.Remove(instanceId))
                    throw new PolicyNotFoundException(instanceId);
        }

        private Entry Get(Guid instanceId)
        {
            if (_entries.TryGetValue(instanceId, out var entry))
                return entry;
            throw new PolicyNotFoundException(instanceId);
        }

        private class Entry
        {
            public PolicyStatus Status;
            public DateTime StartTime;
            public bool ForRemoval;
            public readonly StringBuilder Results = new StringBuilder();
        }
    }
}
