/*
 * Handed to a worker delegate so it can poll whether its TaskWorker was asked to stop.
 */
namespace Alretro.Threading
{
    public class TaskWorkerState
    {
        private TaskWorker worker;

        internal TaskWorkerState(TaskWorker worker)
        {
            this.worker = worker;
        }

        public bool IsStopRequested { get { return worker.IsStopRequested; } }
    }
}
