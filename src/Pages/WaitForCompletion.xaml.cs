/*
 * A progress page that reads paths from the SelectPaths controls, builds a merge or update task
 * from them and starts it. The task raises its events on its worker thread, so each handler hands
 * its UI work to the Dispatcher. Exceptions from building the task escape the constructor to
 * MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SqliteDbMigration.Pages
{
    /// <summary>
    /// Interaction logic for WaitForCompletion.xaml
    /// </summary>
    public partial class WaitForCompletion : UserControl
    {
        public WaitForCompletion(SelectPaths paths, Button buttonOk)
        {
            InitializeComponent();
            taskProgress.Value = 0.0;
            taskProgress.Maximum = 100.0;

            DbTask task = null;
            switch (paths.Mode)
            {
            case MigrationMode.MergeDatabases:
                List<string> databases = new List<string>();
                // The loop skips child 0 and the last child. The rows in between are sources, and
                // each text box may hold several paths separated by ';'. With 5 children, rows 1
                // to 3 are read, and "a.db;b.db;" yields a.db and b.db.
                for (int i = 1, j = paths.stack.Children.Count - 1; i < j; ++i)
                    databases.AddRange(((paths.stack.Children[i] as StackPanel).Children[0] as TextBox).Text.Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                string mergeTo = ((paths.stack.Children[paths.stack.Children.Count - 1] as StackPanel).Children[0] as TextBox).Text.Trim();
                // Deleting a path that does not exist does not throw; an empty path throws, which
                // MainWindow catches.
                System.IO.File.Delete(mergeTo);
                // A rejected input throws on to MainWindow, which shows the message and undoes the
                // switch to this page.
                task = new DbMergeTask(databases, mergeTo);
                break;
            case MigrationMode.DoQuery:
                // In query mode, row 0 holds the database and row 1 the script file.
                string database = ((paths.stack.Children[0] as StackPanel).Children[0] as TextBox).Text.Trim();
                string updateFile = ((paths.stack.Children[1] as StackPanel).Children[0] as TextBox).Text.Trim();
                task = new DbUpdateTask(database, updateFile);
                break;
            }

            if (task != null)
            {
                // Invoke runs the update on the UI thread and holds the worker until it is done.
                task.TaskStatusChanged += (sender, args) => { this.Dispatcher.Invoke(new Action(() => taskProgress.Value = args.Percentage)); };
                // The message box is modal, so the worker stays blocked until the user dismisses
                // it.
                task.TaskError += (sender, args) => { this.Dispatcher.Invoke(new Action(() => this.ShowError(args.Error.Message))); };
                // A merge set raises TaskCompleted even after child errors, so Ok is enabled in
                // that case too.
                task.TaskCompleted += (sender, args) =>
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        buttonOk.IsEnabled = true;
                        this.taskProgress.Value = 100.0;
                    }));
                task.Start();
            }
        }

        private void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK);
        }
    }
}
