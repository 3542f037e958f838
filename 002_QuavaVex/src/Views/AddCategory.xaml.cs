/*
 * Code-behind for the category dialog that hands the window's Close method to its auto-wired view
 * model.
 */
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for AddCategory.xaml
    /// </summary>
    public partial class AddCategory : IView
    {
        public AddCategory()
        {
            InitializeComponent();

            // Relies on the XAML auto-wiring having set DataContext during InitializeComponent;
            // called earlier, Model would be null.
            Model.CloseAction = Close;
        }

        private AddCategoryViewModel Model
        {
            get { return DataContext as AddCategoryViewModel; }
        }
    }
}
