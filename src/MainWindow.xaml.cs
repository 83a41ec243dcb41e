/*
 * A wizard window that hosts one page at a time in contentControl. It starts at the mode choice.
 * Next then opens the path page for the chosen mode, and a second Next swaps the buttons and opens
 * the progress page, which builds and starts the task. If building the task throws, the window
 * shows the message and returns to a fresh path page. Ok closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SqliteDbMigration
{
    /// <summary>
    /// The mode tells SelectPaths and WaitForCompletion which inputs to expect and which task to
    /// build.
    /// </summary>
    public enum MigrationMode
    {
        MergeDatabases,
        DoQuery
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// <remarks>Provides straightforward wizard-style UI to work with SqliteDbMigration library.</remarks>
    public partial class MainWindow : Window
    {
        public UserControl CurrentPage { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            this.Navigate(new Pages.SelectMode());
        }

        /// <summary>
        /// CurrentPage is kept in step with the displayed content so buttonNext_Click can tell
        /// which page is showing.
        /// </summary>
        public void Navigate(UserControl navigateTo)
        {
            this.contentControl.Content = navigateTo;
            this.CurrentPage = navigateTo;
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            Pages.SelectMode currentSelectMode = this.CurrentPage as Pages.SelectMode;
            if (null != currentSelectMode)
            {
                // The two checks are independent; if neither is checked the window stays on this
                // page.
                if (currentSelectMode.sqlMergeMode.IsChecked == true)
                    this.Navigate(new Pages.SelectPaths(MigrationMode.MergeDatabases));
                if (currentSelectMode.sqlQueryMode.IsChecked == true)
                    this.Navigate(new Pages.SelectPaths(MigrationMode.DoQuery));
            }
            else
            {
                Pages.SelectPaths currentSelectPaths = this.CurrentPage as Pages.SelectPaths;
                if (null != currentSelectPaths)
                {
                    try
                    {
                        // The buttons are swapped before navigating, so the catch has to swap them
                        // back. Ok is enabled by WaitForCompletion's completion handler.
                        this.buttonOk.Visibility = System.Windows.Visibility.Visible;
                        this.buttonNext.Visibility = System.Windows.Visibility.Hidden;
                        // The WaitForCompletion constructor validates the paths and starts the
                        // task, so exceptions from the task constructors land in the catch below.
                        this.Navigate(new Pages.WaitForCompletion(currentSelectPaths, this.buttonOk));
                    }
                    catch (Exception except)
                    {
                        MessageBox.Show(except.Message, "Error", MessageBoxButton.OK);
                        // A new SelectPaths page is created, so the paths entered before are not
                        // kept.
                        this.Navigate(new Pages.SelectPaths(currentSelectPaths.Mode));
                        this.buttonOk.IsEnabled = false;
                        this.buttonOk.Visibility = System.Windows.Visibility.Hidden;
                        this.buttonNext.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // This closes the first window in the application's list, not necessarily this one.
            Window current = Application.Current.Windows[0];
            if (null != current)
                current.Close();
        }
    }
}
