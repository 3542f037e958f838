using QuavaVex.Enums;
using QuavaVex.Models.Themes;
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class SettingBusyToggle : PubSubEvent<bool> { }

    public class SettingClosing : PubSubEvent<bool> { }

    public class SettingMailSettingChanged : PubSubEvent<SettingMailSettingChanged.SettingChanged>
    {
        public enum SettingChanged
        {
            only_mail_from_people_i_know_changed,
            away_message_changed
        }
    }

    public class ThemeImageChanged : PubSubEvent<bool> { }

    public class ToolbarIconVisibilityChanged : PubSubEvent<ToolbarIconVisibility> { }

    public class ToolbarThemeChanged : PubSubEvent<ToolbarTheme> { }

    public class ToolbarThemeRefreshSettingChanged : PubSubEvent<ToolbarThemeRandomization> { }

    public class ActionSoundChanged : PubSubEvent<object> { }
}
