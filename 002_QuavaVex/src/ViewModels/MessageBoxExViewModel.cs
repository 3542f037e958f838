/*
 * Backs an extended message box that can also show an ad. Each button command records the chosen
 * button in DialogButton and raises OnMustClose so the view can close. DialogButton starts as
 * Cancel, so any close without another button reports Cancel. SetContext copies the passed data
 * into MbData and re-initializes the ad when an ad context is present.
 */
using System.Windows.Input;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Commands;
using System;

namespace QuavaVex.ViewModels
{
    class MessageBoxExViewModel : AdViewModel, IObjectContextContainer, ICloseRequestor
    {
        #region Construction

        public event Action OnMustClose;

        public ICommand LinkCommand
        {
            get; private set;
        }

        public ICommand OKCommand
        {
            get; private set;
        }

        public ICommand NoCommand
        {
            get; private set;
        }

        public ICommand CancelCommand
        {
            get; private set;
        }

        public MessageBoxExData MbData
        { get; set; }

        public MessageBoxEx.SelectedButton DialogButton
        {
            get;
            private set;
        }

        public MessageBoxExViewModel() : base("messageBox", "", Resources.Ad_MessageBox_Header, NO_DISPLAY_CONFIG)
        {
            DialogButton = MessageBoxEx.SelectedButton.Cancel;
            MbData = new MessageBoxExData();

            LinkCommand = new DelegateCommand(OnLinkCommand);
            OKCommand = new DelegateCommand(OnOKCommand);
            NoCommand = new DelegateCommand(OnNoCommand);
            CancelCommand = new DelegateCommand(OnCancelCommand);
        }

        #endregion Construction

        #region Public Methods

        /// <summary>
        /// The link's URL is passed to the global command handler and the dialog closes, leaving
        /// DialogButton unchanged.
        /// </summary>
        public void OnLinkCommand()
        {
            if (MbData != null)
            {
                CommandHandler.Instance.HandleCommand(MbData.LinkUrl, null);
            }
            if (OnMustClose != null)
            {
                OnMustClose();
            }
        }

        public void OnOKCommand()
        {
            DialogButton = MessageBoxEx.SelectedButton.OK;
            if (OnMustClose != null)
            {
                OnMustClose();
            }
        }

        public void OnNoCommand()
        {
            DialogButton = MessageBoxEx.SelectedButton.No;
            if (OnMustClose != null)
            {
                OnMustClose();
            }
        }

        public void OnCancelCommand()
        {
            DialogButton = MessageBoxEx.SelectedButton.Cancel;
            if (OnMustClose != null)
            {
                OnMustClose();
            }
        }


        public void SetContext(object data)
        {
            // Any other type, or null, leaves MbData at its constructed defaults and keeps the ad
            // as it was.
            MessageBoxExData MiscData = data as MessageBoxExData;
            if (MiscData != null)
            {
                MbData.Copy(MiscData);

                // maybe setup the ad
                if (!string.IsNullOrEmpty(MiscData.AdContext))
                {
                    // This reruns the base initialization with the constructor's name, header and
                    // display setting, swapping only the empty context for the supplied one.
                    Init("messageBox", MiscData.AdContext, Resources.Ad_MessageBox_Header, NO_DISPLAY_CONFIG);
                }
            }
        }

        #endregion Public Methods
    }
}
