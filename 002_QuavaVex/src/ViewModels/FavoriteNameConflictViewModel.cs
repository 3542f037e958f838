using Microsoft.Practices.Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// Represents the name conflict viewmodel.
    /// </summary>
    public class FavoriteNameConflictViewModel : BindableBase    
    {
        private string newName;

        /// <summary>
        /// Gets a value indicating whether the new name is valid.
        /// </summary>
        public bool IsValidName
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.NewName) && !this.ExcludedNames.Any(n => string.Compare(n.Trim(), this.NewName.Trim(), true) == 0);
            }
        }


        /// <summary>
        /// Gets or sets the name of the favorite that isn't being added because it already exists.
        /// </summary>
        public string NewName
        {
            get { return this.newName; }
            set
            {
                if (this.SetProperty(ref this.newName, value))
                {
                    this.OnPropertyChanged(() => this.IsValidName);
                }
            }
        }

        /// <summary>
        /// Gets or sets the excluded names.
        /// </summary>
        public IEnumerable<string> ExcludedNames
        {
            get; set;
        }

        private string oldName;

        
        /// <summary>
        /// Gets or sets the name of the favorite that exists already and caused the conflict.
        /// </summary>
        public string OldName
        {
            get { return this.oldName; }
            set { this.SetProperty(ref this.oldName, value); }
        }
    }
}
