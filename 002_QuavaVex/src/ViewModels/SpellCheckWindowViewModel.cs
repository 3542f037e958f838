/*
 * Runs a step-by-step spell check over a list of words that the caller hands over in a
 * SpellCheckTransfer, with the editor showing each flagged word selected. SetContext must supply
 * the transfer before the window's Loaded command calls StartSpellCheck. GetNextMisspelling walks
 * the words and stops at each misspelling to fill the question and suggestions. Skip, Learn,
 * Replace and Replace All each handle the current word and then resume the walk. The window closes
 * on reaching the end, and SendSpellCheckFinished tells the editor at most once that checking
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

namespace QuavaVex.ViewModels {


	public class SpellCheckWindowViewModel : BindableBase, IObjectContextContainer {
		private static Logger _logger = LogManager.GetLogger("SpellCheckWindowViewModel");
		/// <summary>
		/// Maps each word the user chose Replace All for to the chosen spelling, so later identical
		/// words are replaced without stopping.
		/// </summary>
		private Dictionary<string, string> _replaceAllDict = new Dictionary<string, string>();
		/// <summary>
		/// Position in both Text and Indices of the word being examined; it stays on a flagged word
		/// until a command moves past it.
		/// </summary>
		private int _currentIndex;
		private int _totalWords;
		/// <summary>
		/// Offset returned by the editor after a replacement, passed back on the next select or
		/// replace so positions allow for earlier length changes in the same text node.
		/// </summary>
		private int _replacementOffset;
		private bool _spellcheckDoneSent;
		/// <summary>
		/// Stays true until a misspelling is shown; CloseView uses it to show the no-errors message
		/// once before really closing.
		/// </summary>
		private bool _showNothingToDo = true;
		private string _debugTestText = string.Empty;
		private string _questionableWord;
		private ObservableCollection<string> _suggestedSpellings = new ObservableCollection<string>();
		private string _selectedSpellingSuggestion = string.Empty;
		private bool _canSendWhenDone;
		private SpellCheckTransfer _spellCheckTransfer;


		/// <summary>
		/// Anything that is not a SpellCheckTransfer, including null, leaves the current transfer
		/// unchanged.
		/// </summary>
		public void SetContext(object data) {
			var objData = data as SpellCheckTransfer;

			if (objData != null) {
				_spellCheckTransfer = objData;
			}
		}

		public Visibility ShowForDebug {
			get {
				// The debug controls are hidden unless the TestConfig.ShowDebugMenu preference is
				// true; the default is false.
				if (!PrefCache.Instance.GetPref<bool>("TestConfig.ShowDebugMenu", false, true)) {
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		public string DebugTestText {
			get { return _debugTestText; }
			set {
				SetProperty(ref _debugTestText, value);
			}
		}

		public string QuestionableWord {
			get { return _questionableWord; }
			set {
				SetProperty(ref _questionableWord, value);
			}
		}

		public ObservableCollection<string> SuggestedSpellings {
			get { return _suggestedSpellings; }
			set {
				SetProperty(ref _suggestedSpellings, value);
			}
		}

		public string SelectedSpellingSuggestion {
			get { return _selectedSpellingSuggestion; }
			set {
				SetProperty(ref _selectedSpellingSuggestion, value);
			}
		}

		public bool CanSendWhenDone {
			get { return _canSendWhenDone; }
			set { SetProperty(ref _canSendWhenDone, value); }
		}

		public SpellCheckTransfer SpellCheckTransferObject {
			get {
				return _spellCheckTransfer;
			}
			set {
				_spellCheckTransfer = value;
			}
		}

		public Action CloseAction {
			get;
			set;
		}
		public ICommand LoadedCommand {
			get;
			set;
		}

		public ICommand SettingsCommand {
			get;
			set;
		}

		public ICommand StopSendCommand {
			get;
			set;
		}

		public ICommand CloseCommand {
			get;
			set;
		}

		public ICommand SkipCommand {
			get;
			set;
		}

		public ICommand LearnCommand {
			get;
			set;
		}

		public ICommand ReplaceCommand {
			get;
			set;
		}
		public ICommand ReplaceAllCommand {
			get;
			set;
		}

		public ICommand DebugStartCommand {
			get;
			set;
		}

		public SpellCheckWindowViewModel() {
			_canSendWhenDone = true;
            LoadedCommand = new DelegateCommand(WindowLoaded);
            SettingsCommand = new DelegateCommand(ExecuteSettings);
            StopSendCommand = new DelegateCommand(ExecuteStopSend);
            CloseCommand = new DelegateCommand(ExecuteClose);
            SkipCommand = new DelegateCommand(ExecuteSkip);
            LearnCommand = new DelegateCommand(ExecuteLearn);

            ReplaceCommand = new DelegateCommand(ExecuteReplace);
            ReplaceAllCommand = new DelegateCommand(ExecuteReplaceAll);

            DebugStartCommand = new DelegateCommand(StartSpellCheck);
		}

		private void CloseView(bool canSendOnClose = true) {
			// When nothing was flagged and no send follows, the first call only queues the message
			// at idle priority. ShowNothingToDo then calls back in, and because the flag is now
			// false the window really closes.
			if (_showNothingToDo && (!SpellCheckTransferObject.SendWhenDone)) {
				_showNothingToDo = false;
				// Let things go where they are going.
				Application.Current.Dispatcher.BeginInvoke(new Action(() => { ShowNothingToDo(); }), DispatcherPriority.ContextIdle);
				return;
			}

			if (canSendOnClose) {
				SendSpellCheckFinished();
			}
			if (CloseAction != null) {
				CloseAction();
			}
		}

		private void ShowNothingToDo() {
			MessageBox.Show(Properties.Resources.SpellCheckNoErrorsFound);
			CloseView();
		}

		private void SendSpellCheckFinished() {
			// The done flag keeps the editor from being notified twice, such as when
			// ExecuteStopSend notifies and then CloseView notifies again.
			if (SpellCheckTransferObject.SendWhenDone && !_spellcheckDoneSent) {
				SpellCheckTransferObject.Editor.SpellCheckFinished(false);
			}
			// Set even when nothing was sent, so no later call sends.
			_spellcheckDoneSent = true;
		}

		private void WindowLoaded() {
			StartSpellCheck();
		}

		private void ExecuteSettings() {
			CommandData command = new CommandData("settings");
			command.args = "mail-spell";
			CommandHandler.Instance.HandleCommand(command, null);
			CloseView(false);
		}

		private void ExecuteStopSend() {
			SendSpellCheckFinished();
			CloseView();
		}

		private void ExecuteClose() {
			CloseView(false);
		}

		private void ExecuteSkip() {
			GetNextMisspelling(true);
		}

		private void ExecuteLearn() {
			if (!string.IsNullOrWhiteSpace(QuestionableWord)) {
				SpellingUtil.Instance.AddWordToCustomDictionary(QuestionableWord);
				if (SpellCheckTransferObject != null && SpellCheckTransferObject.Editor != null) {
					SpellCheckTransferObject.Editor.AddWordToDictionary(QuestionableWord);
				}
			}
			GetNextMisspelling(true);
		}

		private void ExecuteReplace() {
			ReplaceWord(SelectedSpellingSuggestion);
			GetNextMisspelling(true);
		}

		/// <summary>
		/// The editor replaces the word at the current index using the running offset and returns
		/// the updated offset.
		/// </summary>
		private void ReplaceWord(string replacementWord) {
			_replacementOffset = SpellCheckTransferObject.Editor.ReplaceWord(replacementWord, SpellCheckTransferObject.Indices[_currentIndex], _replacementOffset);
		}

		/// <summary>
		/// Example: Text is teh, cat, teh. Replace All at index 0 records teh as the, replaces it,
		/// then skips index 0. The word cat passes the check, and index 2 is replaced from the map
		/// without a stop.
		/// </summary>
		private void ExecuteReplaceAll() {
			string selectedSpelling = SelectedSpellingSuggestion;

			// Add to ReplaceAll dictionary: [original_word] = selected_replacement_spelling. We will use this
			// dictionary to figure out if this is called again later
			_replaceAllDict.Add(QuestionableWord, selectedSpelling);
			// Replace word for current occurrence
			ReplaceWord(selectedSpelling);
			// Try to get next misspelling
			GetNextMisspelling(true);
		}

		/// <summary>
		/// With skipCurrentWord true, the word under the index is passed over once, because a
		/// command has just handled it.
		/// </summary>
		private void GetNextMisspelling(bool skipCurrentWord = false) {
			try {
				while (_currentIndex < _totalWords) {
					string currentWord = SpellCheckTransferObject.Text[_currentIndex] as string;

					if (!skipCurrentWord) {
						// If the currentWord is in our replaceAll dictionary, 
						if (_replaceAllDict.ContainsKey(currentWord)) {
							// Use the replace all dictionary to replace this misspelling object
							ReplaceWord(_replaceAllDict[currentWord]);

						}

						// Check the word, if not spelled correctly, provide suggested replacements
						else if (!SpellingUtil.Instance.CheckSpelling(currentWord)) {
							// Found a misspelled word
							// Show the window
							// Clear out any current data
							_showNothingToDo = false;
							SpellCheckTransferObject.Editor.SelectWord(SpellCheckTransferObject.Indices[_currentIndex], _replacementOffset);
							QuestionableWord = currentWord;
							SuggestedSpellings = new ObservableCollection<string>(SpellingUtil.Instance.GetSpellingSuggestions(currentWord));
							// Null when the speller offers no suggestions.
							SelectedSpellingSuggestion = SuggestedSpellings.FirstOrDefault();
							break;
						}
					}

					// Moves to the next word; the offset is kept only while that word lies in the
					// same text node as the previous one.
					if (!(SpellCheckTransferObject.IsSameAsPreviousTextNode(++_currentIndex))) {
						_replacementOffset = 0;
					}

					skipCurrentWord = false; // Done skipping, continue checking spelling.
				}

				// If reached end, we are done. Stop and close this view.
				if (_currentIndex >= SpellCheckTransferObject.Text.Count()) {
					// The loop ends below the count only through the break at a misspelling, so
					// this branch runs only after the last word.
					if (SpellCheckTransferObject.SendWhenDone) {
						SendSpellCheckFinished();
					}
					else {
						QuestionableWord = string.Empty;
						SuggestedSpellings.Clear();
					}
					CloseView();
				}
			}
			catch (Exception e) {
				// Errors are logged and the window stays open at the current word.
				_logger.Error(e, "Caught exception while looking for next misspelling.");
			}

		}

		/// <summary>
		/// Only the position and offset are reset here. An empty list or a blank first entry closes
		/// at once, which shows the no-errors message unless a send is pending.
		/// </summary>
		private void StartSpellCheck() {
			_currentIndex = 0;
			_replacementOffset = 0;
			CanSendWhenDone = SpellCheckTransferObject.SendWhenDone;

			if ((SpellCheckTransferObject != null) && (SpellCheckTransferObject.Text != null) && (SpellCheckTransferObject.Text.Count > 0) && (SpellCheckTransferObject.Text[0] != null) && !string.IsNullOrWhiteSpace(SpellCheckTransferObject.Text[0].ToString())) {
				_totalWords = SpellCheckTransferObject.Text.Count;
				GetNextMisspelling();
			}
			else {
				CloseView();
			}
		}
	}
}
