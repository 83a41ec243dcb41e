/*
 * Copies the tables, rows, indexes, views and triggers of one SQLite database into another file by
 * building one SQL script and running it on a connection to the source. Perform reads
 * sqlite_master from the source. For each table it emits a DROP, the table's CREATE retargeted at
 * the attached target, and an INSERT ... SELECT; indexes, views and triggers get only their
 * CREATE, and views a DROP first. QualifyName does the retargeting. Progress is reported once, at
 * 50 percent, and the run ends with TaskCompleted or TaskError from the base class.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace SqliteDbMigration
{
    /// <summary>
    /// Task to copy sqlite database to other file.
    /// </summary>
    public class DbCopyTask : DbTask
    {
        #region Properties

        public string CopyFrom { get; private set; }

        public string CopyTo { get; private set; }

        #endregion

        #region Constructors
        /// <summary>
        /// 
        /// </summary>
        /// <exception cref="System.ArgumentException">'copyFrom' refers to not existing or not supported by the database engine file.</exception>
        /// <param name="copyFrom"></param>
        /// <param name="copyTo"></param>
        public DbCopyTask(string copyFrom, string copyTo)
        {
            // Only existence is checked here; a file that is not a valid database fails later,
            // inside Perform, and is reported through TaskError.
            if (!File.Exists(copyFrom))
                throw CantLocateFileException(copyFrom);
            // The target need not exist yet, because Perform creates it.
            if ((null == copyTo) || (string.Empty == copyTo))
                throw new ArgumentException("Database to copy to not specified.", "copyTo");

            this.CopyFrom = copyFrom;
            this.CopyTo = copyTo;
        }
        #endregion

        #region Methods
        public override void Perform()
        {
            try
            {
                // An existing target is kept rather than recreated, so several copies into one
                // file add up; a table with a name already present there is dropped and replaced
                // by the later copy.
                if (!File.Exists(CopyTo))
                    SQLiteConnection.CreateFile(CopyTo);
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + CopyFrom))
                {
                    connection.Open();

                    StringBuilder copyingStatements = new StringBuilder();
                    // Single quotes in the path are doubled so it stays one SQL string literal,
                    // e.g. it's.db becomes 'it''s.db'.
                    copyingStatements.AppendFormat("ATTACH '{0}' AS copy_to;", CopyTo.Replace("'", "''"));
                    copyingStatements.AppendLine();

                    using(SQLiteCommand command = connection.CreateCommand())
                    {
                        // Copying tables and indexes
                        command.CommandText = "SELECT type,tbl_name,sql FROM sqlite_master WHERE sql IS NOT NULL;";
                        // Rows with NULL sql, such as the automatic indexes behind UNIQUE or
                        // PRIMARY KEY constraints, are filtered out by the query; SQLite rebuilds
                        // them when the table's own CREATE runs in the target.
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string type = reader.GetString(0);
                                string tbl_name = reader.GetString(1);
                                string sql = reader.GetString(2);

                                // The test is on tbl_name, so an index or trigger belonging to an
                                // internal table is skipped along with it.
                                if (!tbl_name.StartsWith("sqlite_")) // Skip sqlite internal tables
                                {
                                    // Doubling double quotes keeps the name one quoted identifier,
                                    // e.g. my"tab becomes "my""tab".
                                    string quotedName = tbl_name.Replace("\"", "\"\"");
                                    if (type.Equals("table", StringComparison.InvariantCultureIgnoreCase)) // Tables are not just create but also copy from old
                                    {
                                            copyingStatements.AppendFormat("DROP TABLE IF EXISTS copy_to.\"{0}\";", quotedName);
                                            copyingStatements.AppendLine();
                                            copyingStatements.Append(QualifyName(sql));
                                            copyingStatements.Append(';');
                                            copyingStatements.AppendLine();

                                            // The unqualified name finds the source table, because
                                            // main is searched before attached schemas. SELECT *
                                            // lines up because the target table was created from
                                            // the same CREATE text, with the same column order.
                                            copyingStatements.AppendFormat("INSERT INTO copy_to.\"{0}\" SELECT * FROM \"{0}\";",
                                               quotedName);
                                            copyingStatements.AppendLine();
                                    }
                                    else
                                    {
                                        // Indexes, views and triggers are recreated from their SQL
                                        // only. A view already in the target with the same name is
                                        // replaced, as tables are; indexes and triggers on a replaced
                                        // table go with it.
                                        if (type.Equals("view", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            copyingStatements.AppendFormat("DROP VIEW IF EXISTS copy_to.\"{0}\";", quotedName);
                                            copyingStatements.AppendLine();
                                        }
                                        copyingStatements.Append(QualifyName(sql));
                                        copyingStatements.Append(';');
                                        copyingStatements.AppendLine();
                                    }
                                }
                            }
                        }
                    }

                    // This is the only intermediate progress report; it comes after the script is
                    // built and before any of it runs.
                    this.OnTaskStatusChanged(this, new TaskStatusChangedEventArgs(50.0));

                    using(SQLiteCommand command = connection.CreateCommand())
                    {
                        // The statements run in order in one call, and no transaction is opened
                        // here, so statements that ran before a failing one stay applied in the
                        // target.
                        command.CommandText = copyingStatements.ToString();
                        command.ExecuteNonQuery();
                    }
                }

                // This is reached only if nothing above threw; otherwise the catch raises
                // TaskError instead and TaskCompleted is not raised.
                OnTaskCompleted(this, new TaskCompletedEventArgs());
            }
            catch (Exception error)
            {
                this.OnTaskError(this, new TaskErrorEventArgs(error));
            }
        }

        /// <summary>
        /// The anchored pattern matches the leading CREATE keywords and $0 puts them back followed
        /// by the schema prefix, e.g. "CREATE UNIQUE INDEX i ON t(a)" becomes "CREATE UNIQUE INDEX
        /// copy_to.i ON t(a)". Only the start of the statement is changed.
        /// </summary>
        private static string QualifyName(string sql)
        {
            return Regex.Replace(sql, @"^CREATE\s+(?:UNIQUE\s+|VIRTUAL\s+)?(?:TABLE|INDEX|VIEW|TRIGGER)\s+", "$0copy_to.", RegexOptions.IgnoreCase);
        }
        #endregion
    }
}
