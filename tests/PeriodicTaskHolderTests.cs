/*
 * Tests PeriodicTaskHolder, which runs its list of jobs in repeated rounds on its own thread. The
 * tests cover adding jobs, removing them by key, pausing and continuing, and stopping. WithHolder
 * starts a holder for each test, and Wait.Until polls each condition for up to 30 seconds.
 */
using System;
using System.Threading;
using Xunit;

namespace LormeDex.Tests
{
    public class PeriodicTaskHolderTests
    {
        /// <summary>
        /// StopWait sits in finally, so a failed assertion still ends the holder's thread.
        /// </summary>
        static void WithHolder(Action<PeriodicTaskHolder> body)
        {
            var holder = new PeriodicTaskHolder(5);
            holder.Start();
            try
            {
                body(holder);
            }
            finally
            {
                holder.StopWait();
            }
        }

        [Fact]
        public void RunsEachJobEveryRound()
        {
            int a = 0, b = 0;
            WithHolder(holder =>
            {
                Assert.NotNull(holder.AddTask(() => Interlocked.Increment(ref a)));
                holder.AddTask("key", () => Interlocked.Increment(ref b));
                // A job that throws neither ends the holder nor the process.
                holder.AddTask(() => { throw new InvalidOperationException("job fails"); });
                // Three runs of each counting job show that rounds repeat and keep going past the
                // job that throws.
                Wait.Until(() => Volatile.Read(ref a) >= 3 && Volatile.Read(ref b) >= 3);
            });
        }

        [Fact]
        public void RemovesFirstJobOfTheSameKeyReferenceAndAll()
        {
            int first = 0, second = 0, marker = 0;
            // This string equals "k" but is a separate object from the literal. RemoveTask("k")
            // fails, which shows that keys are matched by reference.
            var key = new string('k', 1);
            WithHolder(holder =>
            {
                holder.AddTask(key, () => Interlocked.Increment(ref first));
                holder.AddTask(key, () => Interlocked.Increment(ref second));
                // The holder is paused before removing jobs and resetting the counts, so no round
                // runs in the middle of these changes.
                holder.PauseWait();
                Assert.False(holder.RemoveTask("k"));
                // Only the first job with this key is removed. The second keeps counting while
                // first stays 0.
                Assert.True(holder.RemoveTask(key));
                first = second = 0;
                holder.Continue();
                Wait.Until(() => Volatile.Read(ref second) >= 2);
                holder.PauseWait();
                Assert.Equal(0, first);

                // RemoveAllTask also drops the second job. The new marker job shows that rounds
                // still run, and second stays 0.
                holder.RemoveAllTask();
                second = 0;
                holder.AddTask(() => Interlocked.Increment(ref marker));
                holder.Continue();
                Wait.Until(() => Volatile.Read(ref marker) >= 2);
                holder.PauseWait();
                Assert.Equal(0, second);
            });
        }

        [Fact]
        public void PausesAndContinues()
        {
            int count = 0;
            WithHolder(holder =>
            {
                holder.AddTask(() => Interlocked.Increment(ref count));
                holder.PauseWait();
                // PauseWait returns only after the holder reports Paused, and during the next 100
                // ms the count does not change.
                Assert.Equal(PeriodicTaskHolder.PauseState.Paused, holder.PauseMark);
                var seen = Volatile.Read(ref count);
                Thread.Sleep(100);
                Assert.Equal(seen, Volatile.Read(ref count));

                holder.Continue();
                Wait.Until(() => Volatile.Read(ref count) > seen);
                // Pause does not wait, so the test polls PauseMark until it reads Paused.
                holder.Pause();
                Wait.Until(() => holder.PauseMark == PeriodicTaskHolder.PauseState.Paused);
            });
        }

        [Fact]
        public void StopWaitEndsTheThreadAlsoFromAPause()
        {
            var holder = new PeriodicTaskHolder(5);
            holder.Start();
            holder.PauseWait();
            // StopWait must end the thread even from a pause; Wait.Returns fails instead of
            // hanging.
            Wait.Returns(holder.StopWait);

            var running = new PeriodicTaskHolder(5);
            running.Start();
            running.Stop();
            Wait.Returns(running.StopWait);

            // Once stopped, pausing does nothing and PauseWait returns at once.
            Wait.Returns(running.PauseWait);
            // After a stop, Pause leaves PauseMark at NonePause.
            running.Pause();
            Assert.Equal(PeriodicTaskHolder.PauseState.NonePause, running.PauseMark);

            // A holder never started has no round to wait for.
            Wait.Returns(new PeriodicTaskHolder(5).PauseWait);
        }
    }
}
