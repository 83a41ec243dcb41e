/*
 * Applies a SQL script file to an existing SQLite database. Perform reads the whole file into one
 * command, then opens the connection and executes it. It reports through TaskCompleted or
 * TaskError only, with no progress events.
 */
using System;
using System.IO;
using System.Data.SQLite;

namespace SqliteDbMigration
{
    public class DbUpdateTask : DbTask
    {
        #region Properties

        public string Database { get; private set; }

        public string UpdateFile { get; private set; }

        #endregion

        #region Constructors
        /// <summary>
        /// 
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when database file to update or query file to apply does not exist.</exception>
        /// <param name="db"></param>
        /// <param name="updateFile"></param>
        public DbUpdateTask(string db, string updateFile)
        {
            // Both files must exist when the task is built; if one vanishes before Perform runs,
            // the failure is reported through TaskError.
            if (!File.Exists(db))
                throw this.CantLocateFileException(db);
            if (!File.Exists(updateFile))
                throw this.CantLocateFileException(updateFile);
            this.Database = db;
            this.UpdateFile = updateFile;
        }
        #endregion

        #region Methods
        public override void Perform()
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Database))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The script is read before the connection opens, so an unreadable file fails
                    // without touching the database.
                    using (FileStream file = File.Open(UpdateFile, FileMode.Open, FileAccess.Read))
                    using (StreamReader reader = new StreamReader(file))
                        command.CommandText = reader.ReadToEnd();
                    connection.Open();
                    // A script of several statements runs them in order; any transaction it needs
                    // must be written in the script itself.
                    command.ExecuteNonQuery();
                }
                OnTaskCompleted(this, new TaskCompletedEventArgs());
            }
            catch (Exception error)
            {
                this.OnTaskError(this, new TaskErrorEventArgs(error));
            }
        }
        #endregion
    }
}
