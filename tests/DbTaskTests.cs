/*
 * Runs the database tasks end to end against real SQLite files in a temporary folder created for
 * each test. Each test builds its inputs with Db, wraps a task in Run to record progress, errors
 * and completion before it starts, and blocks in Wait until completion or failure is signalled. It
 * then checks the resulting files with Query. The tests cover merging, running a script, copying
 * under awkward names, a task set that continues after a child fails, and constructor argument
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SqliteDbMigration.Tests
{
    public class DbTaskTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID-named folder
        /// and no test sees another's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "dbtasks-" + Guid.NewGuid().ToString("N"));

        public DbTaskTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete removes every database and script the test wrote.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Attaches the three handlers and starts the task, as Pages/WaitForCompletion does.
        /// </summary>
        private sealed class Run
        {
            public readonly List<double> Progress = new List<double>();
            public readonly List<Exception> Errors = new List<Exception>();
            public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Failed = new ManualResetEventSlim();

            public Run(DbTask task)
            {
                // The handlers are attached before Start, so no event raised during the run is
                // missed.
                task.TaskStatusChanged += (sender, args) => Progress.Add(args.Percentage);
                // Failed is set on each error, so Wait can return even when TaskCompleted is never
                // raised.
                task.TaskError += (sender, args) => { Errors.Add(args.Error); Failed.Set(); };
                task.TaskCompleted += (sender, args) => Completed.Set();
                task.Start();
            }
        }

        /// <summary>
        /// Opening a connection to a path that does not exist creates the database file, so running
        /// the SQL both creates the file and fills it.
        /// </summary>
        private string Db(string name, string sql)
        {
            string path = Path.Combine(dir, name);
            Query(path, sql);
            return path;
        }

        /// <summary>
        /// Returns the first column of each row read, joined with commas, or an empty string if no
        /// rows come back; for example, rows 5 and 20 give "5,20".
        /// </summary>
        private static string Query(string path, string sql)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + path))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<string> values = new List<string>();
                    while (reader.Read())
                        values.Add(Convert.ToString(reader.GetValue(0)));
                    return string.Join(",", values);
                }
            }
        }

        private static void Wait(params ManualResetEventSlim[] signals)
        {
            WaitHandle[] handles = signals.Select(signal => signal.WaitHandle).ToArray();
            // WaitAny returns the index of the first handle that is set, or WaitTimeout after 60
            // seconds; the assertion turns a task that never signals into a test failure instead
            // of a hang.
            Assert.NotEqual(WaitHandle.WaitTimeout, WaitHandle.WaitAny(handles, TimeSpan.FromSeconds(60)));
        }

        /// <summary>
        /// Calls WaitForCompletion on another thread, so that a wait that never ends fails the test.
        /// </summary>
        private static bool WaitsForCompletion(DbTask task)
        {
            // Wait returns false if WaitForCompletion has not returned within 10 seconds, which
            // fails the test.
            return System.Threading.Tasks.Task.Run(task.WaitForCompletion).Wait(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void MergeCopiesEverySourceIntoANewTarget()
        {
            string first = Db("first.db",
                "CREATE TABLE people (id INTEGER PRIMARY KEY, name TEXT);" +
                "INSERT INTO people (name) VALUES ('ann'), ('bob');" +
                "CREATE INDEX people_name ON people(name);" +
                "CREATE VIEW names AS SELECT name FROM people;" +
                "CREATE TABLE shared (v TEXT); INSERT INTO shared VALUES ('first');");
            string second = Db("second.db",
                "CREATE TABLE log (msg TEXT); CREATE TABLE audit (n INTEGER);" +
                "CREATE TRIGGER log_audit AFTER INSERT ON log BEGIN INSERT INTO audit VALUES (1); END;" +
                "INSERT INTO log VALUES ('x');" +
                "CREATE TABLE shared (v TEXT); INSERT INTO shared VALUES ('second 1'), ('second 2');" +
                "CREATE VIEW names AS SELECT msg AS name FROM log;");
            string target = Path.Combine(dir, "merged.db");

            // The three sources include one that does not exist; the expected progress is four
            // equal steps of 25.
            Run run = new Run(new DbMergeTask(new[] { first, Path.Combine(dir, "missing.db"), second }, target));
            Wait(run.Completed, run.Failed);

            Assert.Empty(run.Errors);
            Assert.Equal(new[] { 25.0, 50.0, 75.0, 100.0 }, run.Progress);
            // The target holds objects from both existing sources, with no duplicates for the
            // names both define.
            Assert.Equal("audit,log,log_audit,names,people,people_name,shared",
                Query(target, "SELECT name FROM sqlite_master ORDER BY name"));
            Assert.Equal("x", Query(target, "SELECT name FROM names"));
            // Where both sources define shared and names, the target holds the second source's
            // versions: its two rows and its view over log.
            Assert.Equal("second 1,second 2", Query(target, "SELECT v FROM shared ORDER BY v"));
            // Inserting 'y' fires the copied trigger, which adds a second audit row, so the count
            // goes from 1 to 2.
            Assert.Equal("2", Query(target, "INSERT INTO log VALUES ('y'); SELECT count(*) FROM audit"));
        }

        [Fact]
        public void UpdateRunsEveryStatementOfTheScriptAndReportsAFailingOne()
        {
            string db = Db("update.db", "CREATE TABLE t (n INTEGER); INSERT INTO t VALUES (1), (2);");
            string script = Path.Combine(dir, "update.sql");
            // Traced on rows 1 and 2: the update gives 10 and 20, the insert adds 5, and the
            // delete removes 10, leaving 5 and 20.
            File.WriteAllText(script, "UPDATE t SET n = n * 10;\nINSERT INTO t VALUES (5);\nDELETE FROM t WHERE n = 10;\n");

            DbUpdateTask task = new DbUpdateTask(db, script);
            Run run = new Run(task);
            Wait(run.Completed, run.Failed);
            Assert.Empty(run.Errors);
            Assert.Equal("5,20", Query(db, "SELECT n FROM t ORDER BY n"));
            Assert.True(WaitsForCompletion(task));

            File.WriteAllText(script, "INSERT INTO missing VALUES (1);");
            task = new DbUpdateTask(db, script);
            run = new Run(task);
            Wait(run.Completed, run.Failed);
            Assert.IsType<SQLiteException>(Assert.Single(run.Errors));
            // A failed run raises TaskError but not TaskCompleted, yet WaitForCompletion must
            // still return.
            Assert.False(run.Completed.IsSet);
            Assert.True(WaitsForCompletion(task));
        }

        [Fact]
        public void CopyQuotesTableNamesAndTargetPaths()
        {
            // The table's name holds a double quote, written doubled inside the quoted identifier,
            // and the target path holds an apostrophe.
            string source = Db("source.db", "CREATE TABLE \"we\"\"ird\" (a TEXT); INSERT INTO \"we\"\"ird\" VALUES ('x'), ('y');");
            string target = Path.Combine(dir, "o'clock.db");

            Run run = new Run(new DbCopyTask(source, target));
            Wait(run.Completed, run.Failed);

            Assert.Empty(run.Errors);
            // A single copy is expected to report one progress value, 50.
            Assert.Equal(new[] { 50.0 }, run.Progress);
            Assert.Equal("x,y", Query(target, "SELECT a FROM \"we\"\"ird\" ORDER BY a"));
        }

        [Fact]
        public void TaskSetPassesAChildErrorOnAndRunsTheNextChild()
        {
            string db = Db("set.db", "CREATE TABLE t (n INTEGER); INSERT INTO t VALUES (7);");
            string script = Path.Combine(dir, "broken.sql");
            File.WriteAllText(script, "DELETE FROM missing;");
            string target = Path.Combine(dir, "copy.db");

            Run run = new Run(new DbTaskSet(new DbTask[] { new DbUpdateTask(db, script), new DbCopyTask(db, target) }));
            // Only Completed is awaited, because the set is expected to finish even though its
            // first child fails.
            Wait(run.Completed);

            Assert.IsType<SQLiteException>(Assert.Single(run.Errors));
            // The first child's SQLiteException is passed on as the set's only error, and the copy
            // that follows still runs, so the value 7 reaches the target.
            Assert.Equal(new[] { 50.0, 75.0, 100.0 }, run.Progress);
            Assert.Equal("7", Query(target, "SELECT n FROM t"));
        }

        [Fact]
        public void ConstructorsRejectWhatTheWizardCannotRun()
        {
            string db = Db("input.db", "CREATE TABLE t (n INTEGER);");
            string other = Db("other.db", "CREATE TABLE u (n INTEGER);");
            string missing = Path.Combine(dir, "missing.db");

            // For the copy and update tasks, the ParamName expected is the offending path itself,
            // not a parameter name.
            Assert.Equal("databases", Assert.Throws<ArgumentException>(() => new DbMergeTask(new[] { db, missing }, Path.Combine(dir, "to.db"))).ParamName);
            Assert.Equal("mergeTo", Assert.Throws<ArgumentException>(() => new DbMergeTask(new[] { db, other }, other)).ParamName);
            Assert.Equal(missing, Assert.Throws<ArgumentException>(() => new DbCopyTask(missing, Path.Combine(dir, "to.db"))).ParamName);
            Assert.Equal("copyTo", Assert.Throws<ArgumentException>(() => new DbCopyTask(db, string.Empty)).ParamName);
            Assert.Equal(missing, Assert.Throws<ArgumentException>(() => new DbUpdateTask(db, missing)).ParamName);
        }
    }
}
