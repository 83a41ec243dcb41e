using System.Windows;
using System.Windows.Controls;

namespace SqliteDbMigration.Pages {
	/// <summary>
	/// Interaction logic for SelectMode.xaml
	/// </summary>
	public partial class SelectMode : System.Windows.Controls.UserControl {
		/// <summary>
		/// The chosen mode is held by the two radio buttons in the markup.
		/// </summary>
		public SelectMode() {
			InitializeComponent();
		}
	}
}
