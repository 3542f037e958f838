using QuavaVex.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.Email;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class SignatureSettingsViewModel : BindableBase
    {
        #region Fields

        private string address;
        private bool hasUnsavedChange;
        private object selectedItem;
        private string signatureName;
        private string signatureContent;
        private bool canToggleDefaultAndDelete = false;
        private string urlFormat = "waol-embed://QuavaVex.htmlresources.zip/StartEditor.html?signatureEditorData={0}&reedit={1}";
        #endregion

        #region Properties

        private bool ShowSignatureFetchError { get; set; } = true;
        public BrowserControl Editor { get; private set; }
        public MailSettings Settings { get; private set; }
        public ObservableCollection<object> Signatures { get; private set; }
        private long MaxSignatureCount { get; set; }
        #endregion

        #region Constructors

        public SignatureSettingsViewModel()
        {
            this.Settings = MailSettings.Instance;
            this.MaxSignatureCount = PrefCache.Instance.GetPref("MailPref.MaxSignatureCount", 5L, true);
            this.Signatures = new ObservableCollection<object>();
            this.DeleteSignatureCommand = new DelegateCommand<object>(this.DeleteSignature);
            this.ToggleDefaultCommand = new DelegateCommand<object>(this.ToggleDefaultSignature);
            this.LaunchHelpCommand = new DelegateCommand(LaunchHelp);
            this.OkCommand = new DelegateCommand(this.OnSave);
            this.CancelCommand = new DelegateCommand(this.OnCancel);
            this.InsertImagesCommand = new DelegateCommand(this.InsertImages);

            string current_language = Thread.CurrentThread.CurrentUICulture.Name;
            if (current_language.ToLower() == "en-us")
            {
                current_language = string.Empty;
            }

            // Kept in the format, so every address the editor is given carries the language.
            if (!String.IsNullOrWhiteSpace(current_language))
            {
                urlFormat = urlFormat + "&language=" + current_language;
            }

            this.Address = string.Format(urlFormat, TextFilter.Instance.EncodeUriComponent(SignatureContent), "True");
        }

        #endregion

        #region Private Methods

        private void ResetEditorStyleToDefault()
        {
            this.OnPropertyChanged(Settings.FontCSS);
        }
        private void InitializeSelection()
        {
            MailSignature item = this.SignatureVMs.FirstOrDefault(s => s.IsDefault);
            if (item != null)
            {
                this.SelectedItem = item;
            }
            else if (this.Signatures.Count > 1)
            {
                //Select the first item.
                this.SelectedItem = this.Signatures.FirstOrDefault();
            }
            else
            {
                //Select the AddNewSignature item.
                this.SelectedItem = Properties.Resources.SignatureSetting_AddNewSignature;
            }
        }

        private IEnumerable<SimpleFavoriteAsset> GetChildren(IEnumerable<FavoriteAsset> children)
        {
            if (children != null)
            {
                return children.Select(d =>
                    new SimpleFavoriteAsset
                    {
                        Title = d.Title,
                        Type = d.Type,
                        Url = d.Url,
                        Children = GetChildren(d.Children)
                    });
            }
            return null;
        }

        private void OnCancel()
        {
            //Refresh Editor UI to last saved data.
            this.LoadSignature(this.SelectedItem as MailSignature);
            if (!(this.SelectedItem is MailSignature))
            {
                this.InitializeSelection();
            }
        }

        /// <summary>
        /// If the OK button is clicked, i.e. the OnSave event is called, checks the following conditions -
        /// 1) Both the Name and the Content fields have been filled
        /// 2) The Name field does not contain the same value as that of an already existing signature.
        /// If all the above holds, adds/updates the signature to the list. Also calls the related data services.
        /// </summary>
        private void OnSave()
        {
            string message;
            if (this.Validate(out message))
            {
                if (this.NewSignature)
                {
                    //Save a new signature.
                    MailSignature signature = new MailSignature { Name = this.SignatureName, Content = this.SignatureContent };
                    EmailModel.Instance.AddSignature(signature, this.OnSaveCompleted);
                    Signatures.Insert(Signatures.Count - 1, signature);
                    this.SelectedItem = signature;
                }
                else
                {
                    //Save changes to an existing signature.
                    MailSignature signature = this.SelectedItem as MailSignature;
                    if (signature != null)
                    {
                        signature.Name = SignatureName;
                        signature.Content = SignatureContent;
                        EmailModel.Instance.SaveSignatureChanges(this.OnSaveCompleted);
                    }
                }
            }
            else
            {
                //Invalid input. Show message.
                DialogHandler.ShowMessage(Properties.Resources.SignatureSetting_Signature, message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void OnSaveCompleted(bool success, string errorMessage)
        {
            if (success)
            {
                this.HasUnsavedChanges = false;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    DialogHandler.ShowMessage(Properties.Resources.SignatureSetting_Signature, errorMessage, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Verifies if the following conditions hold -
        /// 1) The form has been completely filled out.
        /// 2) We are adding a new signature and the new Name field does not have the same value as that of any other existing signature.
        /// 3) We are editing an existing signature and the value of the Name field has been changed to that of an existing signature (other than the current object).
        /// </summary>
        /// <param name="errorMessage">The error Message to be displayed</param>
        /// <returns>True if validation is successful, else false.</returns>
        private bool Validate(out string errorMessage)
        {
            bool valid = true;
            errorMessage = string.Empty;
            MailSignature currentSelection = this.SelectedItem as MailSignature;

            valid = !string.IsNullOrWhiteSpace(this.SignatureName) && !string.IsNullOrWhiteSpace(this.SignatureContent);
            if (!valid)
            {
                errorMessage = Properties.Resources.YouHaveNotCompletelyFilledOutTheForm;
            }
            if (valid)
            {
                if (currentSelection == null ||
                    this.SignatureName.NormalizeScreenname() != currentSelection.Name.NormalizeScreenname())
                {
                    if (this.SignatureVMs.Any(s => s.Name.NormalizeScreenname() == this.SignatureName.NormalizeScreenname()))
                    {
                        valid = false;
                        errorMessage = Properties.Resources.SignatureSetting_PleaseEnterUniqueSignatureName;
                    }
                }
            }
            return valid;
        }

        private void DeleteSignature(object item)
        {
            if (item is MailSignature)
            {
                if (DialogHandler.ShowMessage(Properties.Resources.SignatureSetting_Signature, Properties.Resources.SignatureSetting_AreYouSureYouWantToDeleteSelectedSignature,
                    MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                {
                    this.Signatures.Remove(item);
                    this.InitializeSelection();
                    MailSignature signature = item as MailSignature;
                    if (signature != null)
                    {
                        EmailModel.Instance.DeleteSignature(signature.Name);
                    }
                }
            }
        }

        private void ToggleDefaultSignature(object selectedItem)
        {
            MailSignature signature = selectedItem as MailSignature;
            if (signature != null)
            {
                if (!signature.IsDefault)
                {
                    //Toggling the default signature.
                    //Need to set the current signature as default and the others as not default.
                    var defaultSignatures = this.SignatureVMs.Where(s => s.IsDefault);
                    foreach (MailSignature item in defaultSignatures)
                    {
                        item.IsDefault = false;
                    }
                    signature.IsDefault = true;
                }
                else
                {
                    //Removed the current signature from being default.
                    signature.IsDefault = false;
                }
                EmailModel.Instance.SaveSignatureChanges(this.OnSaveCompleted);
            }
        }

        private void LaunchHelp()
        {
            CommandHandler.Instance.HandleCommand(Properties.Resources.SignatureEditorHelp, null);
        }

        private void RefreshDirtyState()
        {
            MailSignature currentSelection = this.SelectedItem as MailSignature;
            if (currentSelection != null)
            {
                this.HasUnsavedChanges = this.SignatureName.NormalizeScreenname() != currentSelection.Name.NormalizeScreenname() || SignatureContent != currentSelection.Content;
            }
        }

        private void InsertImages()
        {
            this.Editor.GetBrowser().MainFrame.EvaluateScriptAsync("browseImages();");
        }

        #endregion

        #region Properties

        public bool CanChangeSelection
        {
            get
            {
                return !this.HasUnsavedChanges;
            }
        }

        private IEnumerable<MailSignature> SignatureVMs
        {
            get
            {
                return this.Signatures.Where(o => o is MailSignature).Cast<MailSignature>();
            }
        }

        /// <summary>
        /// If the selected item is an instance of MailSignature class, populates the fields accordingly.
        /// Also toggles the NewSignature flag.
        /// Else, Clears the fields and shows the default sigature content and AddNewSignatureName.
        /// Also toggles the NewSignature flag.
        /// Also refreshes the Editor control with the appropriate content based on the selection.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                if (this.SetProperty(ref this.selectedItem, value))
                {
                    this.NewSignature = false;
                    if (value is MailSignature)
                    {
                        this.LoadSignature(value as MailSignature);
                    }
                    else if (value is string && value as string == Properties.Resources.SignatureSetting_AddNewSignature)
                    {
                        if (EmailModel.Instance.Signatures.Count < this.MaxSignatureCount)
                        {
                            ResetEditorStyleToDefault();
                            this.NewSignature = true;
                            this.LoadSignature(null);
                        }
                        else
                        {
                            //Need to do this, otherwise there is recursion from the antecedent code to the consequent code.
                            App.Current.Dispatcher.InvokeAsync(() =>
                            {
                                DialogHandler.ShowMessage(Properties.Resources.SignatureSetting_AddNewSignature, Properties.Resources.MaxSignaturesError, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                this.InitializeSelection();
                            });
                        }
                    }
                    else
                    {
                        this.LoadSignature(new MailSignature());
                    }
                }
            }
        }

        private bool NewSignature { get; set; }

        private void LoadSignature(MailSignature signature)
        {
            if (signature != null)
            {
                this.SignatureName = signature.Name;
                this.SignatureContent = signature.Content;
                this.HasUnsavedChanges = false;
            }
            else
            {
                int i = 0;
                string defaultName = string.Empty;
                //If there is an existing signature with name "Untitled #", increment the number.
                while (i == 0 || Signatures.Any(s => s is MailSignature && (s as MailSignature).Name == defaultName))
                {
                    defaultName = string.Format(Properties.Resources.SignatureSetting_DefaultSignatureNameFormat, ++i);
                }
                //Set the default values in case of a new signature.
                this.SignatureName = defaultName;
                this.SignatureContent = Properties.Resources.SignatureSetting_DefaultSignature;
                this.HasUnsavedChanges = true;
            }

            string newSig = NewSignature ? "False" : "True";
            this.Address = string.Format(urlFormat, TextFilter.Instance.EncodeUriComponent(this.SignatureContent), newSig);
        }

        public bool CanToggleDefaultAndDelete
        {
            get
            {
                return canToggleDefaultAndDelete;
            }
            set
            {
                this.SetProperty(ref this.canToggleDefaultAndDelete, value);
            }
        }

        public string Address
        {
            get
            {
                return address;
            }
            set
            {
                this.SetProperty(ref address, value);
            }
        }

        public bool HasUnsavedChanges
        {
            get
            {
                return hasUnsavedChange;
            }
            set
            {
                if (this.SetProperty(ref this.hasUnsavedChange, value))
                {
                    this.OnPropertyChanged(() => CanChangeSelection);
                    this.CanToggleDefaultAndDelete = !value;
                }
            }
        }

        public string SignatureContent
        {
            get
            {
                return this.signatureContent;
            }
            set
            {
                if (this.SetProperty(ref this.signatureContent, value))
                {
                    RefreshDirtyState();
                }
            }
        }

        public string SignatureName
        {
            get { return this.signatureName; }
            set
            {
                if (this.SetProperty(ref this.signatureName, value))
                {
                    RefreshDirtyState();
                }
            }
        }

        public void SetEditor(BrowserControl inEditor)
        {
            this.Editor = inEditor;
        }
        #endregion

        #region Tab Selection

        /// <summary>
        /// Logic to execute when the corresponding tab is selected.
        /// Clears out the Signatures list and reloads from PAS.
        /// Also calls the InitializeSelection <see cref="InitializeSelection"/>
        /// </summary>
        public async Task OnParentTabSelected()
        {
            IEnumerable<QuavaVex.Models.Email.MailSignature> fetchedSignatures = await Util.Preferences.PasHandler.Instance.GetSignaturesAsync();

            this.Signatures.Clear();

            if (Util.Preferences.PasHandler.Instance.SignaturesFetched)
            {
                EmailModel.Instance.LoadSignatures(fetchedSignatures);

                foreach (QuavaVex.Models.Email.MailSignature signature in fetchedSignatures)
                {
                    this.Signatures.Add(signature);
                }
                this.Signatures.Add(QuavaVex.Properties.Resources.SignatureSetting_AddNewSignature);
                this.InitializeSelection();
            }
            else if (ShowSignatureFetchError)
            {
                //Show error popup, only once.
                ShowSignatureFetchError = false;
                QuavaVex.Util.DialogHandler.ShowLanravexMessage(QuavaVex.Properties.Resources.Error,
QuavaVex.Properties.Resources.SignaturesLoadError);
            }
        }

        #endregion
        #region Commands

        public ICommand DeleteSignatureCommand { get; private set; }

        public ICommand ToggleDefaultCommand { get; private set; }

        public ICommand LaunchHelpCommand { get; private set; }

        public ICommand OkCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand InsertImagesCommand { get; set; }

        #endregion
    }
}
