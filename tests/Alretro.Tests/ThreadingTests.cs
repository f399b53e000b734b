/*
 * Tests ThreadWorker and TaskWorker. Each runs a delegate that polls state.IsStopRequested to end
 * after Stop, and raises ThreadWorkerStopped with the object given to Start. Each can be started
 * again once a run ends, including from inside that event. ManualResetEventSlim signals with
 * 5-second waits keep a broken worker from hanging the test run.
 */
using System.Threading;
using Alretro.Threading;
using Xunit;

namespace Alretro.Tests
{
    public class ThreadingTests
    {
        [Fact]
        public void ThreadWorkerStopsWhenAskedAndReportsIt()
        {
            object stoppedWith = null;
            using (ManualResetEventSlim started = new ManualResetEventSlim())
            using (ManualResetEventSlim stopped = new ManualResetEventSlim())
            {
                ThreadWorker worker = new ThreadWorker((state, args) =>
                {
                    started.Set();
                    while (!state.IsStopRequested) Thread.Sleep(1);
                });
                worker.ThreadWorkerStopped += (w, obj) => { stoppedWith = obj; stopped.Set(); };
                worker.Start("job");
                // Waiting for started makes sure the delegate is running before IsRunning and the
                // second Start are checked.
                Assert.True(started.Wait(5000));
                Assert.True(worker.IsRunning);
                // A second Start while the first run is still going throws.
                Assert.Throws<ThreadStateException>(() => worker.Start("again"));

                worker.Stop();
                worker.Join();
                // The test still waits on stopped instead of assuming the event has fired by the
                // time Join returns.
                Assert.True(stopped.Wait(5000));
                Assert.True(worker.IsStopped);
                Assert.Equal("job", stoppedWith);
            }
        }

        [Fact]
        public void ThreadWorkerCanBeStartedAgainAfterItEnds()
        {
            int runs = 0;
            ThreadWorker worker = new ThreadWorker(state => Interlocked.Increment(ref runs));
            // Before any Start, Join throws. Start with an argument also throws, because this
            // worker was built with the one-parameter delegate.
            Assert.Throws<ThreadStateException>(() => worker.Join());
            Assert.Throws<System.InvalidOperationException>(() => worker.Start(1));
            worker.Start();
            worker.Join();
            worker.Start();
            worker.Join();
            Assert.Equal(2, runs);
        }

        [Fact]
        public void WorkersStartAgainFromTheirStoppedHandler()
        {
            int threadRuns = 0, taskRuns = 0;
            using (ManualResetEventSlim threadDone = new ManualResetEventSlim())
            using (ManualResetEventSlim taskDone = new ManualResetEventSlim())
            {
                ThreadWorker thread = new ThreadWorker(state => Interlocked.Increment(ref threadRuns));
                // The handler restarts the worker from inside the stopped event while the count is
                // 1. The second stop sets threadDone, so the delegate runs exactly twice.
                thread.ThreadWorkerStopped += (w, obj) => { if (threadRuns == 1) w.Start(); else threadDone.Set(); };
                TaskWorker task = new TaskWorker((state, args) => Interlocked.Increment(ref taskRuns));
                // The TaskWorker handler passes obj back into Start, because this worker needs its
                // argument on every start.
                task.ThreadWorkerStopped += (w, obj) => { if (taskRuns == 1) w.Start(obj); else taskDone.Set(); };
                thread.Start();
                task.Start(1);
                Assert.True(threadDone.Wait(5000));
                Assert.True(taskDone.Wait(5000));
            }
        }

        [Fact]
        public void TaskWorkerStopsWhenAskedAndReportsIt()
        {
            using (ManualResetEventSlim started = new ManualResetEventSlim())
            using (ManualResetEventSlim stopped = new ManualResetEventSlim())
            {
                TaskWorker worker = new TaskWorker(state =>
                {
                    started.Set();
                    while (!state.IsStopRequested) Thread.Sleep(1);
                });
                worker.ThreadWorkerStopped += (w, obj) => stopped.Set();
                worker.Start();
                Assert.True(started.Wait(5000));
                // ThrowsAny accepts any exception type, so a second TaskWorker Start only has to
                // fail.
                Assert.ThrowsAny<System.Exception>(() => worker.Start());

                worker.Stop();
                Assert.True(worker.Join(5000));
                Assert.True(stopped.Wait(5000));
                Assert.True(worker.IsStopped);
            }
        }

        [Fact]
        public void TaskWorkerPassesItsParameter()
        {
            object seen = null;
            TaskWorker worker = new TaskWorker((state, args) => seen = args);
            // A TaskWorker built with the two-parameter delegate rejects a Start that has no
            // argument.
            Assert.Throws<System.InvalidOperationException>(() => worker.Start());
            worker.Start(42);
            worker.Join();
            Assert.Equal(42, seen);
        }
    }
}
