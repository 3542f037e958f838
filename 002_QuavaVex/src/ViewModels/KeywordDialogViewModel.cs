/*
 * Drives a keyword entry dialog. Go sends a browseToKeyword command carrying KeywordInput through
 * the shared CommandHandler and then calls CloseWindowAction. The tracked variant records a
 * metrics action first and then follows the same path. Help sends the help URL without closing.
 * All three commands are always enabled and ignore their string parameter.
 */
using System;
using System.Windows.Input;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

namespace QuavaVex.ViewModels
{
    public class KeywordDialogViewModel : BindableBase
    {
        #region private members
        private static Logger _logger = LogManager.GetLogger("KeywordDialogViewModel");
        #endregion

        #region properties
        public ICommand HelpCommand { get;  private set; }
        public ICommand GoCommand { get; private set; }

        public ICommand TrackedGoCommand { get; private set; }

        /// <summary>
        /// Raises no change notification; Go reads the value only when it runs, so a null or empty
        /// entry is passed on unchecked.
        /// </summary>
        public string KeywordInput { get; set; }

        public Action CloseWindowAction { get; set; }
        #endregion

        #region Constructor
        public KeywordDialogViewModel()
        {
            TrackedGoCommand = new DelegateCommand<string>(OnTrackedGoCommand, CanExecuteCommand);
            GoCommand = new DelegateCommand<string>(OnGoCommand, CanExecuteCommand);
            HelpCommand = new DelegateCommand<string>(OnHelpCommand, CanExecuteCommand);
        }
        #endregion
        #region ICommand methods
        /// <summary>
        /// Command is always executeable
        /// </summary>
        public bool CanExecuteCommand(String cmd)
        {
            // Because the result is constant, CanExecuteChanged never needs raising.
            return true;
        }

        /// <summary>
        /// Tracked Go command
        /// </summary>
        public void OnTrackedGoCommand(String goCmd)
        {
            Metrics.Instance.TrackAction("WindowKeywordEntryDialog", "KeywordTextBox", null);
            OnGoCommand(goCmd);
        }
        /// <summary>
        /// Browses to the entered keyword and closes the window.
        /// </summary>
        public void OnGoCommand(String goCmd)
        {
            var commandData = new CommandData();
            commandData.command = "browseToKeyword";
            commandData.url = KeywordInput;
            commandData.source = KeywordWebServiceSources.form.ToString();
            CommandHandler.Instance.HandleCommand(commandData, null);
            // Closes only after the command is handed off; CloseWindowAction must be assigned or
            // this call throws.
            CloseWindowAction();
        }

        /// <summary>
        /// Opens the help page.
        /// </summary>
        public void OnHelpCommand(String cmd)
        {
            // Unlike Go, this leaves the dialog open.
            CommandHandler.Instance.HandleCommand(new CommandData(Properties.Resources.HelpURL), null);
        }
        #endregion
    }
}
