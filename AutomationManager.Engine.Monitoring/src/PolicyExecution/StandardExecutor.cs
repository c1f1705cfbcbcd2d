using System;
using System.Net;
using PolicyExecutionEngine;
using PolicyExecutionEngine.DataProvider;
using PolicyExecutionEngine.PolicyExecutor;
using PolicyExecutor;

namespace AutomationManager.Engine.Monitoring.PolicyExecution
{
    /// <summary>
    /// Queues a policy on the policy handler; the caller follows the run by its instance id. The
    /// policy is the sent XML, else the cached copy of that digest, else the data provider's.
    /// Credentials are not used: runs take the engine's own account.
    /// </summary>
    public class StandardExecutor
    {
        private readonly IPolicyHandler _policyHandler;
        private readonly IResultsStore _resultsStore;
        private readonly PolicyInformation _policyInformation;
        private readonly CacheInformation _cacheInformation;
        private readonly IDataProvider _dataProvider;

        public StandardExecutor(IPolicyHandler policyHandler, IResultsStore resultsStore, PolicyInformation policyInformation, NetworkCredential credentials, CacheInformation cacheInformation, bool runAsLoggedOnUser, IDataProvider dataProvider)
        {
            _policyHandler = policyHandler;
            _resultsStore = resultsStore;
            _policyInformation = policyInformation;
            _cacheInformation = cacheInformation;
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Returns 0 once the policy is queued; throws when the engine has no policy handler or
        /// the policy cannot be had or holds no script.
        /// </summary>
        public int Perform()
        {
            if (_policyHandler == null)
                throw new InvalidOperationException("The engine is not initialized.");

            var script = PolicyScript.FromXml(GetPolicyXml());
            _resultsStore.AddPolicy(_policyInformation.InstanceId);
            _policyHandler.EnqueuePolicy(new Policy
            {
                PolicyID = _policyInformation.Id,
                PolicyInstanceID = _policyInformation.InstanceId,
                Script = script,
                Parameters = _policyInformation.Parameters
            });
            return 0;
        }

        private string GetPolicyXml()
        {
            var cache = _cacheInformation?.Provider;
            var digest = _cacheInformation?.FileDigest;
            if (!string.IsNullOrEmpty(_policyInformation.Xml))
            {
                if (cache != null && !string.IsNullOrEmpty(digest))
                    cache.Put(digest, _policyInformation.Xml);
                return _policyInformation.Xml;
            }

            var cached = cache != null && !string.IsNullOrEmpty(digest) ? cache.Get(digest, _cacheInformation.FileLength) : null;
            if (cached != null)
                return cached;

            var dataProvider = _dataProvider ?? DataProviderRegistrar.Current;
            if (dataProvider == null)
                throw new InvalidOperationException($"Policy {_policyInformation.Id} was not sent and there is no data provider.");
            return dataProvider.GetPolicy(_policyInformation.Id);
        }
    }
}
