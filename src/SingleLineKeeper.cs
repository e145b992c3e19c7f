/*
 * Runs work one item at a time, in order, on a single background thread per instance. BeginInvoke
 * wraps a function in an action that stores its result or exception in a shared SLStateCore and
 * then marks it finished. AddWork queues that action, and AnmWorking dequeues and runs the queued
 * actions in order. The returned SLResult reads the same core to poll, block or attach a callback,
 * and Invoke is BeginInvoke plus a blocking wait. Each worker thread is also pushed onto a static
 * stack, so AbortAllSKPThreads reaches the workers of every instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Delta5ToolKit;

namespace LormeDex
{
    public class SingleLineKeeper
    {
        /// <summary>
        /// Result is guarded by locking the core itself. isFin is volatile so a waiting thread sees
        /// it once set, and the worker stores Result or exception before setting it.
        /// </summary>
        public class SLStateCore<RT>
        {
            public RT Result
            {
                get
                {
                    lock (this)
                    {
                        return result;
                    }
                }
                set
                {
                    lock (this)
                    {
                        result = value;
                    }
                }
            }
            RT result = default(RT);
            
            public volatile bool isFin = false;

            public Action<RT> callBack;

            public Exception exception = null;

        }
        public class SLResult<RT>
        {
            SLStateCore<RT> core;

            public SLResult(SLStateCore<RT> core)
            {
                this.core = core;
            }

            public bool IsFinish
            {
                get
                {
                    return core.isFin;
                }
            }

            public Exception CurError
            {
                get
                {
                    return core.exception;
                }
            }

            /// <summary>
            /// The callback runs on a thread-pool task after completion and only when no exception
            /// was stored. Each call starts one more task.
            /// </summary>
            public void SetCallBack(Action<RT> callBack)
            {
                core.callBack = callBack;
                Task.Run(() =>
                {
                    WaitFinish();
                    if (core.exception == null && callBack != null)
                    {
                        callBack(core.Result);
                    }
                });
            }

            /// <summary>
            /// Spins without sleeping or yielding until isFin is set, keeping the calling thread
            /// busy for the whole wait.
            /// </summary>
            void WaitFinish()
            {
                do
                {
                    
                }
                while (!this.IsFinish);
            }

            public RT WaitResult()
            {
                WaitFinish();
                if (core.exception != null)throw core.exception;
                return core.Result;
            }

            public RT Result
            {
                get
                {
                    return WaitResult();
                }
            }

            /// <summary>
            /// Does not wait, so it yields default(RT) until the work has stored its result.
            /// </summary>
            public RT CurResult
            {
                get
                {
                    return core.Result;
                }
            }
        }

        /// <summary>
        /// Shared by all instances; entries leave only through AbortAllSKPThreads, so ended threads
        /// stay listed until then.
        /// </summary>
        static ConcurrentStack<Thread> workingThreadStack = new ConcurrentStack<Thread>();
        public static void AbortAllSKPThreads()
        {
            // Pops until the stack is empty; a failed TryPop just leads back to the Count test.
            while(workingThreadStack.Count != 0)
            {
                Thread thd;
                if (workingThreadStack.TryPop(out thd))
                {
                    thd.Abort();
                }
            }
        }


        /// <summary>
        /// Caps pending actions at 256; the action being run is not counted, since it is dequeued
        /// before it runs.
        /// </summary>
        const int WorkQueMaxCount = 256;
        object wqEntrance = new object();
        Queue<Action> workQue = new Queue<Action>(WorkQueMaxCount);
        volatile bool runMark = true;
        volatile bool finishRun = false;
        public SingleLineKeeper()
        {
            Thread thd = new Thread(AnmWorking);
            thd.IsBackground = true;
            workingThreadStack.Push(thd);
            thd.Start();
        }

        public class WorkOverFlowException : DException{
            public WorkOverFlowException(string msg):base(msg){}
        }

        void AddWork(Action behv)
        {
            // After StopRequest, new work is refused with InvalidOperationException.
            if (!runMark)
            {
                throw new InvalidOperationException("单线操作模块已经停止,不能再添加任务了");
            }
            lock (wqEntrance)
            {
                // With 256 actions already queued, the next call throws WorkOverFlowException
                // instead of blocking.
                if (workQue.Count < WorkQueMaxCount){
                    workQue.Enqueue(behv);
                }else{
                    throw new WorkOverFlowException("工作队列已满,无法添加更多工作。考虑是否是并发的行为太多或工作持续时间太久所致,不推荐这样的操作方式。");
                }
            }
        }

        void AnmWorking()
        {
            try
            {
                Action act = null;
                bool hasWork = false;
                // SpinOnce on an empty queue starts with short spins and moves toward yielding as
                // idle passes add up. Reset after each action restarts that growth.
                var spw = new SpinWait();
                while (runMark)
                {
                    try
                    {
                        lock (wqEntrance)
                        {
                            hasWork = workQue.Count != 0;
                            if (hasWork)
                            {
                                // The action is taken under the lock but run outside it, so
                                // AddWork is not blocked while work runs.
                                act = workQue.Dequeue();
                            }
                        }
                        if (hasWork)
                        {
                            spw.Reset();
                            //能产生执行工作的情形,重置线程自旋计数器
                            act?.Invoke();
                        }
                        else
                        {
                            spw.SpinOnce();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing action is traced and skipped, and the loop goes on to the next
                        // one.
                        Trace.WriteLine("SLK #2 发现异常:" + e);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("SLK #1 发现异常:" + e);
            }
            finally
            {
                // finishRun is set however the loop ends, and StopAndWait waits for that flag.
                finishRun = true;
            }
        }
    
        /// <summary>
        /// Only clears the flag: actions still queued are never run, and their results never report
        /// finished.
        /// </summary>
        public void StopRequest()
        {
            runMark = false;
        }

        public void StopAndWait()
        {
            StopRequest();
            // Spins until the worker sets finishRun, which happens only after the action already
            // running returns.
            do{
                //nothing
            }while(!finishRun);
        }

        public bool StopAndWait(int timeOutMiliSeconds)
        {
            StopRequest();
            var lwell = new LoopWell(timeOutMiliSeconds, "等待单线操作支持模块结束操作失败。");
            while (!finishRun)
            {
                // Returns false as soon as lwell.Check_ fails; true means the worker has ended.
                if (!lwell.Check_())return false;
            }
            return true;
        }

        public SLResult<ResultType> BeginInvoke<ResultType>(Func<ResultType> fun)
        {
            SLStateCore<ResultType> ctrl = new SLStateCore<ResultType>();
            var res = new SLResult<ResultType>(ctrl);
            // Result or exception is stored before finally sets isFin, so a waiter that sees isFin
            // reads the final outcome.
            Action act = () =>
            {
                try
                {
                    ctrl.Result = fun();
                }
                catch (Exception e)
                {
                    ctrl.exception = e;
                }
                finally
                {
                    ctrl.isFin = true;
                }
            };
            // If AddWork throws because the keeper has stopped or the queue is full, nothing is
            // queued and no result is returned.
            AddWork(act);
            return res;
        }

        public SLResult BeginInvoke(Action act)
        {
            // Wraps the action as a function returning null so the generic path serves both forms.
            var res = BeginInvoke<object>(() => { act();return null;});
            return new SLResult(res);
        }


        /// <summary>
        /// Wraps SLResult&lt;object&gt; for work that has no result value, passing through its
        /// state and waits.
        /// </summary>
        public class SLResult
        {
            SLResult<object> inner;
            
            public Exception CurError
            {
                get
                {
                    return inner.CurError;
                }
            }

            public SLResult(SLStateCore<object> core)
            {
                inner = new SLResult<object>(core);
            }

            public SLResult(SLResult<object> inner)
            {
                this.inner = inner;
            }

            public bool IsFinish
            {
                get
                {
                    return inner.IsFinish;
                }
            }

            public void SetCallBack(Action callBack)
            {
                // Drops the null result; as in the generic form, the callback is not called when
                // the action threw.
                inner.SetCallBack((r) => callBack());
            }

            public void Wait()
            {
                inner.WaitResult();
            }
        }

        public ResultType Invoke<ResultType>(Func<ResultType> fun)
        {
            // Blocks until the worker runs fun. Called from inside a running action of the same
            // instance, it waits on work that cannot start until that action returns.
            return BeginInvoke(fun).Result;
        }

        public void Invoke(Action act)
        {
            BeginInvoke(act).Wait();
        }
    }
}
