/*
 * Tests SingleLineKeeper, which runs queued jobs one at a time on a worker thread and hands back
 * SLResult objects. The tests cover job order, results, stored errors, blocking Invoke, callbacks,
 * the queue limit, stopping, and aborting workers. HoldWorker keeps the worker busy so that jobs
 * queue up behind it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Delta5ToolKit;
using Xunit;

namespace LormeDex.Tests
{
    public class SingleLineKeeperTests
    {
        // Queues a job that holds the worker until the gate opens, and returns once it has started.
        static SingleLineKeeper.SLResult HoldWorker(SingleLineKeeper keeper, ManualResetEventSlim gate)
        {
            var started = new ManualResetEventSlim();
            var held = keeper.BeginInvoke(() => { started.Set(); gate.Wait(); });
            // Waiting for the start means the held job is running, not still queued, which the
            // count in the overflow test needs.
            Assert.True(started.Wait(30000));
            return held;
        }

        [Fact]
        public void RunsJobsInOrderAndKeepsResultsAndErrors()
        {
            var keeper = new SingleLineKeeper();
            var order = new List<int>();
            // The failing job sits between two good ones, and the job after it still runs.
            var one = keeper.BeginInvoke(() => { order.Add(1); return "one"; });
            var failed = keeper.BeginInvoke<int>(() => { throw new FormatException("bad"); });
            var two = keeper.BeginInvoke(() => { order.Add(2); return 2; });

            // The worker runs jobs in order, so once job two is done, the first job and the failed
            // one are finished too, and the checks below cannot race.
            Assert.Equal(2, two.WaitResult());
            Assert.Equal("one", one.Result);
            Assert.True(one.IsFinish && failed.IsFinish);
            Assert.Equal(2, two.CurResult);
            Assert.Equal(new[] { 1, 2 }, order);

            Assert.IsType<FormatException>(failed.CurError);
            // Result rethrows the same exception object that CurError holds.
            Assert.Same(failed.CurError, Assert.Throws<FormatException>(() => failed.Result));
            Assert.Throws<FormatException>(() => failed.WaitResult());
            Assert.Null(two.CurError);
            keeper.StopAndWait();
        }

        [Fact]
        public void InvokesOnTheWorkerAndWaits()
        {
            var keeper = new SingleLineKeeper();
            var caller = Thread.CurrentThread.ManagedThreadId;
            // Invoke returns the job's value, here the worker's thread id, which is not the
            // caller's id.
            Assert.NotEqual(caller, keeper.Invoke(() => Thread.CurrentThread.ManagedThreadId));
            var ran = false;
            // Invoke waits for the job to finish, so the caller sees ran set to true.
            keeper.Invoke(() => { ran = true; });
            Assert.True(ran);

            var failed = keeper.BeginInvoke(() => { throw new FormatException("bad"); });
            Assert.Throws<FormatException>(() => failed.Wait());
            keeper.StopAndWait();
        }

        [Fact]
        public void CallsBackOnlyWhenTheJobSucceeded()
        {
            var keeper = new SingleLineKeeper();
            var failedCalled = false;
            // This callback must never run, because its job throws.
            keeper.BeginInvoke<int>(() => { throw new FormatException("bad"); })
                .SetCallBack(r => failedCalled = true);

            var got = 0;
            var gotEvent = new ManualResetEventSlim();
            keeper.BeginInvoke(() => 7).SetCallBack(r => { got = r; gotEvent.Set(); });
            var done = new ManualResetEventSlim();
            keeper.BeginInvoke(() => { }).SetCallBack(() => done.Set());

            Assert.True(gotEvent.Wait(30000));
            Assert.Equal(7, got);
            Assert.True(done.Wait(30000));
            // The failed job was queued before the done job and has finished by now; the pause
            // gives a wrongly made callback time to show.
            Thread.Sleep(100);
            Assert.False(failedCalled);
            keeper.StopAndWait();
        }

        [Fact]
        public void FullQueueRefusesTheNextJob()
        {
            var keeper = new SingleLineKeeper();
            var gate = new ManualResetEventSlim();
            HoldWorker(keeper, gate);
            // With the worker held, 256 jobs fill the queue, and one more raises
            // WorkOverFlowException.
            for (int i = 0; i < 256; ++i)
            {
                keeper.BeginInvoke(() => i);
            }
            var error = Assert.Throws<SingleLineKeeper.WorkOverFlowException>(() => keeper.BeginInvoke(() => 0));
            Assert.IsAssignableFrom<DException>(error);
            gate.Set();
            // Once the gate opens, the queued jobs run and the stop succeeds.
            Assert.True(keeper.StopAndWait(30000));
        }

        [Fact]
        public void StopsAndRefusesNewJobs()
        {
            var idle = new SingleLineKeeper();
            Assert.True(idle.StopAndWait(30000));
            // After a stop, new jobs are refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => idle.BeginInvoke(() => 1));

            var busy = new SingleLineKeeper();
            var gate = new ManualResetEventSlim();
            HoldWorker(busy, gate);
            // While the worker is held, StopAndWait(100) returns false and does not hang.
            Assert.False(Wait.Returns(() => busy.StopAndWait(100)));
            gate.Set();
            Assert.True(busy.StopAndWait(30000));

            var requested = new SingleLineKeeper();
            // StopRequest alone is enough to refuse new jobs.
            requested.StopRequest();
            Assert.Throws<InvalidOperationException>(() => requested.Invoke(() => { }));
            requested.StopAndWait();
        }

        [Fact]
        public void AbortAllEndsAStuckWorker()
        {
            var keeper = new SingleLineKeeper();
            var held = HoldWorker(keeper, new ManualResetEventSlim());
            // The held job's gate never opens. Aborting every keeper worker ends it, and
            // ThreadAbortException becomes its stored error.
            SingleLineKeeper.AbortAllSKPThreads();
            Assert.True(keeper.StopAndWait(30000));
            Assert.IsType<ThreadAbortException>(held.CurError);
        }
    }
}
