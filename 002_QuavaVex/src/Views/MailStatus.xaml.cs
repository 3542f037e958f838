/*
 * Window with no logic of its own beyond closing itself when its button is clicked.
 */
using Microsoft.Practices.Prism.Mvvm;
using System.Windows;

namespace QuavaVex.Views
{
	/// <summary>
	/// Interaction logic for MailStatus.xaml
	/// </summary>
	public partial class MailStatus : Window, IView
	{
		public MailStatus()
		{
			InitializeComponent();
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}


	}
}
