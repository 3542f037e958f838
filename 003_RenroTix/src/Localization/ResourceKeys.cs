namespace RenroTix.Localization {
    ///<summary>RenroTix.Localization.ResourceKeys
    /// Names of the string resources that enum values show; each equals a property of the application's Properties.Resources.
    ///</summary>
    public static class ResourceKeys {
        public const string ToolbarThemeSettingsNever = "ToolbarThemeSettingsNever";
        public const string ToolbarThemeSettingsEveryLaunch = "ToolbarThemeSettingsEveryLaunch";
        public const string ToolbarThemeSettingsEveryThirtyMinutes = "ToolbarThemeSettingsEveryThirtyMinutes";
        public const string ToolbarThemeSettingsEveryHour = "ToolbarThemeSettingsEveryHour";
        public const string ToolbarThemeSettingsEveryTwoSec = "ToolbarThemeSettingsEveryTwoSec";
        public const string ToolbarThemeSettingsEveryTenSec = "ToolbarThemeSettingsEveryTenSec";
        public const string ToolbarThemeSettingsEveryWeek = "ToolbarThemeSettingsEveryWeek";
        public const string ToolbarSettingsQapSpeedNormal = "ToolbarSettingsQapSpeedNormal";
        public const string ToolbarSettingsQapSpeedSlow = "ToolbarSettingsQapSpeedSlow";
        public const string ToolbarSettingsQapSpeedFast = "ToolbarSettingsQapSpeedFast";
        public const string ToolbarSettingsAlwaysShowIconAndText = "ToolbarSettingsAlwaysShowIconAndText";
        public const string ToolbarSettingsAlwaysTextOnly = "ToolbarSettingsAlwaysTextOnly";
        public const string ToolbarSettingsShowTextWhenAWindowIsMaximized = "ToolbarSettingsShowTextWhenAWindowIsMaximized";
        public const string ContactName = "ContactName";
        public const string Email = "Email";
        public const string PhoneNumber = "PhoneNumber";
        public const string FirstName = "FirstName";
        public const string LastName = "LastName";
        public const string Nickname = "Nickname";
        public const string Address = "Address";
        public const string Category = "Category";
        public const string Relevance = "Relevance";
        public const string Normal = "Normal";
        public const string BackgroundImagesFromFlickr = "BackgroundImagesFromFlickr";
        public const string BackgroundImagesFromPixabay = "BackgroundImagesFromPixabay";
        public const string BackgroundImagesFromPc = "BackgroundImagesFromPc";
        public const string MailSettingFontSizeSmall = "MailSettingFontSizeSmall";
        public const string MailSettingFontSizeMedium = "MailSettingFontSizeMedium";
        public const string MailSettingFontSizeLarge = "MailSettingFontSizeLarge";
        public const string MailSettingFontSizeExtraLarge = "MailSettingFontSizeExtraLarge";
    }
} // END namespace RenroTix.Localization
