using System;
using System.Threading;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.WindowsService;

namespace TelriLin.WindowsService
{
    /// <summary>
    /// Abstract base class for threads that meet the requirements for this framework
    /// </summary>
    public abstract class ServiceThread : IServiceThread, IDisposable
    {
		/// <summary>
		/// Reference to the logger in use by this service
		/// </summary>
		internal IMspLog _logger;

        /// <summary>
        /// Constructor for a service thread
        /// </summary>
        /// <param name="logger">An existing/initialized instance of a logging mechanism for output of internal log messages</param>
        /// <param name="name">The name to assign to this thread</param>
        protected ServiceThread(IMspLog logger, string name)
        {
            _logger = logger;
			real_class_name = typeof(ServiceThread).ToString();
			_logger.Debug($"Enter >>> {real_class_name}..ctor(\"{name}\")");

            // WorkerThread is created by its property initializer before this body runs. A
            // Thread's name can be set only once, so a second assignment throws.
            WorkerThread.Name = name;

			_logger.Debug($"Exit  <<< {real_class_name}..ctor(\"{name}\")");
        }

        /// <summary>
        /// Called when a key is pressed while the service runs in console mode
        /// </summary>
        /// <param name="key">The key that was pressed</param>
        public virtual void OnConsoleKeyPressed(ConsoleKey key)
        {
        }

        /// <summary>
        /// Wraps the client ThreadMain method in a try block so thread uncaught exceptions do not take the
        /// host service process down with it.  Logs exceptions.
        /// </summary>
        protected static void ThreadWrapper(object state)
        {
            ServiceThread thread = state as ServiceThread;

            thread._logger.Debug($"Enter >>> {thread.real_class_name}.ThreadWrapper()");

            // This is checked again after registering, so a thread added just as shutdown begins
            // skips ThreadMain, and the finally block still removes it from ThreadManager.
            if (thread != null && !ThreadManager.IsStopping())
            {
                // Add this thread to our internal list of threads to manage while the service is running
                ThreadManager.AddThread(thread);

                try
                {
                    if (!ThreadManager.IsStopping())
                    {
                        thread.ThreadMain();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown, because an unhandled exception on any
                    // thread ends the whole service process. A ThreadAbortException from
                    // ForceAbort also lands here. The runtime raises it again after this block,
                    // but the finally block still runs.
                    thread._logger.Warn($"Uncaught thread exception! {thread.WorkerThread.Name} encountered an exception", ex);
                }
                finally
                {
                    // Remove this thread from the list of threads this service is managing
                    ThreadManager.RemoveThread(thread);
                }
            }

			thread._logger.Debug($"Exit  <<< {thread.real_class_name}.ThreadWrapper()");
		}

		/// <summary>
		/// The class name including namespace
		/// </summary>
		private string real_class_name;

        /// <summary>
		/// Abstract method that must be implemented in derived class to be an instance of this class
		/// </summary>
        protected abstract void ThreadMain();

        /// <summary>
        /// The Worker Thread that this class exposes
        /// </summary>
        public Thread WorkerThread { get; set; } = new Thread(ThreadWrapper);

        /// <summary>
        /// The timeout value used by the ThreadManager while stopping this thread
        /// </summary>
        public int ShutdownTimeout { get; set; } = ShutdownTimeoutDefault;

        /// <summary>
        /// The default shutdown timeout value for the <see cref="ThreadManager"/>
        /// </summary>
        public static readonly int ShutdownTimeoutDefault = 5000;

        /// <summary>
        /// A stop <see cref="ManualResetEvent"/> that can be used to stop this thread using the internal
        /// <see cref="Stop"/> method
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Start the running the Worker Thread <see cref="Thread"/> if necessary
        /// </summary>
        public virtual void Start()
        {
			_logger.Debug( $"Enter >>> {real_class_name}.Start()");

			// A Thread object can be started only once. To restart, set WorkerThread to null
			// first. That is also the only path that clears an earlier Stop signal.
			if (WorkerThread == null)
            {
                WorkerThread = new Thread(ThreadWrapper);
                _stopEvent.Reset();
            }

            if (ThreadManager.IsStopping())
            {
                throw new InvalidOperationException("Cannot start a thread while the service is shutting down.");
            }

            if (WorkerThread.IsAlive)
            {
                throw new InvalidOperationException("Cannot start a thread that is already running.");
            }

            // The instance is passed as state because ThreadWrapper is static and needs it to call
            // ThreadMain.
            WorkerThread.Start(this);

			_logger.Debug( $"Exit  <<< {real_class_name}.Start()");
		}

        /// <summary>
        /// Signal the Worker Thread to stop performing it's work using the .NET framework <see cref="ManualResetEvent"/> pattern
        /// </summary>
        public virtual void Stop()
        {
			_logger.Debug( $"Enter >>> {real_class_name}.Stop()");
			// This only signals and does not wait. The event is manual-reset, so every later
			// WaitForStop on this thread returns at once until it is reset in Start.
			_stopEvent.Set();
			_logger.Debug( $"Exit  <<< {real_class_name}.Stop()");
		}

        /// <summary>
        /// Notify the Worker Thread to stop performing it's work using the Abort method and
        /// the related exceptions to signal stopping
        /// </summary>
        public void ForceAbort()
        {
			_logger.Debug( $"Enter >>> {real_class_name}.ForceAbort()");

			// If the Worker Thread has not stopped
			if (WorkerThread != null && WorkerThread.IsAlive)
            {
				// The abort arrives as a ThreadAbortException, which the catch in ThreadWrapper
				// logs.
				_logger.Debug($"Forcing Abort on thread: {WorkerThread.ManagedThreadId}");

                // Abort the thread
                WorkerThread.Abort();
            }

			_logger.Debug( $"Exit  <<< {real_class_name}.ForceAbort()");
		}

        /// <summary>
        /// Request that the Worker Thread stop and wait the specified time before trying to stop and
        /// forcing the Worker Thread to Abort.
        /// </summary>
        /// <param name="timeout">Number of milliseconds to wait before forcing the Worker Thread to stop</param>
        /// <returns></returns>
        public bool Join(int timeout)
        {
			_logger.Debug( $"Enter >>> {real_class_name}.Join({timeout})");

			bool rVal = true;

            // If the Worker Thread is still running
            if (WorkerThread != null && WorkerThread.IsAlive)
            {
                // Make sure we are not stopping the thread we are currently in or that would cause a deadlock
                if (ThreadManager.GetCurrentWorkerThread()?.WorkerThread.ManagedThreadId == WorkerThread.ManagedThreadId)
                {
                    // A thread joining itself would never finish, so this is refused rather than
                    // left to hang.
                    throw new InvalidOperationException(
                        $"Error: Attempting to 'join' (wait for complete) of the thread that we are currently in.  That's not going to work.  ThreadID={WorkerThread.ManagedThreadId}");
                }

                // This is true when no thread exists or it has already ended.
                rVal = JoinWorkerThread(timeout);
            }

			_logger.Debug( $"Exit  <<< {real_class_name}.Join({timeout}), return {rVal}");

			return rVal;
		}

		private bool JoinWorkerThread(int timeout)
		{
			_logger.Debug( $"Enter >>> {real_class_name}.JoinWorkerThread({timeout})");
			bool rVal = true;

			// Call Join on the Worker Thread asking it to stop itself
			// Loop at 250ms intervals
			// Pass control to the ThreadManager to add additional timeout while the service/process is shutting down
			int noSignalCount = 0;              // Count of iterations since last 'signal'
			int sliceTimeout = 250;             // ms between checks for thread exit conditions
			// The wait runs in 250 ms slices. With timeout 1000 it gives up after 4 slices. With
			// timeout 300 it gives up after 2 slices (500 ms). With 0 it still waits one slice,
			// and with -1 it waits until the thread exits.
			while (rVal && !WorkerThread.Join(sliceTimeout))
			{
				// If the thread manager tells us we are shutting down, the timeout time can be increased
				if (ThreadManager.IsStopping())
				{
					// This is asked on every slice while shutting down, so each 250 ms wait
					// requests 500 ms more.
					ThreadManager.RequestAdditionalTime(500, _logger);
				}

				// Update counters for logging purposes
				noSignalCount += sliceTimeout;

				// Log something the first time we wait a "long time" for this thread.
				if (noSignalCount ==  2000)
					_logger.Debug($"We are waiting a long time for this thread to shut down: {WorkerThread.ManagedThreadId} {WorkerThread.Name}");

				// Stop waiting if we hit the timeout supplied - return that the thread did not stop
				if (timeout != -1 && noSignalCount >= timeout)
				{
					// This only reports the failure. Nothing here aborts the thread; that is left
					// to the caller through ForceAbort.
					rVal = false;   // Quit waiting, indicate caller had to abort or timeout etc
				}
			}

			_logger.Debug( $"Exit  <<< {real_class_name}.JoinWorkerThread({timeout}), return {rVal}");
			return rVal;
		}

        /// <summary>
        /// Waits the given number of milliseconds, unless we are shutting down and will stop waiting then
        /// </summary>
        /// <param name="timeoutMilliseconds">Times in milliseconds to wait</param>
        public static int WaitForStop(int timeoutMilliseconds)
        {
            // Assume the wait timed out
            int rVal = WaitHandle.WaitTimeout;

            // Get the current service thread and thread manager, if we can
            ServiceThread serviceThread = ThreadManager.GetCurrentWorkerThread();
            // If we are in a ServiceThread and in a ThreadManager
            if (serviceThread != null && ThreadManager.Instance != null)
            {
                // Dual monitors (thread, service)
                rVal = ThreadManager.DualWaitForTimeoutOrStop(serviceThread._stopEvent, timeoutMilliseconds);
            }
            // If we are in a ServiceThread, but the ThreadManager has not been setup
            else if (serviceThread != null)
            {
                // Without a ThreadManager, only this thread's own Stop can cut the wait short.
                if (serviceThread._stopEvent.WaitOne(timeoutMilliseconds))
                {
                    // 0 means this thread's stop event was signaled.
                    rVal = 0;
                }
            }
            // If we are in a Thread Manager, but not in a ServiceThread
            else if (ThreadManager.Instance != null)
            {
                // A service-wide stop reported as 0 is returned as 1, so callers can tell it apart
                // from this thread's own Stop.
                if (ThreadManager.WaitForTimeoutOrStop(timeoutMilliseconds) == 0)
                {
                    rVal = 1;
                }
            }
            // If we are in neither the ThreadManager or a ServiceThread, just do a Sleep()
            else
            {
                // Nothing can interrupt this path, so it always returns 258, which equals
                // WaitHandle.WaitTimeout.
                Thread.Sleep(timeoutMilliseconds);
            }

            // Return the reason why we stopped waiting
            return rVal;
        }

        /// <summary>
        /// Dispose the object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stopEvent?.Dispose();
            }
        }
		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
			// This keeps the standard dispose pattern, so a derived finalizer does not run after
			// an explicit Dispose.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
