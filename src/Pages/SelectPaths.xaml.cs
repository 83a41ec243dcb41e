/*
 * Builds a page of file-path rows, each a text box with a "<<" button that opens a file dialog and
 * writes the chosen paths into that box. The constructor picks the rows by mode. Merge mode gets a
 * "+" button that adds more source rows, one source row, and a target row that uses a save dialog.
 * Query mode gets a database row and a SQL script row, and any other mode adds no rows.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SqliteDbMigration.Pages {
	/// <summary>
	/// Interaction logic for SelectPaths.xaml
	/// </summary>
	public partial class SelectPaths : System.Windows.Controls.UserControl {
		private const string SqliteDatabasesFilter = "SQLite files (*.db3;*.sqlite;)|*.db3;*.sqlite;|All files (*.*)|*.*";
		private const string SqlScriptFilter = "SQL files (*.sql)|*.sql|All files (*.*)|*.*";
		private const string CyreLorSvcFilter = "Cyrelor (CyreLorSvc.exe)|CyreLorSvc.exe";

		#region Constructor

		public SelectPaths(MigrationMode mode) {
			InitializeComponent();
			Mode = mode;
			switch (Mode) {
				case MigrationMode.MergeDatabases:
					AddPlusButton(stack);
					stack.Children.Add(GetPanel(false, true, SqliteDatabasesFilter, "Select database files to merge."));
					// The target row uses a save dialog, so a file that does not yet exist can be
					// named.
					stack.Children.Add(GetPanel(true, false, SqliteDatabasesFilter, "Select database file to merge to."));
					break;

				case MigrationMode.DoQuery:
					stack.Children.Add(GetPanel(false, false, SqliteDatabasesFilter, "Select database file to update."));
					stack.Children.Add(GetPanel(false, false, SqlScriptFilter, "Select sql file to update database from."));
					break;
			}
		}

		#endregion

		#region GetPanel

		private static UIElement GetPanel(bool saveDialog, bool multiselect, string fileFilter, string title) {
			var wrappingStack = new StackPanel {
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(0, 10, 0, 0)
			};

			var tb = new TextBox { Width = 200, Height = 25 };

			var button = new Button {
				Content = "<<",
				Width = 50,
				Height = 25,
				Margin = new Thickness(5, 0, 0, 0),
				ToolTip = new Label { Content = title }
			};

			// The handler captures this row's own text box, so each button fills only its own row.
			button.Click += (sender, args) => ShowFileDialog(saveDialog, multiselect, fileFilter, title, tb);

			wrappingStack.Children.Add(tb);
			wrappingStack.Children.Add(button);
			return wrappingStack;
		}

		#endregion

		#region AddPlusButton

		private static void AddPlusButton(StackPanel stack) {
			var button = new Button {
				Content = "+",
				Width = 30,
				Height = 30,
				ToolTip = "Add select database to merge row.",
				HorizontalAlignment = HorizontalAlignment.Left
			};

			// Index 1 is just after the "+" button at index 0, so new source rows go above the
			// existing ones and the target row stays last.
			button.Click += (sender, args) => stack.Children.Insert(1, GetPanel(false, true, SqliteDatabasesFilter, "Select database files to merge."));

			stack.Children.Add(button);
		}

		#endregion

		#region ShowFileDialog

		private static void ShowFileDialog(bool save, bool multiselect, string filter, string title, TextBox storeTo) {
			FileDialog dialog;
			if (save) dialog = new SaveFileDialog();
			else dialog = new OpenFileDialog { Multiselect = multiselect };
			dialog.Title = title;
			dialog.Filter = filter;

			dialog.FileOk += (o, args) => {
				if (!args.Cancel) {
					// With multiselect, picking two files gives text such as "a.db3;b.db3",
					// replacing whatever the box held.
					storeTo.Text = string.Join(";", ((FileDialog)o).FileNames);
				}
			};
			// The dialog result is ignored, because the text only changes inside FileOk, so
			// cancelling leaves the box as it was.
			dialog.ShowDialog();
		}

		#endregion

		public MigrationMode Mode { get; set; }
	}
}
