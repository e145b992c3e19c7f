using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// AbortAllSKPThreads aborts every keeper's worker in the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDex.Tests
{
    static class Wait
    {
        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "condition not met in time");
                Thread.Sleep(5);
            }
        }

        public static void Returns(Action call)
        {
            Returns(() => { call(); return true; });
        }

        // For calls that block: fails instead of hanging when the call does not return.
        public static T Returns<T>(Func<T> call)
        {
            var task = Task.Run(call);
            Assert.True(task.Wait(30000), "call did not return in time");
            return task.Result;
        }
    }
}
