/*
 * Window type for the icon picker; all behaviour comes from WindowWithPosition and its XAML.
 */
namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for AddIconWindow.xaml
    /// </summary>
    public partial class AddIconWindow : WindowWithPosition
    {
        public AddIconWindow()
        {
            InitializeComponent();
        }
    }
}
