using System;
using System.Threading.Tasks;

namespace Alretro.Threading
{
    public delegate void TaskWorkerStopped(TaskWorker worker, Object obj);

    public delegate void TaskWorkerStart(TaskWorkerState workerState);

    public delegate void ParameterizedTaskWorkerStart(TaskWorkerState workerState, Object args);

    public class TaskWorker
    {
        /// <summary>
        /// Unstarted and Stopped both allow Start; Running and StopRequested make Start throw.
        /// </summary>
        private enum State
        {
            Running = 0,
            StopRequested = 1,
            Unstarted = 2,
            Stopped = 4,
        }

        public event TaskWorkerStopped ThreadWorkerStopped;

        public object Tag { get; set; }

        /// <summary>
        /// Indicates whether background ThreadWorker is running
        /// </summary>
        /// <returns>
        /// true if background ThreadWorker is running; otherwise, false.
        /// </returns>
        public bool IsRunning { get { lock (syncState) { return workerState == State.Running; } } }
        /// <summary>
        /// Indicates whether background ThreadWorker hasn't been started yet
        /// </summary>
        /// <returns>
        /// true if background ThreadWorker hasn't been started; otherwise, false.
        /// </returns>
        public bool IsUnstarted { get { lock (syncState) { return workerState == State.Unstarted; } } }
        /// <summary>
        /// Indicates whether background ThreadWorker was stopped
        /// </summary>
        /// <returns>
        /// true if background ThreadWorker was stopped; otherwise, false.
        /// </returns>
        public bool IsStopped { get { lock (syncState) { return workerState == State.Stopped; } } }
        /// <summary>
        /// Indicates whether background ThreadWorker has received request to stop
        /// If ThreadWorker respects, status will change to IsStopped
        /// </summary>
        /// <returns>
        /// true if background ThreadWorker received request to stop; otherwise, false.
        /// </returns>
        public bool IsStopRequested { get { lock (syncState) { return workerState == State.StopRequested; } } }

        /// <summary>
        /// Requests the ThreadWorker stop.
        /// </summary>
        public void Stop()
        {
            lock (syncState)
            {
                // A stop request only applies to a running worker, so stopping an unstarted or
                // stopped worker leaves its state unchanged.
                if (workerState == State.Running)
                    workerState = State.StopRequested;
            }
        }

        private Delegate workerDelegate = null;

        private System.Threading.Tasks.Task task = null;

        private readonly object syncState = new object();
        
        private State workerState = State.Unstarted;

        public TaskWorker(TaskWorkerStart workDelegate)
        {
            if (workDelegate == null)
                throw new ArgumentNullException("workDelegate");

            this.workerDelegate = workDelegate;
            this.workerState = State.Unstarted;
        }

        public TaskWorker(ParameterizedTaskWorkerStart workDelegate)
        {
            if (workDelegate == null)
                throw new ArgumentNullException("workDelegate");

            this.workerDelegate = workDelegate;
            this.workerState = State.Unstarted;
        }

        /// <summary>
        /// Runs on the task; the finally block marks the worker Stopped and raises
        /// ThreadWorkerStopped even when the delegate throws.
        /// </summary>
        private void ParameterizedWork(Object parameter)
        {
            ParameterizedTaskWorkerStart start = (ParameterizedTaskWorkerStart)this.workerDelegate;
            TaskWorkerState workerState = new TaskWorkerState(this);
            try
            {
                start(workerState, parameter);
            }
            finally
            {
                // State is set to Stopped before the event is raised, so handlers see IsStopped as
                // true and may call Start again.
                lock (syncState)
                {
                    this.workerState = State.Stopped;
                }

                // The event is raised outside the lock so a handler that reads state or calls
                // Start does not deadlock on syncState.
                if (this.ThreadWorkerStopped != null)
                    this.ThreadWorkerStopped(this, parameter);
            }
        }

        /// <summary>
        /// Same as ParameterizedWork, but the stopped event is raised with a null parameter.
        /// </summary>
        private void Work()
        {
            TaskWorkerStart start = (TaskWorkerStart)this.workerDelegate;
            TaskWorkerState workerState = new TaskWorkerState(this);
            try
            {
                start(workerState);
            }
            finally
            {
                lock (syncState)
                {
                    this.workerState = State.Stopped;                    
                }

                if (this.ThreadWorkerStopped != null)
                    this.ThreadWorkerStopped(this, null);
            }
        }

        /// <summary>
        /// Begins execution of the thread worker
        /// </summary>
        /// <exception cref="System.InvalidOperationException">If the worker was created with a different start delegate</exception>
        public void Start()
        {
            lock (syncState)
            {
                // The check is repeated under the lock that starts the task, so of two
                // concurrent Start calls only one starts it.
                if (this.workerState == State.Running || this.workerState == State.StopRequested)
                    throw new Exception("The caller attempted to start a thread worker that is already running");
            }

            // A worker built with the parameterized delegate must be started with Start(object);
            // otherwise this throws.
            TaskWorkerStart start = this.workerDelegate as TaskWorkerStart;

            if (start == null)
            {
                throw new System.InvalidOperationException("InvalidOperation_ThreadWrongThreadStart");
            }

            // The previous task may still be finishing its finally block after the state turned
            // Stopped; waiting lets it complete before a new one replaces it. A handler of
            // ThreadWorkerStopped runs on that task and does not wait for itself.
            if (task != null && task.Id != Task.CurrentId && task.Status != TaskStatus.RanToCompletion && task.Status != TaskStatus.Canceled && task.Status != TaskStatus.Faulted)
                task.Wait();

            lock (syncState)
            {
                if (this.workerState == State.Running || this.workerState == State.StopRequested)
                    throw new Exception("The caller attempted to start a thread worker that is already running");
                // LongRunning asks the scheduler for a dedicated thread, since the work is
                // expected to loop until a stop request.
                this.task = new Task(this.Work, TaskCreationOptions.LongRunning);
                this.task.Start();
                // Running is set after Task.Start, still under the lock, so Work cannot mark the
                // worker Stopped until Running has been written.
                this.workerState = State.Running;
            }
        }

        /// <summary>
        /// Begins execution of the thread worker
        /// </summary>
        /// <exception cref="System.InvalidOperationException">If the worker was created with a different start delegate</exception>
        public void Start(object parameter)
        {
            lock (syncState)
            {
                if (this.workerState == State.Running || this.workerState == State.StopRequested)
                    throw new Exception("The caller attempted to start a thread worker that is already running");
            }

            // A worker built with the parameterless delegate must be started with Start();
            // otherwise this throws.
            ParameterizedTaskWorkerStart start = this.workerDelegate as ParameterizedTaskWorkerStart;

            if (start == null)
            {
                throw new System.InvalidOperationException("InvalidOperation_ThreadWrongThreadStart");
            }
            
            if (task != null && task.Id != Task.CurrentId && task.Status != TaskStatus.RanToCompletion && task.Status != TaskStatus.Canceled && task.Status != TaskStatus.Faulted)
                task.Wait();

            lock (syncState)
            {
                if (this.workerState == State.Running || this.workerState == State.StopRequested)
                    throw new Exception("The caller attempted to start a thread worker that is already running");
                this.task = new Task(this.ParameterizedWork, parameter, TaskCreationOptions.LongRunning);
                this.task.Start();
                this.workerState = State.Running;
            }
        }

        /// <summary>
        /// Waits on the most recent task only; exceptions from the delegate surface here wrapped in
        /// an AggregateException.
        /// </summary>
        public void Join()
        {
            if(task == null)
                throw new Exception("The caller attempted to join a thread worker that was not started yet");

            task.Wait();
        }

        /// <summary>
        /// Returns false if the task has not finished within the timeout.
        /// </summary>
        public bool Join(int millisecondsTimeout)
        {
            if (task == null)
                throw new Exception("The caller attempted to join a thread worker that was not started yet");

            return task.Wait(millisecondsTimeout);
        }

        public bool Join(TimeSpan timeout)
        {
            if (task == null)
                throw new Exception("The caller attempted to join a thread worker that was not started yet");

            return task.Wait(timeout);
        }
    }
}
