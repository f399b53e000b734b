/*
 * Runs a delegate on a new dedicated thread and tracks its life cycle in a state field guarded by
 * one lock. The state goes from Unstarted to Running on Start, to StopRequested on Stop, and to
 * Stopped once the delegate returns or throws. Stopping is cooperative: the delegate receives a
 * ThreadWorkerState and polls its IsStopRequested, and nothing interrupts the thread. A stopped
 * worker can be started again; each Start first joins the previous thread, and the delegate kind
 * chosen at construction fixes which Start overload is accepted.
 */
using System;
using System.Threading;

namespace Alretro.Threading
{
	public delegate void ThreadWorkerStopped(ThreadWorker worker, Object obj = null);

	public delegate void ParameterizedThreadWorkerStart(ThreadWorkerState workerState, Object args);

	public delegate void ThreadWorkerStart(ThreadWorkerState workerState);

	/// <summary>
	/// Handle given to the running delegate, exposing only whether its worker has been asked to
	/// stop.
	/// </summary>
	public class ThreadWorkerState
	{

		internal ThreadWorkerState(ThreadWorker worker)
		{
			this.worker = worker;
		}

		private ThreadWorker worker = null;

		public Boolean IsStopRequested
		{
			get
			{
				return worker.IsStopRequested;
			}
		}

	}

	public class ThreadWorker
	{

		/// <summary>
		/// Raised on the worker thread after the state becomes Stopped, even when the delegate
		/// throws; the parameterized form passes the start parameter as obj.
		/// </summary>
		public event ThreadWorkerStopped ThreadWorkerStopped;

		public Object Tag { get; set; } = null;

		enum State
		{
			Running,
			StopRequested,
			Unstarted,
			Stopped = 4,
		}

		/// <summary>
		/// Holds either delegate kind; each Start overload checks that it matches.
		/// </summary>
		private Delegate workerDelegate = null;
		private Thread thread = null;
		private readonly Object syncState = new object();
		private State workerState = State.Unstarted;

		public Boolean IsRunning
		{
			get
			{
				lock(syncState)
				{
					return (workerState == State.Running);
				}
			}
		}

		public Boolean IsUnstarted
		{
			get
			{
				lock (syncState)
				{
					return (workerState == State.Unstarted);
				}
			}
		}

		public Boolean IsStopped
		{
			get
			{
				lock (syncState)
				{
					return (workerState == State.Stopped);
				}
			}
		}

		public Boolean IsStopRequested
		{
			get
			{
				lock (syncState)
				{
					return (workerState == State.StopRequested);
				}
			}
		}

		/// <summary>
		/// Only a Running worker moves to StopRequested; on an unstarted, stopped or already
		/// stopping worker this does nothing.
		/// </summary>
		public void Stop()
		{
			lock (syncState)
			{
				if (workerState != State.Running) return;
				workerState = State.StopRequested;
			}
		}

		/// <summary>
		/// Acts on the current thread only: before the first Start the setter is ignored, and each
		/// new Start creates an unnamed thread.
		/// </summary>
		public String Name
		{
			get
			{
				lock(syncState)
				{
					if (thread == null) return String.Empty;
					return thread.Name;
				}
			}
			set
			{
				lock(syncState)
				{
					if (thread == null) return;
					thread.Name = value;
				}
			}
		}

		public ThreadWorker(ThreadWorkerStart workDelegate)
		{
			if (workDelegate == null) throw new ArgumentNullException("workDelegate");
			this.workerDelegate = workDelegate;
			workerState = State.Unstarted;
		}

		public ThreadWorker(ParameterizedThreadWorkerStart workDelegate)
		{
			if (workDelegate == null) throw new ArgumentNullException("workDelegate");
			this.workerDelegate = workDelegate;
			workerState = State.Unstarted;
		}

		/// <summary>
		/// The finally block marks the worker Stopped and raises the event even if the delegate
		/// throws; the exception still ends the worker thread afterwards.
		/// </summary>
		private void ParameterizedWork(Object parameter)
		{
			var workDelegate = (ParameterizedThreadWorkerStart)workerDelegate;
			var threadWorkerState = new ThreadWorkerState(this);
			try
			{
				workDelegate(threadWorkerState, parameter);
			}
			finally
			{
				lock (syncState)
				{
					workerState = State.Stopped;
				}
				// Raised outside the lock, so a handler can query the state or start the worker
				// again without blocking on syncState.
				if (ThreadWorkerStopped != null) ThreadWorkerStopped(this, parameter);
			}
		}

		private void Work()
		{
			var workDelegate = (ThreadWorkerStart)workerDelegate;
			var threadWorkerState = new ThreadWorkerState(this);
			try
			{
				workDelegate(threadWorkerState);
			}
			finally
			{
				lock (syncState)
				{
					workerState = State.Stopped;
				}
				if (ThreadWorkerStopped != null) ThreadWorkerStopped(this);
			}
		}

		public void Start()
		{
			lock(syncState)
			{
				// A stop request still counts as running, because the old thread may not have
				// returned yet.
				if (workerState == State.Running || workerState == State.StopRequested) throw new ThreadStateException("The caller attempted to start a thread worker that is already running");
			}
			// A worker built with the parameterized delegate must use Start(Object), and the
			// reverse.
			var workDelegate = workerDelegate as ThreadWorkerStart;
			if (workDelegate == null)
			{
				throw new System.InvalidOperationException("InvalidOperation_ThreadWrongThreadStart");
			}

			// Waits for the previous thread before replacing it, so two threads never run the same
			// delegate at once; a handler of ThreadWorkerStopped runs on that thread and does not wait.
			if (thread != null && thread != Thread.CurrentThread && (thread.ThreadState != ThreadState.Stopped || thread.ThreadState != ThreadState.Unstarted)) thread.Join();

			lock (syncState)
			{
				thread = new Thread(Work);
				thread.Start();
				// Set while the lock is still held: a delegate that finishes at once waits in its
				// finally block for this lock, so its Stopped is not overwritten with Running.
				workerState = State.Running;
			}
			return;
		}

		public void Start(Object parameter)
		{
			lock (syncState)
			{
				if (workerState == State.Running || workerState == State.StopRequested) throw new ThreadStateException("The caller attempted to start a thread worker that is already running");
			}
			var workDelegate = workerDelegate as ParameterizedThreadWorkerStart;
			if (workDelegate == null)
			{
				throw new System.InvalidOperationException("InvalidOperation_ThreadWrongThreadStart");
			}

			// Joins the previous thread for the same reason as in Start().
			if (thread != null && thread != Thread.CurrentThread && (thread.ThreadState != ThreadState.Stopped || thread.ThreadState != ThreadState.Unstarted)) thread.Join();

			lock (syncState)
			{
				thread = new Thread(ParameterizedWork);
				thread.Start(parameter);
				workerState = State.Running;
			}
			return;
		}

		/// <summary>
		/// Waits for the most recently started thread, and throws if Start was never called.
		/// </summary>
		public void Join()
		{
			if (thread == null) throw new ThreadStateException("The caller attempted to join a thread worker that was not started yet");
			thread.Join();
		}

		/// <summary>
		/// Returns false if the thread is still running when the timeout expires.
		/// </summary>
		public Boolean Join(Int32 millisecondsTimeout)
		{
			if (thread == null) throw new ThreadStateException("The caller attempted to join a thread worker that was not started yet");
			return thread.Join(millisecondsTimeout);
		}

		public Boolean Join(TimeSpan timeout)
		{
			if (thread == null) throw new ThreadStateException("The caller attempted to join a thread worker that was not started yet");
			return thread.Join(timeout);
		}

	}

}
