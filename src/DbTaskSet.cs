/*
 * Runs a list of tasks one after another and folds each child's progress into one overall
 * percentage for the whole set. Each child runs synchronously inside the set's own Perform. A
 * child's errors are forwarded as the set's errors. DbMergeTask builds such a set: one copy task
 * per existing source database, all writing into one new target file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqliteDbMigration
{
    public class DbTaskSet : DbTask
    {
        #region Field(s)
        /// <summary>
        /// This stays null when the protected constructor is used, unless a subclass assigns it.
        /// </summary>
        public List<DbTask> Tasks;
        #endregion

        #region Constructor(s)

        protected DbTaskSet()
        { }

        /// <exception cref="System.ArgumentException">Thrown when Tasks are null.</exception>
        public DbTaskSet(IEnumerable<DbTask> tasks)
        {
            if (null == tasks)
                throw new ArgumentNullException("tasks");
            this.Tasks = tasks.ToList();
        }
        #endregion
       
        #region Method(s)

        public override void Perform ()
        {
            try
            {
                // Handlers are added each time Perform runs and never removed, so a second Perform
                // forwards each child event once more.
                foreach (DbTask task in Tasks)
                {
                    task.TaskError += (object sender, TaskErrorEventArgs args) => { this.OnTaskError(this, args); };
                    task.TaskStatusChanged += (sender, args) =>
                        {
                            double percentage = this.CalcPercentage((DbTask)sender, args.Percentage);
                            this.OnTaskStatusChanged(this, new TaskStatusChangedEventArgs(percentage));
                        };
                    // The children shown catch their own exceptions, so a failing child raises
                    // TaskError and the loop goes on to the next one.
                    task.Perform();
                    // The child's slot is reported as full once it returns, whether it succeeded
                    // or failed.
                    this.OnTaskStatusChanged(this, new TaskStatusChangedEventArgs(this.CalcPercentage(task, 100.0)));
                }
                OnTaskCompleted(this, new TaskCompletedEventArgs());
            }
            catch (Exception e)
            {
                OnTaskError(this, new TaskErrorEventArgs(e));
            }
        }

        /// <summary>
        /// With 4 tasks and the task at index 1 at 50 percent, (1 + 0.5) / 4 * 100 = 37.5. IndexOf
        /// finds the first occurrence, so a task listed twice reports in its first slot.
        /// </summary>
        private double CalcPercentage(DbTask task, double taskPercentage)
        {
            int index = this.Tasks.IndexOf(task);
            return (index + taskPercentage/100.0) / this.Tasks.Count * 100.0;
        }

        #endregion
    }

    public class DbMergeTask : DbTaskSet
    {
        #region Properties

        public List<string> Databases { get; private set; }

        public string MergeTo { get; private set; }

        #endregion

        #region Constructors
        /// <summary>
        /// 
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown if specified databases or mergeTo parameters are invalid.</exception>
        /// <param name="databases"></param>
        /// <param name="mergeTo"></param>
        public DbMergeTask(IEnumerable<string> databases, string mergeTo)
        {
            // Paths that do not exist are dropped without notice; duplicates are kept and count
            // separately toward the minimum of two.
            List<string> existing = databases.Where((string db) => System.IO.File.Exists(db)).ToList<string>();
            if (existing.Count < 2) throw new ArgumentException("Nothing to merge.", "databases");
            // The target must not exist yet; WaitForCompletion deletes it before building this
            // task.
            if ((null == mergeTo) || (string.Empty == mergeTo) || System.IO.File.Exists(mergeTo))
                throw new ArgumentException("Name for database to merge to not specified or such file already exists.", "mergeTo");
            this.Databases = existing;
            this.MergeTo = mergeTo;

            // Each DbCopyTask constructor runs here and checks its source again. Input order is
            // kept, so a later database's table replaces an earlier one with the same name.
            this.Tasks = Databases.Select((string db) => new DbCopyTask(db, MergeTo)).ToList<DbTask>();
        }
        #endregion
    }
}
