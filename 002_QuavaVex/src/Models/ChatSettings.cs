/*
 * Keeps one shared set of four boolean chat preferences in step with the server. GetSettings posts
 * to the settings URL in the background, deserializes the reply into ChatSettingsData and hands it
 * to SaveChatSettingsToCache, which assigns each recognized key through its public property. Every
 * property setter raises change notification and then posts that single key and value to the save
 * URL, so values loaded from the server are also sent back once each.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using NLog;

namespace QuavaVex.Models
{
	public class ChatSettings : BindableBase
	{
		#region Singleton
		/// <summary>
		/// Created on the first read of Instance and then reused; nothing shown resets it.
		/// </summary>
		private static ChatSettings _instance = null;
		#endregion

		#region Fields
		private bool doubleSpaceIncomingMessages = false;
		private bool enterToSend = false;
		private bool notifyWhenMembersLeave = false;
		private bool notifyWhenMembersEnter = false;
		/// <summary>
		/// The serializer is built only on first use of the Serializer property.
		/// </summary>
		private Lazy<JavaScriptSerializer> _serializer = new Lazy<JavaScriptSerializer>();
		private ChatSettingsData cachedSettings = new ChatSettingsData();
		#endregion

		#region Methods

		/// <summary>
		/// Save the settings retrieved from the getsettings API call.
		/// </summary>
		/// <param name="data">The deserialized JSON data containing settings.</param>
		private void SaveChatSettingsToCache(ChatSettingsData data)
		{
			// The cache is replaced even by a null result, before the null check below.
			cachedSettings = data;

			if (data != null && data.ListOfSettings != null)
			{
				foreach (ChatSettingItem setting in data.ListOfSettings)
				{
					try
					{
						// Unrecognized keys are ignored; a value Convert.ToBoolean cannot parse is
						// logged and the loop moves on to the next setting.
						switch (setting.key)
						{
							case "enter":
								NotifyWhenMembersEnter = Convert.ToBoolean(setting.value);
								break;
							case "exit":
								NotifyWhenMembersLeave = Convert.ToBoolean(setting.value);
								break;
							case "enterToSend":
								EnterToSend = Convert.ToBoolean(setting.value);
								break;
							case "doubleSpace":
								DoubleSpaceIncomingMessages = Convert.ToBoolean(setting.value);
								break;
						}
					}
					catch (Exception ex)
					{
						logger.Error(ex, "Error parsing chat settings");
					}
				}
			}
		}

		/// <summary>
		/// Use to retrieve the initial chat settings.
		/// </summary>
		public void GetSettings()
		{
			WebRequestor.Instance.PostAsynchronous(Properties.Resources.ChatSettingsGetSettingsUrl, string.Empty, (message, request) =>
			{
				// Replies meant for another user or arriving without a message are dropped; the
				// callback returns true either way.
				if (request.IsIntendedForCurrentUser && message != null)
				{
					string rawJson = message.GetString();
					ChatSettingsData parsedSettings = Serializer.SafeDeserialize<ChatSettingsData>(rawJson);
					SaveChatSettingsToCache(parsedSettings);
				}

				return true;
			}).NeadsMainThread = false;
		}

		/// <summary>
		/// Used to persist individual settings.
		/// </summary>
		/// <param name="key">The key for this setting.</param>
		/// <param name="value">The value for this setting</param>
		private void SaveSettings(string key, object value)
		{
			// Blank keys send nothing.
			if (!string.IsNullOrWhiteSpace(key))
			{
				// Produces a body such as {"data":[{"key":"enter","value":true}]}.
				string json = Serializer.Serialize(new { data = new ChatSettingItem[] { new ChatSettingItem(key, value) } });

				// The save response is not inspected.
				WebRequestState state = new WebRequestState((message, request) =>
				{ return true; }, null, false);
				state.Method = "POST";
				state.ContentType = "application/json";

				WebRequestor.Instance.RequestAsynchronous(Properties.Resources.ChatSettingsSaveSettingsUrl, json, state);
			}
		}
		#endregion

		#region Properties
		private JavaScriptSerializer Serializer
		{
			get
			{
				return this._serializer.Value;
			}
		}

		public static ChatSettings Instance
		{
			get
			{
				if (null == _instance)
				{
					_instance = new ChatSettings();
				}

				return _instance;
			}
		}

		public bool DoubleSpaceIncomingMessages
		{
			get
			{
				return doubleSpaceIncomingMessages;
			}
			set
			{
				// SaveSettings runs even when SetProperty finds the value unchanged, so every
				// assignment posts to the server.
				SetProperty(ref this.doubleSpaceIncomingMessages, value);
				SaveSettings("doubleSpace", value);
			}
		}

		public bool EnterToSend
		{
			get
			{
				return enterToSend;
			}
			set
			{
				SetProperty(ref this.enterToSend, value);
				SaveSettings("enterToSend", value);
			}
		}

		public bool NotifyWhenMembersLeave
		{
			get
			{
				return notifyWhenMembersLeave;
			}
			set
			{
				SetProperty(ref this.notifyWhenMembersLeave, value);
				SaveSettings("exit", value);
			}
		}

		public bool NotifyWhenMembersEnter
		{
			get
			{
				return notifyWhenMembersEnter;
			}
			set
			{
				SetProperty(ref this.notifyWhenMembersEnter, value);
				SaveSettings("enter", value);
			}
		}
		#endregion

		#region Logging

		private NLog.Logger logger = NLog.LogManager.GetLogger("ChatSettings");
		#endregion
	}
}
