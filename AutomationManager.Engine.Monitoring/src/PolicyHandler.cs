/*
 * Queues policies from callers and hands them to the shared ConcurrentExecutor from a dedicated
 * worker thread. EnqueuePolicy and the executor's OnReady event both signal an auto-reset wait
 * handle. Each time it wakes, the worker checks whether the executor is Ready, takes at most one
 * runnable policy under the shared lock, and runs it with the results store. StopPolicy stops a
 * running job and marks queued instances so they are skipped when dequeued. Dispose enqueues a
 * null sentinel, joins the worker, then closes the handle and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PolicyExecutor;


namespace AutomationManager.Engine.Monitoring
{
    public class PolicyHandler : IPolicyHandler
    {
        private const string MODULE = "PolicyHandler";

        private readonly object _locker = new object();
        /// <summary>
        /// Auto-reset: several Set calls made while the worker is busy collapse into one wake-up,
        /// so later queued policies wait for the next enqueue or ready signal.
        /// </summary>
        private readonly EventWaitHandle _waitHandle = new AutoResetEvent(false);
        private readonly ConcurrentExecutor _concurrentExecutor;
        private readonly Thread _worker = null;
        private readonly Queue<Policy> _requests = new Queue<Policy>();
        private readonly PolicyExecutionEngine.IResultsStore _resultsStore = null;
        private int maxConcurrentJobs = 0;
        /// <summary>
        /// Instance IDs cancelled while still queued; an entry is removed when its matching policy
        /// is dequeued and skipped.
        /// </summary>
        private readonly List<Guid> _cancelledPoliciesIds = new List<Guid>();

        public PolicyHandler(PolicyExecutionEngine.IResultsStore resultsStore)
        {
            Logger.Info("RequestHandler created", MODULE);
            _resultsStore = resultsStore;
            _concurrentExecutor = ConcurrentExecutor.Instance;
            // The executor's ready event wakes the worker so that policies held back while it was
            // busy get picked up.
            _concurrentExecutor.OnReady += Ready;
            _worker = new Thread(ProcessQueue);
            _worker.Start();
        }

        public void Dispose()
        {
            Logger.Info("Disposing PolicyHandler", MODULE);
            // enqueue null request to get the process queue to terminate gracefully
            EnqueuePolicy(null);

            // The worker must finish before the handle is closed, since it may still be blocked in
            // WaitOne on it.
            _worker.Join();

            _waitHandle.Close();

            _concurrentExecutor.OnReady -= Ready;
        }

        public int MaxConcurrentJobs
        {
            get { return this.maxConcurrentJobs; }
            set
            {
                this.maxConcurrentJobs = value;
                // The limit is also forwarded to the executor, which enforces it.
                this._concurrentExecutor.MaxJobs = maxConcurrentJobs;
            }
        }

        public void Shutdown()
        {
            // Queued policies are discarded first, then jobs that are already running are stopped.
            _requests.Clear();
            if (_concurrentExecutor != null)
            {
                _concurrentExecutor.StopAllJobs();
            }
        }

        public void StopPolicy(Guid policyInstanceId)
        {
            if (_concurrentExecutor is null)
            {
                return;
            }

            lock (_locker)
            {
                _concurrentExecutor.StopJob(policyInstanceId);

                // Only IDs still in the queue are recorded. Otherwise the entry would never be
                // consumed by a dequeue.
                if (_requests.Any(r => r.PolicyInstanceID == policyInstanceId))
                {
                    _cancelledPoliciesIds.Add(policyInstanceId);
                    Logger.Info($"Policy {policyInstanceId} added to canceled policies guids list", MODULE);
                }
            }
        }

        public void EnqueuePolicy(Policy policy)
        {
            lock (_locker)
            {
                if (policy is object)
                {
                    Logger.Info("EnqueueRequest: " + policy.PolicyID.ToString() + " Queue size: " + _requests.Count.ToString(), MODULE);
                }

                _requests.Enqueue(policy);
            }
            // Signalled after the lock is released; the worker takes the same lock when it
            // dequeues.
            _waitHandle.Set();
        }

        private void Ready(ConcurrentExecutor sender)
        {
            Logger.Info("Signal ready", MODULE);
            _waitHandle.Set();
        }

        private void ProcessQueue()
        {
            while (true)
            {
                // When the executor is not Ready, the queue is left untouched until the next
                // signal.
                if (ExecutorState.Ready == _concurrentExecutor.State)
                {
                    bool exitProcessingQueue;
                    var policy = GetNextPolicyToRun(out exitProcessingQueue);

                    if (exitProcessingQueue)
                    {
                        return;
                    }

                    if (policy is object)
                    {
                        Logger.Info("Writing policy : " + policy.PolicyID.ToString(), MODULE);
                        try
                        {
                            // An Invalid executor or a throwing Run drops this policy. It is only
                            // logged and is not requeued.
                            if (ExecutorState.Invalid != _concurrentExecutor.State)
                            {
                                _concurrentExecutor.Run(policy, _resultsStore);
                            }
                            else
                            {
                                Logger.Error("ConcurrentExecutor is in an invalid state!!", MODULE);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unknown error!! Lost Policy", MODULE);
                            Logger.Error(ex, MODULE);
                        }
                    }
                }
                else
                {
                    Logger.Error("ConcurrentExecutor not ready, ConcurrentExecutor state: " + _concurrentExecutor.State.ToString() + " Queue depth: " + _requests.Count.ToString() + " waiting...", MODULE);
                }
                Logger.Info("Waiting...", MODULE);
                // Blocks until EnqueuePolicy or Ready sets the handle.
                _waitHandle.WaitOne();
            }
        }

        private Policy GetNextPolicyToRun(out bool exitProcessingQueue)
        {
            exitProcessingQueue = false;

            lock (_locker)
            {
                // Cancelled entries are skipped within one call. For example, with queue [A
                // (cancelled), B], A is removed from both lists and B is returned.
                while (_requests.Count > 0)
                {
                    var policy = _requests.Dequeue();

                    // a null request signals the worker to stop processing the queue
                    if (policy is null)
                    {
                        Logger.Error("Worker thread closing", MODULE);
                        exitProcessingQueue = true;
                        return null;
                    }

                    if (_cancelledPoliciesIds.Contains(policy.PolicyInstanceID))
                    {
                        Logger.Info($"Policy {policy.PolicyInstanceID} will not be executed since it was canceled before", MODULE);
                        _cancelledPoliciesIds.Remove(policy.PolicyInstanceID);
                        continue;
                    }

                    return policy;
                }
            }

            // An empty queue yields null with exitProcessingQueue false, so the worker just waits
            // again.
            return null;
        }
    }
}
