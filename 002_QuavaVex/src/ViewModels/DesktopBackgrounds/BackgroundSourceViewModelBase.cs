using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.ViewModels.DesktopBackgrounds
{
    /// <summary>
    /// Abstract base class for desktop background sources, such as LANRAVEX search and CYOB.
    /// </summary>
    public abstract class BackgroundSourceViewModelBase : BindableBase
    {
        public ObservableCollectionWithAppend<ThemeData> Images
        {
            get
            {
                return ObservableCollectionManager.BackgroundImages;
            }
        }

        public abstract void InitImages(string inSearchTerm);

        public abstract bool CanSearch { get; }

        public abstract void LoadImages(string searchTerm = "");
    }
}
