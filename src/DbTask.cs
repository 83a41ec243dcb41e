/*
 * Base class for database jobs that run on a worker thread and report through three events:
 * progress, error and completion. A subclass implements Perform. Start runs Perform on a new
 * thread and, when it returns, sets a manual-reset event that WaitForCompletion blocks on.
 * Handlers are invoked synchronously on whichever thread raises them, which under Start is the
 * worker thread.
 */
using System;
using System.Threading;
using System.Data.SQLite;
using System.Runtime.CompilerServices;

namespace SqliteDbMigration
{
    public abstract class DbTask
    {
        #region Events

        /// <summary>
        /// No task shown passes true, so IsCanceled is always false in the shown code.
        /// </summary>
        public class TaskCompletedEventArgs : EventArgs
        {
            public TaskCompletedEventArgs()
            {
                IsCanceled = false;
            }

            public TaskCompletedEventArgs(bool isCanceled)
            {
                IsCanceled = isCanceled;
            }

            public bool IsCanceled { get; set; }
        }

        public class TaskErrorEventArgs : EventArgs
        {
            public TaskErrorEventArgs(Exception error)
            {
                Error = error;
            }

            public Exception Error { get; set; }
        }

        public class TaskStatusChangedEventArgs : EventArgs
        {

            public TaskStatusChangedEventArgs(double percentage)
            {
                Percentage = percentage;
            }

            /// <summary>
            /// Percentage is on a 0–100 scale, matching the progress bar's Maximum.
            /// </summary>
            public double Percentage { get; set; }
        }

        #endregion

        #region Fields

        private EventHandler<TaskCompletedEventArgs> taskCompleted;
        private EventHandler<TaskErrorEventArgs> taskError;
        private EventHandler<TaskStatusChangedEventArgs> taskStatusChanged;
        /// <summary>
        /// The event starts unsignaled, so calling WaitForCompletion before any Start blocks until
        /// a later Start run finishes.
        /// </summary>
        private readonly ManualResetEvent finished = new ManualResetEvent(false);

        #endregion

        #region Public Events

        public event EventHandler<TaskCompletedEventArgs> TaskCompleted
        {
            // Synchronized locks on the instance for add and remove, so concurrent subscriptions
            // do not lose handlers; the On* methods read the fields without that lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.taskCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.taskCompleted -= value; }
        }

        public event EventHandler<TaskErrorEventArgs> TaskError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.taskError += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.taskError -= value; }
        }

        public event EventHandler<TaskStatusChangedEventArgs> TaskStatusChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.taskStatusChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.taskStatusChanged -= value; }
        }

        #endregion

        #region Event Handling Methods

        protected void OnTaskCompleted(object sender, TaskCompletedEventArgs e)
        {
            // The field is null while no handler is subscribed, and raising a null delegate would
            // throw.
            if (null != this.taskCompleted)
                this.taskCompleted(sender, e);
        }

        protected void OnTaskError(object sender, TaskErrorEventArgs e)
        {
            if (null != this.taskError)
                this.taskError(sender, e);
        }

        protected void OnTaskStatusChanged(object sender, TaskStatusChangedEventArgs e)
        {
            if (null != this.taskStatusChanged)
                this.taskStatusChanged(sender, e);
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            // Resetting lets a second Start make WaitForCompletion wait again for the new run.
            this.finished.Reset();
            // The thread is a foreground thread by default, so it keeps the process alive until
            // Perform returns; finished is set only after Perform returns.
            Thread taskThread = new Thread(() => { Perform(); this.finished.Set(); });
            taskThread.Start();
        }

        /// <summary>
        /// Perform may also be called directly, running synchronously on the caller's thread, as
        /// DbTaskSet does with its children; finished is not touched then.
        /// </summary>
        public abstract void Perform();

        public void WaitForCompletion()
        {
            // Blocks until the Perform run by Start returns, whether it completed or failed, and
            // returns at once if it already has.
            this.finished.WaitOne();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// This returns the exception rather than throwing it, and callers pass the file path as
        /// the parameter name.
        /// </summary>
        protected ArgumentException CantLocateFileException(string paramName)
        {
            return new ArgumentException("Can't locate file.", paramName);
        }

        #endregion
    }
}
