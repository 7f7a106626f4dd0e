// Stand-in for the host application's task scheduler and multicore workers (Nero.Framework.SmmBasics),
// which the plug-in is loaded into and which cannot be had here. Tasks and workers run on real threads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nero.Library;

namespace Nero.Framework.SmmBasics
{
    public enum TaskPriority
    {
        AboveNormal,
    }

    public enum TaskType
    {
        DetectFace,
    }

    public enum TaskSate
    {
        Pending,
        Suspended,
        Finished,
    }

    public class TaskStateChangedEventArgs : EventArgs
    {
        public TaskSate TaskState { get; set; }
    }

    /// <summary>
    /// A unit of work that the scheduler runs chunk by chunk.
    /// </summary>
    public abstract class Task : IDisposable
    {
        private volatile bool isAborted;

        protected Task(TaskPriority priority)
        {
        }

        public event EventHandler<TaskStateChangedEventArgs> StateChanged;

        public bool IsAborted
        {
            get { return this.isAborted; }
        }

        public void Abort()
        {
            this.isAborted = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal bool RunChunk()
        {
            return this.ProcessChunk();
        }

        internal void RaiseStateChanged(TaskSate state)
        {
            var handler = this.StateChanged;
            if (handler != null)
            {
                handler(this, new TaskStateChangedEventArgs { TaskState = state });
            }
        }

        /// <summary>
        /// Returns true while more chunks remain.
        /// </summary>
        protected abstract bool ProcessChunk();

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Runs each posted task on its own thread; Suspend and Resume pause and continue all running tasks.
    /// </summary>
    public sealed class TaskScheduler
    {
        private readonly ManualResetEvent resumed = new ManualResetEvent(true);
        private readonly List<Task> tasks = new List<Task>();
        private readonly List<Thread> threads = new List<Thread>();

        public static TaskScheduler Instance { get; } = new TaskScheduler();

        public void Post(Task task)
        {
            var thread = new Thread(() => this.Run(task)) { IsBackground = true };
            lock (this.tasks)
            {
                this.tasks.Add(task);
                this.threads.Add(thread);
            }

            thread.Start();
        }

        public void Suspend()
        {
            this.resumed.Reset();
            this.RaiseStateChanged(TaskSate.Suspended);
        }

        public void Resume()
        {
            this.resumed.Set();
            this.RaiseStateChanged(TaskSate.Pending);
        }

        /// <summary>
        /// Waits for every task posted so far to end; false when the time ran out first.
        /// </summary>
        public bool WaitIdle(int millisecondsTimeout)
        {
            Thread[] running;
            lock (this.tasks)
            {
                running = this.threads.ToArray();
            }

            return running.All(thread => thread.Join(millisecondsTimeout));
        }

        private void RaiseStateChanged(TaskSate state)
        {
            Task[] running;
            lock (this.tasks)
            {
                running = this.tasks.ToArray();
            }

            foreach (var task in running)
            {
                task.RaiseStateChanged(state);
            }
        }

        private void Run(Task task)
        {
            var more = true;
            while (more && !task.IsAborted)
            {
                if (this.resumed.WaitOne(10))
                {
                    more = task.RunChunk();
                }
            }

            lock (this.tasks)
            {
                this.tasks.Remove(task);
            }

            task.RaiseStateChanged(TaskSate.Finished);
            task.Dispose();
        }
    }

    /// <summary>
    /// Splits items over workers, one per core when multicore is on, each on its own thread.
    /// </summary>
    public sealed class MulticoreWorkerSet<T> : IDisposable
    {
        private readonly string name;
        private readonly int workerCount;
        private readonly Func<IEnumerable<T>, MulticoreWorkerBase> createWorker;
        private readonly ManualResetEvent resumed = new ManualResetEvent(true);
        private List<Thread> threads = new List<Thread>();

        public MulticoreWorkerSet(string name, bool isMulticore, Func<IEnumerable<T>, MulticoreWorkerBase> createWorker)
        {
            this.name = name;
            this.workerCount = isMulticore ? Environment.ProcessorCount : 1;
            this.createWorker = createWorker;
        }

        public IList<MulticoreWorkerBase> Workers { get; private set; }

        public bool IsRunning
        {
            get { return this.threads.Any(thread => thread.IsAlive); }
        }

        public void Reset(IEnumerable<T> items)
        {
            var list = items.ToList();
            this.Workers = Enumerable.Range(0, this.workerCount)
                .Select(slice => this.createWorker(list.Where((item, index) => index % this.workerCount == slice).ToList()))
                .ToList();
            this.threads = this.Workers.Select(worker => new Thread(() => worker.Run(this.resumed)) { IsBackground = true, Name = this.name }).ToList();
            this.threads.ForEach(thread => thread.Start());
        }

        public void Suspend()
        {
            this.resumed.Reset();
        }

        public void Resume()
        {
            this.resumed.Set();
        }

        public void Dispose()
        {
            this.resumed.Set();
            this.threads.ForEach(thread => thread.Join());
        }
    }

    public abstract class MulticoreWorkerBase
    {
        protected MulticoreWorkerBase(Func<bool> stopCallback)
        {
            this.StopCallback = stopCallback;
        }

        protected Func<bool> StopCallback { get; private set; }

        internal void Run(WaitHandle resumed)
        {
            try
            {
                while (resumed.WaitOne() && !this.StopCallback() && this.Process())
                {
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                this.OnCompleted();
            }
        }

        /// <summary>
        /// Handles the next item; false when none is left.
        /// </summary>
        protected abstract bool Process();

        protected virtual void OnCompleted()
        {
        }
    }
}
