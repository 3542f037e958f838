using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// Represents the favorite quick find viewmodel.
    /// </summary>
    public class FavoriteQuickFindViewModel : BindableBase
    {
        /// <summary>
        /// The display name of the favorite.
        /// </summary>
        private string name = string.Empty;

        /// <summary>
        /// Gets or sets the name of the favorite.
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set { this.SetProperty(ref this.name, value); }
        }

        /// <summary>
        /// The url destination pointed by the favorite.
        /// </summary>
        private string url = string.Empty;

        /// <summary>
        /// Gets or sets the url the favorite points to.
        /// </summary>
        public string Url
        {
            get { return this.url; }
            set { this.SetProperty(ref this.url, value); }
        }

        /// <summary>
        /// Gets or sets the favorite id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the URL of the favorite's icon.
        /// </summary>
        public string IconUrl { get; set; }
    }
}
