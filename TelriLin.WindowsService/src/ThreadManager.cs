using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Threading;

using TelriLin.Contracts.Logging;

namespace TelriLin.WindowsService
{
	/// <summary>
	/// This maintains a list of the threads created by the service and includes methods to assist with
	/// adding threads, waiting for threads to exit, telling the threads to stop, forcing non-responsive threads to exit, etc.
	/// This following code assumes that only one service is running at a time.
	/// </summary>
	class ThreadManager : IDisposable
	{
		private IMspLog _logger;
		private const string FullClassName = "TelriLin.WindowsService.ThreadManager";

		/// <summary>
		/// This is used to add additional time to the shutdown of the service so that it doesn't get killed
		/// by the service host while it is in the middle of its own shutdown.
		/// </summary>
		public Func<int, bool> TimeRequester;

		/// <summary>
		/// The name that the OS uses to distinguish this service from other windows services.
		/// </summary>
		public string ApplicationName;

		/// <summary>
		/// Holds the one and only instance of this singleton
		/// </summary>
		private static readonly object _instanceLockObject = new object();
		private static ThreadManager _instance;

		/// <summary>
		/// The lock only guards reading and replacing the reference. Callers must still expect
		/// null, because nothing is registered until a constructor runs.
		/// </summary>
		public static ThreadManager Instance
		{
			get
			{
				lock (_instanceLockObject)
				{
					return _instance;
				}
			}
			set
			{
				lock (_instanceLockObject)
				{
					_instance = value;
				}
			}
		}

		/// <summary>
		/// this list holds the threads that will be managed by the thread manager
		/// </summary>
		private readonly List<ServiceThread> _workers = new List<ServiceThread>();
		private readonly object _workerThreadLockObject = new object();

		/// <summary>
		/// Holds the windows event log so that we can write to it.
		/// </summary>
		private readonly EventLog _windowsEventLog = new EventLog();
		private readonly object _eventLogLockObject = new object();

		/// <summary>
		/// This is used to let the worker thread that receives the signal that the service
		/// needs to shutdown know about it.
		/// </summary>
		private readonly ManualResetEvent _serviceStopEvent = new ManualResetEvent(false);

		/// <summary>
		/// ThreadManager Constructor
		/// </summary>
		/// <param name="applicationName">This is the name that the OS uses to distinguish this service
		/// from other windows services.  It is also used as the name of the source when writing to
		/// the event log.</param>
		public ThreadManager(IMspLog logger, string applicationName)
		{
			_logger = logger;

			_logger?.Debug($"Enter >>> {FullClassName}..ctor(\"{applicationName}\")");

			this.ApplicationName = applicationName;

			//Register the current class as the one-and-only ThreadManager instance.
			ThreadManager.Instance = this;

			try
			{
				// Checking or creating an event source requires administrative rights. If this
				// fails, the constructor still completes, and later writes fail inside
				// WriteToEventLog, where they are logged and ignored.
				_windowsEventLog.Source = applicationName;
				_windowsEventLog.Log = "Application";

				// create event source if it doesn't already exist
				if (!EventLog.SourceExists(applicationName))
				{
					EventLog.CreateEventSource(applicationName, "Application");
				}
			}
			catch (SecurityException s)
			{
				_logger?.Warn("ThreadManager: Unable to connect to windows event log", s);
			}
			catch (Exception ex)
			{
				_logger?.Error("ThreadManager: Unable to connect to windows event log", ex);
			}

			_logger?.Debug($"Exit  <<< {FullClassName}..ctor(\"{applicationName}\")");
		}

		/// <summary>
		/// This lets the application wait on two events simultaneously.  
		/// In this case, it waits for a provided event or the service stop event.
		/// </summary>
		/// <param name="otherEvent">This is the event that the application wants to wait on in
		/// addition to the service shutdown event.</param>
		/// <param name="timeoutMilliseconds">This is the timeout for the wait to complete.</param>
		/// <returns>The index of the event that was signaled or ManualResetEvent.WaitTimeout if
		/// the wait timed out before either event was triggered.</returns>
		public static int DualWaitForTimeoutOrStop(WaitHandle otherEvent, int timeoutMilliseconds)
		{
			// WaitAny returns the index of the signaled handle. Index 0 is otherEvent and index 1
			// is the stop event. If both are signaled, 0 wins. When no manager is registered, only
			// otherEvent is watched, so 1 is never returned. If neither fires within the timeout,
			// WaitHandle.WaitTimeout is returned.
			return WaitHandle.WaitAny(ThreadManager.Instance != null ? new WaitHandle[] { otherEvent, ThreadManager.Instance._serviceStopEvent } : new WaitHandle[] { otherEvent }, timeoutMilliseconds);
		}




		/// <summary>
		/// Lets a thread know that the service or process is stopping or if it needs to just pause for some reason.
		/// </summary>
		/// <returns>True if the service is stopping, false if it doesn't know that yet.</returns>
		public static bool IsStopping()
		{
			// WaitOne(0) polls without blocking. The event is a ManualResetEvent, so once Stop
			// sets it, this keeps returning true until Start resets it.
			return ((ThreadManager.Instance != null) && ThreadManager.Instance._serviceStopEvent.WaitOne(0));
		}




		/// <summary>
		/// Runs the wait to completion.
		/// </summary>
		/// <param name="timeoutMilliseconds">This is the amount of time to wait before timing out.</param>
		/// <returns>0 - if the service is stopping.
		/// WaitHandle.WaitTimeout - if the timeout was exceeded before the service started stopping.</returns>
		public static int WaitForTimeoutOrStop(int timeoutMilliseconds)
		{
			int result;

			if (ThreadManager.Instance != null)
			{
				// A signaled stop event maps to 0, matching the index WaitAny would give for a
				// single handle. Callers can then compare against WaitHandle.WaitTimeout the same
				// way for both wait methods.
				result = ThreadManager.Instance._serviceStopEvent.WaitOne(timeoutMilliseconds) ? 0 : WaitHandle.WaitTimeout;
			}
			else
			{
				//The thread manager needs to have been created by now, but just in case...
				Thread.Sleep(timeoutMilliseconds);
				result = WaitHandle.WaitTimeout;
			}

			return result;
		}

		public static ServiceThread GetCurrentWorkerThread()
		{
			int cThreadId = Thread.CurrentThread.ManagedThreadId;
			ServiceThread worker = null;

			try
			{
				if (ThreadManager.Instance == null)
				{
					return null;
				}

				lock (ThreadManager.Instance._workerThreadLockObject)
				{
					// First throws if no entry matches. A worker whose WorkerThread is null also
					// throws here. Both cases fall into the catch below, and the method returns
					// null.
					worker = ThreadManager.Instance._workers.First(st => st.WorkerThread.ManagedThreadId == cThreadId);
				}
			}
			catch (Exception)
			{
				//This would get the InvalidOperationException if there is not a ServiceThread with the CurrentThread ID.
				//This is expected if this is called from somewhere that was not started by the ThreadManager.
			}

			return worker;
		}

		/// <summary>
		/// This will write a message to the windows event log.  If something goes wrong with the event
		/// log, it will effectively ignore the error and return.
		/// </summary>
		/// <param name="message">This is the message that you want written to the event log.</param>
		public void WriteToEventLog(string message)
		{
			WriteToEventLog(message, EventLogEntryType.Information);
		}

		/// <summary>
		/// This will write a message to the windows event log.  If something goes wrong with the event
		/// log, it will effectively ignore the error and return.
		/// </summary>
		/// <param name="message">This is the message that you want written to the event log.</param>
		/// <param name="eventType">This is the severity of the event that is being logged.</param>
		public void WriteToEventLog(string message, EventLogEntryType eventType)
		{
			_logger?.Debug($"Enter >>> {FullClassName}.WriteToEventLog(\"{message}\", {eventType})");

			// The write uses the registered instance's log and lock, so concurrent writers are
			// serialized on one EventLog.
			if (ThreadManager.Instance != null)
			{
				lock (ThreadManager.Instance._eventLogLockObject)
				{
					try
					{
						ThreadManager.Instance._windowsEventLog.WriteEntry(message, eventType);
					}
					catch (SecurityException s)
					{
						_logger?.Warn("ThreadManager: Unable to write to windows event log", s);
					}
					catch (Exception ex)
					{
						_logger?.Error("ThreadManager: Unable to write to windows event log", ex);
					}
				}
			}

			_logger?.Debug($"Exit  <<< {FullClassName}.WriteToEventLog(\"{message}\", {eventType})");
		}

		/// <summary>
		/// This is used to add a thread that needs to be managed by the service host.
		/// </summary>
		/// <param name="threadToAdd">The thread to add to the list.</param>
		public static void AddThread(ServiceThread threadToAdd)
		{
			ThreadManager.Instance?.AddThreadImp(threadToAdd);
		}

		private void AddThreadImp(ServiceThread threadToAdd)
		{
			_logger?.Debug($"Enter >>> {FullClassName}.AddThreadImp()");

			lock (this._workerThreadLockObject)
			{
				// The stop check runs under the same lock that StopThreads holds while asking
				// workers to stop. An add therefore either lands before that loop and is asked to
				// stop, or sees the event already set. A thread refused here is only logged and is
				// never tracked.
				if (IsStopping())
				{
					_logger?.Warn("ThreadManager: Cannot add a new thread while the service is stopping.");
				}
				else
				{
					this._workers.Add(threadToAdd);
				}
			}

			_logger?.Debug($"Exit  <<< {FullClassName}.AddThreadImp()");
		}

		/// <summary>
		/// This is used to remove a ServiceThread from the worker thread list.
		/// If the calling thread knows that it is about to finish, it can call this
		/// to prevent the manager from having to wait on it to exit during service shutdown.
		/// </summary>
		/// <param name="threadToRemove">Thread that is exiting and should not be waited on.</param>
		public static void RemoveThread(ServiceThread threadToRemove)
		{
			ThreadManager.Instance?.RemoveThreadImp(threadToRemove);
		}

		private void RemoveThreadImp(ServiceThread threadToRemove)
		{
			_logger?.Debug($"Enter >>> {FullClassName}.RemoveThreadImp()");

			lock (this._workerThreadLockObject)
			{
				this._workers.Remove(threadToRemove);
			}

			_logger?.Debug($"Exit  <<< {FullClassName}.RemoveThreadImp()");
		}

		/// <summary>
		/// This is used by the inheriting program to request additional time from the windows service host
		/// during start-up or stop operations if it they know that they are running longer than normal.
		/// </summary>
		/// <param name="milliseconds">The amount of time that the service operation needs in addition to the normal timeout.</param>
		/// <param name="logger"></param>
		public static void RequestAdditionalTime(int milliseconds, IMspLog logger)
		{
			try
			{
				// TimeRequester may be unset, in which case nothing is requested. The caller's
				// logger is used because this is static and may run when no manager is registered.
				ThreadManager.Instance?.TimeRequester?.Invoke(milliseconds);
			}
			catch (Exception ex)
			{
				logger?.Warn("Exception when requesting additional time for service to stop", ex);
			}
		}

		/// <summary>
		/// This is used to tell the thread manager that it can start using its current resources.
		/// </summary>
		public void Start()
		{
			_logger?.Debug($"Enter >>> {FullClassName}.Start()");

			// Resetting lets a manager that was stopped earlier accept threads and waits again.
			this._serviceStopEvent.Reset();
			this.WriteToEventLog("Service Starting...");

			_logger?.Debug($"Exit  <<< {FullClassName}.Start()");
		}

		/// <summary>
		/// This is used to tell the thread manager that the service is shutting down.  
		/// Any managed threads will be asked to shut down.
		/// It will also try to determine if any of the threads are not responding to the shutdown
		/// request in a timely manner and will forcibly shut those down.
		/// It will clear the worker thread list when all threads have been cleaned up.
		/// </summary>
		public void Stop()
		{
			_logger?.Debug($"Enter >>> {FullClassName}.Stop()");

			// Indicate to the protected methods that the process has been signalled to 
			// stop.
			this._serviceStopEvent.Set();

			this.WriteToEventLog("Service Stopping...");

			// Every worker is asked to stop before any join, so they wind down in parallel. The
			// joins that follow still run one after another, so the worst-case wait is the sum of
			// the ShutdownTimeout values. For example, three hung workers at 1000 ms each cost up
			// to 3000 ms.
			this.StopThreads();

			_logger?.Debug("ThreadManager: Waiting for all managed threads to go away.");

			// Workers that did not exit in time are returned here. They are no longer in _workers,
			// so RemoveThread has no effect on them.
			List<ServiceThread> skippedWorkers = this.WaitForThreadsToStop();

			if (skippedWorkers.Count > 0)
			{
				// The list is changed in place. Threads that join are removed, so the report below
				// names only those still running.
				this.StopUncooperativeThreads(skippedWorkers);
			}

			/*The following code is basically just a sanity check that warns if all of the threads were not shut down properly.
			  It should not get called very often when things are going well.*/
			if (skippedWorkers.Count > 0)
			{
				foreach (ServiceThread skipped in skippedWorkers)
				{
					if (skipped.WorkerThread != null)
					{
						_logger?.Error($"ThreadManager: Managed thread with ID: {skipped.WorkerThread.ManagedThreadId} refused to exit despite our best efforts.");
					}
					else
					{
						_logger?.Error("ThreadManager: A Managed thread refused to exit despite our best efforts.  I have no idea what its ID is because something went wrong.");
					}
				}

				_logger?.Error("ThreadManager: We are exiting even though at least one thread hasn't exited properly.");
			}
			else
			{
				_logger?.Debug("ThreadManager: All managed threads shut down properly.");
			}

			_logger?.Debug($"Exit  <<< {FullClassName}.Stop()");
		}

		/// <summary>
		/// This is intended to clean up threads that refused to exit after repeated requests to do so.
		/// It is only expected to be called when one or more threads has refused to stop.  
		/// It is likely that only one thread will ever be in the list of unstopped threads.
		/// This method currently only gives the workers a very short time to shutdown since there is not really any reason for them to hang.
		/// </summary>
		/// <param name="skippedWorkers">A list of uncooperative threads to try to stop again first).</param>
		private void StopUncooperativeThreads(List<ServiceThread> skippedWorkers)
		{
			_logger?.Debug($"Enter >>> {FullClassName}.StopUncooperativeThreads()");

			if (skippedWorkers.Count > 0)
			{
				int index = 0;
				int loopCount = 0;

				do
				{
					// Each join waits up to 5000 ms. A successful join removes the thread and
					// restarts from index 0 without counting a pass. A failed join aborts the
					// thread and moves on. The loop gives up after two full passes. For example,
					// two threads that never exit cost about 2 passes × 2 threads × 5000 ms = 20
					// s, plus the abort calls.
					if (skippedWorkers[index].Join(5000))
					{
						skippedWorkers.RemoveAt(index);
						index = 0;
					}
					else
					{
						//If the join method returns false, it means the thread is still alive.
						//It is unresponsive to being asked to exit.  
						skippedWorkers[index].ForceAbort();

						index++;
					}

					// When the last remaining thread is removed, Count drops to 0. That also
					// counts as a pass, but the while condition ends the loop regardless.
					if (index >= skippedWorkers.Count)
					{
						//After each pass, start over; we give up after two passes over the already forcibly aborted threads.
						loopCount++;
						index = 0;
					}
				}
				while (loopCount < 2 && skippedWorkers.Count > 0);
			}

			_logger?.Debug($"Exit  <<< {FullClassName}.StopUncooperativeThreads()");
		}

		private void StopThreads()
		{
			_logger?.Debug($"Enter >>> {FullClassName}.StopThreads()");

			lock (this._workerThreadLockObject)
			{
				for (int i = 0; i < this._workers.Count; ++i)
				{
					ServiceThread worker = this._workers[i];
					_logger?.Debug($"ThreadManager: Stopping {worker.WorkerThread.ManagedThreadId} {worker.WorkerThread.Name}");
					worker.Stop();
				}
			}

			_logger?.Debug($"Exit  <<< {FullClassName}.StopThreads()");
		}

		/// <summary>
		/// Gives the threads a chance to shut down.
		/// </summary>
		/// <returns>A list (possibly an empty one) of the threads that refused to shutdown within the timeframe.</returns>
		private List<ServiceThread> WaitForThreadsToStop()
		{
			_logger?.Debug($"Enter >>> {FullClassName}.WaitForThreadsToStop()");
			List<ServiceThread> tooSlowWorkers = new List<ServiceThread>();

			ServiceThread worker;
			do
			{
				lock (this._workerThreadLockObject)
				{
					if (this._workers.Count > 0)
					{
						worker = this._workers[0];
						
						// Each worker is taken off _workers under the lock, but the Join below
						// runs outside it. A worker calling RemoveThread while exiting therefore
						// does not block on the manager. Once this loop ends, _workers is empty.
						this._workers.Remove(worker);
					}
					else
					{
						worker = null;
					}
				}

				bool threadExited = false;

				if (worker != null)
				{
					// This only logs. The Join below uses ShutdownTimeout whatever its value.
					if (worker.ShutdownTimeout != ServiceThread.ShutdownTimeoutDefault)
					{
						_logger?.Debug($"ThreadManager: {worker.WorkerThread.Name} is a special SHUTDOWN case.  Allowing {worker.ShutdownTimeout} milliseconds for it to shut down.");
					}

					try
					{
						threadExited = worker.Join(worker.ShutdownTimeout);
					}
					catch (Exception ex)
					{
						//Worst case scenario here is that we lose track of the thread on a Join error and the service doesn't shut down well.
						//  The user may have to kill the service via the service controller.
						_logger?.Debug($"ThreadManager: Exception while trying to 'join' shutdown thread {worker.WorkerThread.Name} {ex.Message}");
						_logger?.Debug($"ThreadManager: Static sleeping the timeout allotment {worker.ShutdownTimeout}");
						// Sleeping keeps the overall shutdown timing close to what a successful
						// Join would have taken. threadExited stays false, so the worker is
						// treated as too slow.
						Thread.Sleep(worker.ShutdownTimeout);
					}

					if (!threadExited)
					{
						tooSlowWorkers.Add(worker);
						_logger?.Debug($"Thread {worker.WorkerThread.Name} has still not exited. Trying again.");
					}
				}
			}
			while (worker != null);

			_logger?.Debug($"Exit  <<< {FullClassName}.WaitForThreadsToStop()");

			return tooSlowWorkers;
		}


		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_windowsEventLog?.Dispose();
				_serviceStopEvent?.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
