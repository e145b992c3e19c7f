/*
 * Runs a set of registered actions again and again on one dedicated thread. Each round starts
 * every action as a thread-pool task, sleeps for the gap, then waits for all of them to finish.
 * The worker copies the list under taskEntrance, the same lock that guards adding and removing, so
 * changes take effect from the next round. Pause and PauseWait ask the worker to halt between
 * rounds through pauseMark, and Continue releases it. Start must be called once after
 * construction, and Stop ends the loop after the current round.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LormeDex
{
    public class PeriodicTaskHolder
    {
        public enum PauseState{
            NonePause,
            Pausing,
            Paused
        }

        /// <summary>
        /// The worker sleeps for this many milliseconds after starting a round's tasks. The sleep
        /// overlaps the tasks, so a round lasts at least gap and at least as long as its slowest
        /// task.
        /// </summary>
        int gap;
        Thread maintanceThd;
        readonly object taskEntrance = new object();
        readonly object pauseEntrance = new object();
        List<KeyValuePair<object, Action>> taskPairs = new List<KeyValuePair<object, Action>>();
        bool runMark = true;
        volatile PauseState pauseMark = PauseState.NonePause;
        public PauseState PauseMark
        {
            get
            {
                return pauseMark;
            }
        }

        public PeriodicTaskHolder(int gapMilliSec)
        {
            gap = gapMilliSec;
            maintanceThd = new Thread(AnmMaintance);
        }

        public void Start()
        {
            maintanceThd.Start();
        }

        public void Stop()
        {
            runMark = false;
        }

        public void StopWait()
        {
            Stop();
            maintanceThd.Join();
        }

        /// <summary>
        /// The new object is the task's key, and only that same reference removes the task, since
        /// RemoveTask compares by reference.
        /// </summary>
        public object AddTask(Action act)
        {
            var token = new object();
            AddTask(token, act);
            return token;
        }

        /// <summary>
        /// Duplicate keys are accepted, and RemoveTask drops only the first match, so each call
        /// removes one entry.
        /// </summary>
        public void AddTask(object key, Action act)
        {
            lock (taskEntrance)
            {
                taskPairs.Add(new KeyValuePair<object, Action>(key, act));
            }
        }

        public bool RemoveTask(object key)
        {
            lock (taskEntrance)
            {
                for (int i = 0; i < taskPairs.Count; ++i)
                {
                    if (object.ReferenceEquals(taskPairs[i].Key,key))
                    {
                        taskPairs.RemoveAt(i);
                        return true;
                    }
                }
            }
            return false;
        }

        public void RemoveAllTask()
        {
            lock (taskEntrance)
            {
                taskPairs.Clear();
            }
        }

        /// <summary>
        /// Blocks until the worker finishes its current round and reports Paused, so no job runs
        /// after this returns; does nothing once stopped, and returns too when the worker is not
        /// running (not started yet, or ended by a Stop while waiting).
        /// </summary>
        public void PauseWait()
        {
            if (!runMark)return;
            lock (pauseEntrance)
            {
                // Only NonePause moves to Pausing, so a repeated request while Pausing or Paused
                // changes nothing.
                if (pauseMark == PauseState.NonePause)pauseMark = PauseState.Pausing;
            }
            while(pauseMark!=PauseState.Paused && maintanceThd.IsAlive)
            {
                Thread.Sleep(1);
            }
        }

        public void Pause()
        {
            if (!runMark)return;
            lock (pauseEntrance)
            {
                if (pauseMark == PauseState.NonePause)pauseMark = PauseState.Pausing;
            }
        }

        /// <summary>
        /// Resets the state even when no pause was asked for, which cancels a Pausing request the
        /// worker has not yet reached.
        /// </summary>
        public void Continue()
        {
            lock (pauseEntrance)
            {
                pauseMark = PauseState.NonePause;
            }
        }

        void AnmMaintance()
        {
            var tasks = new List<Task>();
            // The loop tests runMark once per round, so a Stop takes effect only after the current
            // sleep and wait.
            while(runMark){
                tasks.Clear();
                lock (taskEntrance)
                {
                    for(int i = 0;i < taskPairs.Count;++i)
                    {
                        // The actions of one round run at the same time as each other, so none may
                        // rely on the order of another.
                        tasks.Add(Task.Run(taskPairs[i].Value));
                    }
                }
                Thread.Sleep(gap);
                // A job that throws makes WaitAll throw; its error is dropped so this thread lives
                // on and the next round runs every job again.
                try
                {
                    Task.WaitAll(tasks.ToArray());
                }
                catch (AggregateException)
                {
                }
                // The state is tested under pauseEntrance so Pause cannot change it between this
                // test and the move to Paused.
                Monitor.Enter(pauseEntrance);
                if(pauseMark == PauseState.Pausing)
                {
                    pauseMark = PauseState.Paused;
                    // The lock is released before waiting so that Continue, which takes the same
                    // lock, can reset the state.
                    Monitor.Exit(pauseEntrance);
                    while(pauseMark!=PauseState.NonePause)
                    {
                        Thread.Sleep(1);
                        // A Stop during a pause ends the thread from inside this wait, and the
                        // IsAlive check then lets PauseWait return.
                        if (!runMark)
                        {
                            return;
                        }
                    }
                }
                // Without a pause the lock is still held here and is released now; after a pause
                // it was already released above.
                if (Monitor.IsEntered(pauseEntrance))
                {
                    Monitor.Exit(pauseEntrance);
                }
            }
        }

    }
}
