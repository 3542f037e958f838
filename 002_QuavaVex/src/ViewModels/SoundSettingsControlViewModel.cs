using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.Sounds;
using QuavaVex.Util;
using QuavaVex.Util.ActionSounds;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System;
using System.Linq;
using System.Windows.Input;

namespace QuavaVex.ViewModels {
	/// <summary>
	/// Sound Settings view model.
	/// </summary>
	public class SoundSettingsControlViewModel : BindableBase {


		#region Fields

		private static readonly Logger _logger = LogManager.GetLogger("SoundSettingsControlViewModel");

		private SoundInfo welcomeSound = null;
		private SoundInfo youveGotMailSound = null;
		private SoundInfo goodbyeSound = null;

		private SubscriptionToken actionSoundEventToken = null;

		private int selectedWelcomeIndex = 0;
		private int selectedYGMIndex = 0;
		private int selectedGoodbyeIndex = 0;

		private object selectedWelcomeCategory = null;
		private object selectedYGMCategory = null;
		private object selectedGoodbyeCategory = null;

		#endregion FIelds

		# region Constructor

		/// <summary>
		/// Sound settings control view model constructor
		/// </summary>
		public SoundSettingsControlViewModel() {
			this.Settings = GeneralSettings.Instance;

			this.SoundsEnableAllCommand = new DelegateCommand(this.OnSoundsEnableAllCommand);
			this.SoundsDisableAllCommand = new DelegateCommand(this.OnSoundsDisableAllCommand);

			this.ResetToDefaultSoundCommand = new DelegateCommand<SoundAssetType?>(this.ResetToDefaultSound);
			this.PlayCommand = new DelegateCommand<SoundAssetType?>(this.PlaySound);
			this.OpenSoundChooserCommand = new DelegateCommand(this.OpenSoundChooser);

			WelcomeSound = ActionSoundsHandler.Instance.Welcome;
			YouveGotMailSound = ActionSoundsHandler.Instance.YouveGotMail;
			GoodbyeSound = ActionSoundsHandler.Instance.Goodbye;

			actionSoundEventToken = GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.ActionSoundChanged>().Subscribe(e => { this.StartOnUiThread(RefreshSoundSelections); }, true);
		}


		#endregion Constructor

		#region Commands

		/// <summary>
		/// Reset to default sound command.
		/// </summary>
		public ICommand ResetToDefaultSoundCommand {
			get;
			set;
		}

		/// <summary>
		/// Play command.
		/// </summary>
		public ICommand PlayCommand {
			get;
			set;
		}


		/// <summary>
		/// Open sound chooser command.
		/// </summary>
		public ICommand OpenSoundChooserCommand {
			get;
			set;
		}

		/// <summary>
		/// Sounds enable all command.
		/// </summary>
		public ICommand SoundsEnableAllCommand {
			get;
			private set;
		}

		/// <summary>
		/// Sounds disable all command.
		/// </summary>
		public ICommand SoundsDisableAllCommand {
			get;
			private set;
		}
		#endregion Commands

		#region Methods

		/// <summary>
		/// Settings event handler for SoundsEnableAllCommand.
		/// </summary>
		private void OnSoundsEnableAllCommand() {
			GeneralSettings.Instance.EnableAllSounds(true);
		}

		/// <summary>
		/// Settings event handler for SoundsDisableAllCommand.
		/// </summary>
		private void OnSoundsDisableAllCommand() {
			GeneralSettings.Instance.EnableAllSounds(false);
		}

		/// <summary>
		/// Unsubscribe from events.
		/// </summary>
		public void CleanUp() {
			if (actionSoundEventToken != null) {
				GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.ActionSoundChanged>().Unsubscribe(actionSoundEventToken);
			}
		}

		/// <summary>
		/// Reset the specified sound's file to default
		/// </summary>
		/// <param name="soundType">Sound to reset</param>
		private void ResetToDefaultSound(SoundAssetType? soundType) {
			if (soundType != null) {
				// Reset the file and get the default sound info
				switch (soundType) {
					case SoundAssetType.Welcome:
						ActionSoundsHandler.Instance.ResetToDefault(AudioHandler.WavFileEnum.Welcome);
						WelcomeSound = ActionSoundsHandler.Instance.Welcome;
						break;
					case SoundAssetType.YouveGotMail:
						ActionSoundsHandler.Instance.ResetToDefault(AudioHandler.WavFileEnum.GotMail);
						YouveGotMailSound = ActionSoundsHandler.Instance.YouveGotMail;
						break;
					case SoundAssetType.Goodbye:
						ActionSoundsHandler.Instance.ResetToDefault(AudioHandler.WavFileEnum.GoodBye);
						GoodbyeSound = ActionSoundsHandler.Instance.Goodbye;
						break;
				}
			}
		}
		
		/// <summary>
		/// Handle category change behavior
		/// </summary>
		/// <param name="soundType">Which sound category changed</param>
		/// <param name="value">Selection made</param>
		public void HandleSoundCategoryChange(SoundAssetType soundType, object value) {
			// If we selected reset, reset
			if (Equals(value, Properties.Resources.ResetCommand)) {
				this.ResetToDefaultSound(soundType);
			}
			else {
				// Launch it
				CommandData command = new CommandData {
					command = "chooseActionSounds",
					args = value?.ToString()
				};

				CommandHandler.Instance.HandleCommand(command, null);
			}

			this.StartOnUiThread(() => {
				switch (soundType) {
					case SoundAssetType.Welcome:
						SelectedWelcomeIndex = 0;
						break;
					case SoundAssetType.YouveGotMail:
						SelectedYGMIndex = 0;
						break;
					case SoundAssetType.Goodbye:
						SelectedGoodbyeIndex = 0;
						break;
				}
			});
		}
		
		/// <summary>
		/// Get updated sounds and display the info.
		/// </summary>
		private void RefreshSoundSelections() {
			WelcomeSound = ActionSoundsHandler.Instance.Welcome;
			YouveGotMailSound = ActionSoundsHandler.Instance.YouveGotMail;
			GoodbyeSound = ActionSoundsHandler.Instance.Goodbye;
		}

		/// <summary>
		/// Play a particular sound
		/// </summary>
		/// <param name="soundType">Sound to play</param>
		private void PlaySound(SoundAssetType? soundType) {
			if (soundType != null) {
				// Determine the wavFile 
				AudioHandler.WavFileEnum wavFile = AudioHandler.WavFileEnum.Welcome;

				switch (soundType) {
					case SoundAssetType.Welcome:
						wavFile = AudioHandler.WavFileEnum.Welcome;
						break;
					case SoundAssetType.YouveGotMail:
						wavFile = AudioHandler.WavFileEnum.GotMail;
						break;
					case SoundAssetType.Goodbye:
						wavFile = AudioHandler.WavFileEnum.GoodBye;
						break;
					case SoundAssetType.MoreMail:
						wavFile = AudioHandler.WavFileEnum.MoreMail;
						break;
				}

				AudioHandler.PlayWavFile(wavFile);
			}
		}

		/// <summary>
		/// Open the sound chooser window
		/// </summary>
		private void OpenSoundChooser() {
			CommandData command = new CommandData {
				command = "chooseActionSounds"
			};

			CommandHandler.Instance.HandleCommand(command, null);
		}
		#endregion Methods

		#region Properties

		/// <summary>
		/// Gets the sound settings.
		/// </summary>
		public GeneralSettings Settings {
			get;
			private set;
		}

		/// <summary>
		/// Welcome sound info.
		/// </summary>
		public SoundInfo WelcomeSound {
			get {
				return welcomeSound;
			}
			set {
				SetProperty(ref welcomeSound, value);
			}
		}

		/// <summary>
		/// YGM sound info.
		/// </summary>
		public SoundInfo YouveGotMailSound {
			get {
				return youveGotMailSound;
			}
			set {
				SetProperty(ref youveGotMailSound, value);
			}
		}

		/// <summary>
		/// Goodbye sound info.
		/// </summary>
		public SoundInfo GoodbyeSound {
			get {
				return goodbyeSound;
			}
			set {
				SetProperty(ref goodbyeSound, value);
			}
		}

		/// <summary>
		/// Selected index for welcome category dropdown.
		/// </summary>
		public int SelectedWelcomeIndex {
			get {
				return selectedWelcomeIndex;
			}
			set {
				SetProperty(ref selectedWelcomeIndex, value);
			}
		}

		/// <summary>
		/// Selected index for YGM category dropdown.
		/// </summary>
		public int SelectedYGMIndex {
			get {
				return selectedYGMIndex;
			}
			set {
				SetProperty(ref selectedYGMIndex, value);
			}
		}

		/// <summary>
		/// Selected index for GB category dropdown.
		/// </summary>
		public int SelectedGoodbyeIndex {
			get {
				return selectedGoodbyeIndex;
			}
			set {
				SetProperty(ref selectedGoodbyeIndex, value);
			}
		}
		
		/// <summary>
		/// Sound type category selected - W
		/// </summary>
		public object SelectedWelcomeCategory {
			get {
				return selectedWelcomeCategory;
			}
			set {
				if (this.SetProperty(ref selectedWelcomeCategory, value) && SelectedWelcomeIndex > 0) {
					HandleSoundCategoryChange(SoundAssetType.Welcome, value);
				}
			}
		}

		/// <summary>
		/// Sound type category selected - YGM
		/// </summary>
		public object SelectedYGMCategory {
			get {
				return selectedYGMCategory;
			}
			set {
				if (this.SetProperty(ref selectedYGMCategory, value) && SelectedYGMIndex > 0) {
					HandleSoundCategoryChange(SoundAssetType.YouveGotMail, value);
				}
			}
		}

		/// <summary>
		/// Sound type category selected - GB
		/// </summary>
		public object SelectedGoodbyeCategory {
			get {
				return selectedGoodbyeCategory;
			}
			set {
				if (this.SetProperty(ref selectedGoodbyeCategory, value) && SelectedGoodbyeIndex > 0) {
					HandleSoundCategoryChange(SoundAssetType.Goodbye, value);
				}
			}
		}

		/// <summary>
		/// Sound categories
		/// </summary>
		public ObservableCollectionWithAppend<string> SoundCategories {
			get {
				if (!ObservableCollectionManager.SoundCategories.Any()) {
					ObservableCollectionManager.SoundCategories.Append(ActionSoundsHandler.Instance.Categories);
				}
				return ObservableCollectionManager.SoundCategories;
			}
		}
		#endregion Properties
	}
}
