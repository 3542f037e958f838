namespace QuavaVex.Properties {
    using System;
    
    
    public partial class Resources {
        
        /// <summary>
        ///   Looks up a localized string similar to Marketing Preferences.
        /// </summary>
        public static string BrowserSettingMarketingPreferences {
            get {
                return ResourceManager.GetString("BrowserSettingMarketingPreferences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Never.
        /// </summary>
        public static string BrowserSettingNeverSaved {
            get {
                return ResourceManager.GetString("BrowserSettingNeverSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string BrowserSettingNewPageIsLanravexCom {
            get {
                return ResourceManager.GetString("BrowserSettingNewPageIsLanravexCom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Blank.
        /// </summary>
        public static string BrowserSettingNewPageIsBlank {
            get {
                return ResourceManager.GetString("BrowserSettingNewPageIsBlank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Home page.
        /// </summary>
        public static string BrowserSettingNewPageIsHome {
            get {
                return ResourceManager.GetString("BrowserSettingNewPageIsHome", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search Page.
        /// </summary>
        public static string BrowserSettingNewPageIsSearch {
            get {
                return ResourceManager.GetString("BrowserSettingNewPageIsSearch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open in background.
        /// </summary>
        public static string BrowserSettingOpenInBackground {
            get {
                return ResourceManager.GetString("BrowserSettingOpenInBackground", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open in new tab.
        /// </summary>
        public static string BrowserSettingOpenInNewTab {
            get {
                return ResourceManager.GetString("BrowserSettingOpenInNewTab", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open in new window.
        /// </summary>
        public static string BrowserSettingOpenInNewWindow {
            get {
                return ResourceManager.GetString("BrowserSettingOpenInNewWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Page Zoom.
        /// </summary>
        public static string BrowserSettingPageZoom {
            get {
                return ResourceManager.GetString("BrowserSettingPageZoom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Passwords.
        /// </summary>
        public static string BrowserSettingPasswords {
            get {
                return ResourceManager.GetString("BrowserSettingPasswords", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to access sound settings.
        /// </summary>
        public static string BrowserSettingPlaySoundLink {
            get {
                return ResourceManager.GetString("BrowserSettingPlaySoundLink", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To set a sound for the alert in question, go to.
        /// </summary>
        public static string BrowserSettingPlaySoundPrefix {
            get {
                return ResourceManager.GetString("BrowserSettingPlaySoundPrefix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string BrowserSettingPlaySoundSuffix {
            get {
                return ResourceManager.GetString("BrowserSettingPlaySoundSuffix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plugins.
        /// </summary>
        public static string BrowserSettingPlugins {
            get {
                return ResourceManager.GetString("BrowserSettingPlugins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exclude specific websites.
        /// </summary>
        public static string BrowserSettingPopupExcludeHint {
            get {
                return ResourceManager.GetString("BrowserSettingPopupExcludeHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Popups.
        /// </summary>
        public static string BrowserSettingPopups {
            get {
                return ResourceManager.GetString("BrowserSettingPopups", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ask me before closing multiple tabs.
        /// </summary>
        public static string BrowserSettingPromptBeforeTabsClose {
            get {
                return ResourceManager.GetString("BrowserSettingPromptBeforeTabsClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recommended.
        /// </summary>
        public static string BrowserSettingRecommended {
            get {
                return ResourceManager.GetString("BrowserSettingRecommended", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remember browsing pages.
        /// </summary>
        public static string BrowserSettingRememberBrowserPagesLabel {
            get {
                return ResourceManager.GetString("BrowserSettingRememberBrowserPagesLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove.
        /// </summary>
        public static string BrowserSettingRemove {
            get {
                return ResourceManager.GetString("BrowserSettingRemove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reopen pages.
        /// </summary>
        public static string BrowserSettingReOpenPages {
            get {
                return ResourceManager.GetString("BrowserSettingReOpenPages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Run all plugin content automatically.
        /// </summary>
        public static string BrowserSettingRunAllPlugins {
            get {
                return ResourceManager.GetString("BrowserSettingRunAllPlugins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To add passwords, please visit a site and allow us to save your passwords.You can also use &quot;copy URL/username/password&quot; to store a password manually.
        /// </summary>
        public static string BrowserSettingSavedPasswordsEmptyListText {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsEmptyListText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hide all.
        /// </summary>
        public static string BrowserSettingSavedPasswordsHideLabel {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsHideLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saved Passwords.
        /// </summary>
        public static string BrowserSettingSavedPasswordsLabel {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password.
        /// </summary>
        public static string BrowserSettingSavedPasswordsPasswordColumnLabel {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsPasswordColumnLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search passwords.
        /// </summary>
        public static string BrowserSettingSavedPasswordsSearchPasswordLabel {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsSearchPasswordLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to show all.
        /// </summary>
        public static string BrowserSettingSavedPasswordsShowLabel {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsShowLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Web Address.
        /// </summary>
        public static string BrowserSettingSavedPasswordsURLColumnLabel {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsURLColumnLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Username/email.
        /// </summary>
        public static string BrowserSettingSavedPasswordsUsernameColumnLabel {
            get {
                return ResourceManager.GetString("BrowserSettingSavedPasswordsUsernameColumnLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save passwords.
        /// </summary>
        public static string BrowserSettingSavePasswords {
            get {
                return ResourceManager.GetString("BrowserSettingSavePasswords", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to localhost is not allowed.
        /// </summary>
        public static string BrowserSettingsBadDomainName {
            get {
                return ResourceManager.GetString("BrowserSettingsBadDomainName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Command.
        /// </summary>
        public static string BrowserSettingsCommand {
            get {
                return ResourceManager.GetString("BrowserSettingsCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy Password.
        /// </summary>
        public static string BrowserSettingsCopyPassword {
            get {
                return ResourceManager.GetString("BrowserSettingsCopyPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy URL.
        /// </summary>
        public static string BrowserSettingsCopyURL {
            get {
                return ResourceManager.GetString("BrowserSettingsCopyURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy Username.
        /// </summary>
        public static string BrowserSettingsCopyUsername {
            get {
                return ResourceManager.GetString("BrowserSettingsCopyUsername", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Security.
        /// </summary>
        public static string BrowserSettingSecurity {
            get {
                return ResourceManager.GetString("BrowserSettingSecurity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Go To URL.
        /// </summary>
        public static string BrowserSettingsGoToURL {
            get {
                return ResourceManager.GetString("BrowserSettingsGoToURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sharing.
        /// </summary>
        public static string BrowserSettingSharing {
            get {
                return ResourceManager.GetString("BrowserSettingSharing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Always show tab bar.
        /// </summary>
        public static string BrowserSettingShowTabBarForOneTab {
            get {
                return ResourceManager.GetString("BrowserSettingShowTabBarForOneTab", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Domain Name.
        /// </summary>
        public static string BrowserSettingsInvalid {
            get {
                return ResourceManager.GetString("BrowserSettingsInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to remove &quot;{0}&quot; from the list of sites that will never save passwords.
        /// </summary>
        public static string BrowserSettingsRemoveDomainConfirmationFormatString {
            get {
                return ResourceManager.GetString("BrowserSettingsRemoveDomainConfirmationFormatString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove Domain Name.
        /// </summary>
        public static string BrowserSettingsRemoveDomainMessageTitle {
            get {
                return ResourceManager.GetString("BrowserSettingsRemoveDomainMessageTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your chosen list of sites you never want to save passwords for will appear here..
        /// </summary>
        public static string BrowserSettingsYourChosenListOfNeverSavedSitesWillappearHere {
            get {
                return ResourceManager.GetString("BrowserSettingsYourChosenListOfNeverSavedSitesWillappearHere", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tab autosize.
        /// </summary>
        public static string BrowserSettingTabAutosize {
            get {
                return ResourceManager.GetString("BrowserSettingTabAutosize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tab Bar.
        /// </summary>
        public static string BrowserSettingTabBarLabel {
            get {
                return ResourceManager.GetString("BrowserSettingTabBarLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tabs.
        /// </summary>
        public static string BrowserSettingTabs {
            get {
                return ResourceManager.GetString("BrowserSettingTabs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To clear:.
        /// </summary>
        public static string BrowserSettingToClearLabel {
            get {
                return ResourceManager.GetString("BrowserSettingToClearLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear List.
        /// </summary>
        public static string BrowserSettingToClearNowLabel {
            get {
                return ResourceManager.GetString("BrowserSettingToClearNowLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to I&apos;d like to participate in online surveys..
        /// </summary>
        public static string BrowserSettingWantSurveys {
            get {
                return ResourceManager.GetString("BrowserSettingWantSurveys", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow pop-ups.
        /// </summary>
        public static string BrowserSettingWebPopupsAllow {
            get {
                return ResourceManager.GetString("BrowserSettingWebPopupsAllow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Block pop-ups.
        /// </summary>
        public static string BrowserSettingWebPopupsBlock {
            get {
                return ResourceManager.GetString("BrowserSettingWebPopupsBlock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Web Popups.
        /// </summary>
        public static string BrowserSettingWebPopupsLabel {
            get {
                return ResourceManager.GetString("BrowserSettingWebPopupsLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use list of excluded sites.
        /// </summary>
        public static string BrowserSettingWebPopupsUseList {
            get {
                return ResourceManager.GetString("BrowserSettingWebPopupsUseList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Javascript Developer Tools.
        /// </summary>
        public static string BrowserShowDevTools {
            get {
                return ResourceManager.GetString("BrowserShowDevTools", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Browser.
        /// </summary>
        public static string BrowserWindowNameFormat {
            get {
                return ResourceManager.GetString("BrowserWindowNameFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Buddy Chat.
        /// </summary>
        public static string BuddyChat {
            get {
                return ResourceManager.GetString("BuddyChat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business.
        /// </summary>
        public static string BusinessCommand {
            get {
                return ResourceManager.GetString("BusinessCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string BusinessMenuURL {
            get {
                return ResourceManager.GetString("BusinessMenuURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} bytes.
        /// </summary>
        public static string BytesStringFormat {
            get {
                return ResourceManager.GetString("BytesStringFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CalendarURL {
            get {
                return ResourceManager.GetString("CalendarURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancel.
        /// </summary>
        public static string CancelCommand {
            get {
                return ResourceManager.GetString("CancelCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to create downloads directory.
        /// </summary>
        public static string CantSaveToFolder {
            get {
                return ResourceManager.GetString("CantSaveToFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You can&apos;t use the name &quot;{0}&quot; for a category..
        /// </summary>
        public static string CantUseCategoryName {
            get {
                return ResourceManager.GetString("CantUseCategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRAVEX Mail.
        /// </summary>
        public static string CarouselCommand00 {
            get {
                return ResourceManager.GetString("CarouselCommand00", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRAVEX Account.
        /// </summary>
        public static string CarouselCommand01 {
            get {
                return ResourceManager.GetString("CarouselCommand01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRAVEX Help.
        /// </summary>
        public static string CarouselCommand02 {
            get {
                return ResourceManager.GetString("CarouselCommand02", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRAVEX Certified Neutralizer.
        /// </summary>
        public static string CarouselCommand03 {
            get {
                return ResourceManager.GetString("CarouselCommand03", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRAVEX Mail Checker.
        /// </summary>
        public static string CarouselCommand04 {
            get {
                return ResourceManager.GetString("CarouselCommand04", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRAVEX Music.
        /// </summary>
        public static string CarouselCommand05 {
            get {
                return ResourceManager.GetString("CarouselCommand05", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRAVEX Weather.
        /// </summary>
        public static string CarouselCommand06 {
            get {
                return ResourceManager.GetString("CarouselCommand06", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calendar.
        /// </summary>
        public static string CarouselCommand07 {
            get {
                return ResourceManager.GetString("CarouselCommand07", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Community.
        /// </summary>
        public static string CarouselCommand08 {
            get {
                return ResourceManager.GetString("CarouselCommand08", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entertainment.
        /// </summary>
        public static string CarouselCommand09 {
            get {
                return ResourceManager.GetString("CarouselCommand09", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to News.
        /// </summary>
        public static string CarouselCommand10 {
            get {
                return ResourceManager.GetString("CarouselCommand10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shopping.
        /// </summary>
        public static string CarouselCommand11 {
            get {
                return ResourceManager.GetString("CarouselCommand11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add App.
        /// </summary>
        public static string CarouselContextAdd {
            get {
                return ResourceManager.GetString("CarouselContextAdd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 00Add.
        /// </summary>
        public static string CarouselContextAddIcon {
            get {
                return ResourceManager.GetString("CarouselContextAddIcon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit App.
        /// </summary>
        public static string CarouselContextEdit {
            get {
                return ResourceManager.GetString("CarouselContextEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move To First.
        /// </summary>
        public static string CarouselContextMoveFirst {
            get {
                return ResourceManager.GetString("CarouselContextMoveFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move To Last.
        /// </summary>
        public static string CarouselContextMoveLast {
            get {
                return ResourceManager.GetString("CarouselContextMoveLast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move Left.
        /// </summary>
        public static string CarouselContextMoveLeft {
            get {
                return ResourceManager.GetString("CarouselContextMoveLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move Right.
        /// </summary>
        public static string CarouselContextMoveRight {
            get {
                return ResourceManager.GetString("CarouselContextMoveRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove App.
        /// </summary>
        public static string CarouselContextRemove {
            get {
                return ResourceManager.GetString("CarouselContextRemove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resource Name.
        /// </summary>
        public static string CarouselEditLabel {
            get {
                return ResourceManager.GetString("CarouselEditLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit App.
        /// </summary>
        public static string CarouselEditTitle {
            get {
                return ResourceManager.GetString("CarouselEditTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 01CompassiSign.
        /// </summary>
        public static string CarouselIcon00 {
            get {
                return ResourceManager.GetString("CarouselIcon00", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 02AccountiSign.
        /// </summary>
        public static string CarouselIcon01 {
            get {
                return ResourceManager.GetString("CarouselIcon01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 03HelpiSign.
        /// </summary>
        public static string CarouselIcon02 {
            get {
                return ResourceManager.GetString("CarouselIcon02", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 04NeutralizeriSign.
        /// </summary>
        public static string CarouselIcon03 {
            get {
                return ResourceManager.GetString("CarouselIcon03", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 05MailCheckeriSign.
        /// </summary>
        public static string CarouselIcon04 {
            get {
                return ResourceManager.GetString("CarouselIcon04", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 06MusiciSign.
        /// </summary>
        public static string CarouselIcon05 {
            get {
                return ResourceManager.GetString("CarouselIcon05", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 07WeatheriSign.
        /// </summary>
        public static string CarouselIcon06 {
            get {
                return ResourceManager.GetString("CarouselIcon06", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 08CalendariSign.
        /// </summary>
        public static string CarouselIcon07 {
            get {
                return ResourceManager.GetString("CarouselIcon07", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 09CommunityiSign.
        /// </summary>
        public static string CarouselIcon08 {
            get {
                return ResourceManager.GetString("CarouselIcon08", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10EntertainmentiSign.
        /// </summary>
        public static string CarouselIcon09 {
            get {
                return ResourceManager.GetString("CarouselIcon09", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 11NewsiSign.
        /// </summary>
        public static string CarouselIcon10 {
            get {
                return ResourceManager.GetString("CarouselIcon10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 12ShoppingiSign.
        /// </summary>
        public static string CarouselIcon11 {
            get {
                return ResourceManager.GetString("CarouselIcon11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 01.
        /// </summary>
        public static string CarouselPubId00 {
            get {
                return ResourceManager.GetString("CarouselPubId00", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 02.
        /// </summary>
        public static string CarouselPubId01 {
            get {
                return ResourceManager.GetString("CarouselPubId01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 03.
        /// </summary>
        public static string CarouselPubId02 {
            get {
                return ResourceManager.GetString("CarouselPubId02", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 04.
        /// </summary>
        public static string CarouselPubId03 {
            get {
                return ResourceManager.GetString("CarouselPubId03", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 05.
        /// </summary>
        public static string CarouselPubId04 {
            get {
                return ResourceManager.GetString("CarouselPubId04", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 06.
        /// </summary>
        public static string CarouselPubId05 {
            get {
                return ResourceManager.GetString("CarouselPubId05", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 07.
        /// </summary>
        public static string CarouselPubId06 {
            get {
                return ResourceManager.GetString("CarouselPubId06", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 08.
        /// </summary>
        public static string CarouselPubId07 {
            get {
                return ResourceManager.GetString("CarouselPubId07", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 09.
        /// </summary>
        public static string CarouselPubId08 {
            get {
                return ResourceManager.GetString("CarouselPubId08", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10.
        /// </summary>
        public static string CarouselPubId09 {
            get {
                return ResourceManager.GetString("CarouselPubId09", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 11.
        /// </summary>
        public static string CarouselPubId10 {
            get {
                return ResourceManager.GetString("CarouselPubId10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 12.
        /// </summary>
        public static string CarouselPubId11 {
            get {
                return ResourceManager.GetString("CarouselPubId11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 12.
        /// </summary>
        public static string CarouselPubId12 {
            get {
                return ResourceManager.GetString("CarouselPubId12", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have the maximum number of apps allowed..
        /// </summary>
        public static string CarouselTooManyMessage {
            get {
                return ResourceManager.GetString("CarouselTooManyMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Too Many Apps.
        /// </summary>
        public static string CarouselTooManyTitle {
            get {
                return ResourceManager.GetString("CarouselTooManyTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL00 {
            get {
                return ResourceManager.GetString("CarouselURL00", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL01 {
            get {
                return ResourceManager.GetString("CarouselURL01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL02 {
            get {
                return ResourceManager.GetString("CarouselURL02", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL03 {
            get {
                return ResourceManager.GetString("CarouselURL03", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL04 {
            get {
                return ResourceManager.GetString("CarouselURL04", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL05 {
            get {
                return ResourceManager.GetString("CarouselURL05", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL06 {
            get {
                return ResourceManager.GetString("CarouselURL06", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL07 {
            get {
                return ResourceManager.GetString("CarouselURL07", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL08 {
            get {
                return ResourceManager.GetString("CarouselURL08", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL09 {
            get {
                return ResourceManager.GetString("CarouselURL09", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL10 {
            get {
                return ResourceManager.GetString("CarouselURL10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CarouselURL11 {
            get {
                return ResourceManager.GetString("CarouselURL11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cascade.
        /// </summary>
        public static string CascadeCommand {
            get {
                return ResourceManager.GetString("CascadeCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Categories.
        /// </summary>
        public static string Categories {
            get {
                return ResourceManager.GetString("Categories", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Category.
        /// </summary>
        public static string Category {
            get {
                return ResourceManager.GetString("Category", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Just Added.
        /// </summary>
        public static string CategoryAutoAdded {
            get {
                return ResourceManager.GetString("CategoryAutoAdded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Co-Workers.
        /// </summary>
        public static string CategoryCoWorkers {
            get {
                return ResourceManager.GetString("CategoryCoWorkers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Family.
        /// </summary>
        public static string CategoryFamily {
            get {
                return ResourceManager.GetString("CategoryFamily", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Friends.
        /// </summary>
        public static string CategoryFriends {
            get {
                return ResourceManager.GetString("CategoryFriends", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General.
        /// </summary>
        public static string CategoryGeneral {
            get {
                return ResourceManager.GetString("CategoryGeneral", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unsorted.
        /// </summary>
        public static string CategoryUncategorized {
            get {
                return ResourceManager.GetString("CategoryUncategorized", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cc.
        /// </summary>
        public static string CcField {
            get {
                return ResourceManager.GetString("CcField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cc:.
        /// </summary>
        public static string CcLabel {
            get {
                return ResourceManager.GetString("CcLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to CEF missing error.
        /// </summary>
        public static string CefFileMissingErrorCaption {
            get {
                return ResourceManager.GetString("CefFileMissingErrorCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are missing one or more required files.  Please click the QuavaVex &quot;check for updates&quot; button to update your QuavaVex software..
        /// </summary>
        public static string CefFileMissingErrorMessage {
            get {
                return ResourceManager.GetString("CefFileMissingErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cell.
        /// </summary>
        public static string Cellular {
            get {
                return ResourceManager.GetString("Cellular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close this page.
        /// </summary>
        public static string CertErrorPageClosePage {
            get {
                return ResourceManager.GetString("CertErrorPageClosePage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The page {0} is trying to confirm your identity, but Google Chrome doesn&apos;t trust this site&apos;s security certificate.
        ///
        ///Its security certificate is not trusted by your computer&apos;s operating system. This may be caused by a mis-configuration or an attacker intercepting your connection..
        /// </summary>
        public static string CertErrorPageDescription1 {
            get {
                return ResourceManager.GetString("CertErrorPageDescription1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The page {0} is trying to confirm your identity, but the site&apos;s security certificate is out of date.
        ///
        ///This means that the managers of this website could have mis-configured their server, or an attacker may have compromised your connection..
        /// </summary>
        public static string CertErrorPageDescription2 {
            get {
                return ResourceManager.GetString("CertErrorPageDescription2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string CertErrorPageDescription3 {
            get {
                return ResourceManager.GetString("CertErrorPageDescription3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error code.
        /// </summary>
        public static string CertErrorPageErrorCode {
            get {
                return ResourceManager.GetString("CertErrorPageErrorCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Go Back To Safety..
        /// </summary>
        public static string CertErrorPageHeader {
            get {
                return ResourceManager.GetString("CertErrorPageHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide advanced.
        /// </summary>
        public static string CertErrorPageHideAdvanced {
            get {
                return ResourceManager.GetString("CertErrorPageHideAdvanced", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proceed to {0}.
        /// </summary>
        public static string CertErrorPageProceedTo {
            get {
                return ResourceManager.GetString("CertErrorPageProceedTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show advanced.
        /// </summary>
        public static string CertErrorPageShowAdvanced {
            get {
                return ResourceManager.GetString("CertErrorPageShowAdvanced", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Website Has Certificate Error.
        /// </summary>
        public static string CertErrorPageTitle {
            get {
                return ResourceManager.GetString("CertErrorPageTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This server could not be proven to be {0}, its security certificate is not trusted by your computer&apos;s operating system. This may be caused by a mis-configuration or an attacker intercepting your connection..
        /// </summary>
        public static string CertErrorPageUnsafe {
            get {
                return ResourceManager.GetString("CertErrorPageUnsafe", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap certified_read {
            get {
                object obj = ResourceManager.GetObject("certified_read", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap certified_unread {
            get {
                object obj = ResourceManager.GetObject("certified_unread", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change.
        /// </summary>
        public static string ChangeWord {
            get {
                return ResourceManager.GetString("ChangeWord", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to chat.
        /// </summary>
        public static string ChatWord {
            get {
                return ResourceManager.GetString("ChatWord", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check for Updates.
        /// </summary>
        public static string CheckForUpdate {
            get {
                return ResourceManager.GetString("CheckForUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check for update.
        /// </summary>
        public static string CheckForUpdateMenu {
            get {
                return ResourceManager.GetString("CheckForUpdateMenu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checking Spelling...
        /// </summary>
        public static string CheckingSpelling {
            get {
                return ResourceManager.GetString("CheckingSpelling", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap CheckMark {
            get {
                object obj = ResourceManager.GetObject("CheckMark", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other email accounts.
        /// </summary>
        public static string CheckOtherEmail {
            get {
                return ResourceManager.GetString("CheckOtherEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check Other Email Accounts.
        /// </summary>
        public static string CheckOtherEmailCommand {
            get {
                return ResourceManager.GetString("CheckOtherEmailCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CheckOtherMailURL {
            get {
                return ResourceManager.GetString("CheckOtherMailURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check out this link.
        /// </summary>
        public static string CheckOutFavoriteLinkFormatString {
            get {
                return ResourceManager.GetString("CheckOutFavoriteLinkFormatString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to City.
        /// </summary>
        public static string City {
            get {
                return ResourceManager.GetString("City", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear Shopping Footprints.
        /// </summary>
        public static string ClearFootPrintsNowDlgTitle {
            get {
                return ResourceManager.GetString("ClearFootPrintsNowDlgTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ClearSearchURL {
            get {
                return ResourceManager.GetString("ClearSearchURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear Toolbar History.
        /// </summary>
        public static string ClearToolbarHistoryCommand {
            get {
                return ResourceManager.GetString("ClearToolbarHistoryCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap Close {
            get {
                object obj = ResourceManager.GetObject("Close", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close all except this window.
        /// </summary>
        public static string CloseAllExceptFrontCommand {
            get {
                return ResourceManager.GetString("CloseAllExceptFrontCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string CloseCommand {
            get {
                return ResourceManager.GetString("CloseCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ClosedFolder {
            get {
                object obj = ResourceManager.GetObject("ClosedFolder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Other Tabs.
        /// </summary>
        public static string CloseOtherTabs {
            get {
                return ResourceManager.GetString("CloseOtherTabs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Tab.
        /// </summary>
        public static string CloseTab {
            get {
                return ResourceManager.GetString("CloseTab", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Tab.
        /// </summary>
        public static string CloseTabCommand {
            get {
                return ResourceManager.GetString("CloseTabCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Window.
        /// </summary>
        public static string CloseWindowCommand {
            get {
                return ResourceManager.GetString("CloseWindowCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to COLLAPSE.
        /// </summary>
        public static string CollapseMailHeader {
            get {
                return ResourceManager.GetString("CollapseMailHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Men&apos;s College Basketball.
        /// </summary>
        public static string CollegeBasketballCommand {
            get {
                return ResourceManager.GetString("CollegeBasketballCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CollegeBasketballURL {
            get {
                return ResourceManager.GetString("CollegeBasketballURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to College Football.
        /// </summary>
        public static string CollegeFootballCommand {
            get {
                return ResourceManager.GetString("CollegeFootballCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string CollegeFootballURL {
            get {
                return ResourceManager.GetString("CollegeFootballURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date.
        /// </summary>
        public static string ColumnDate {
            get {
                return ResourceManager.GetString("ColumnDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string ColumnName {
            get {
                return ResourceManager.GetString("ColumnName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Columns.
        /// </summary>
        public static string Columns {
            get {
                return ResourceManager.GetString("Columns", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Size.
        /// </summary>
        public static string ColumnSize {
            get {
                return ResourceManager.GetString("ColumnSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type.
        /// </summary>
        public static string ColumnType {
            get {
                return ResourceManager.GetString("ColumnType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Coming Soon!.
        /// </summary>
        public static string ComingSoon {
            get {
                return ResourceManager.GetString("ComingSoon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This feature is not yet available. Please check back later..
        /// </summary>
        public static string ComingSoonMessage {
            get {
                return ResourceManager.GetString("ComingSoonMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Coming Soon..
        /// </summary>
        public static string ComingSoonTitle {
            get {
                return ResourceManager.GetString("ComingSoonTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Community.
        /// </summary>
        public static string CommunityMenu {
            get {
                return ResourceManager.GetString("CommunityMenu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Company.
        /// </summary>
        public static string Company {
            get {
                return ResourceManager.GetString("Company", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Left.
        /// </summary>
        public static string ComposeContextAlignLeft {
            get {
                return ResourceManager.GetString("ComposeContextAlignLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Right.
        /// </summary>
        public static string ComposeContextAlignRight {
            get {
                return ResourceManager.GetString("ComposeContextAlignRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text Highlight Color.
        /// </summary>
        public static string ComposeContextBackgroundColor {
            get {
                return ResourceManager.GetString("ComposeContextBackgroundColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bold.
        /// </summary>
        public static string ComposeContextBold {
            get {
                return ResourceManager.GetString("ComposeContextBold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Center.
        /// </summary>
        public static string ComposeContextCenter {
            get {
                return ResourceManager.GetString("ComposeContextCenter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete attachment.
        /// </summary>
        public static string ComposeContextDelete {
            get {
                return ResourceManager.GetString("ComposeContextDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Font.
        /// </summary>
        public static string ComposeContextFont {
            get {
                return ResourceManager.GetString("ComposeContextFont", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insert Link.
        /// </summary>
        public static string ComposeContextInsertHyperlink {
            get {
                return ResourceManager.GetString("ComposeContextInsertHyperlink", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insert Picture.
        /// </summary>
        public static string ComposeContextInsertPicture {
            get {
                return ResourceManager.GetString("ComposeContextInsertPicture", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insert text file.
        /// </summary>
        public static string ComposeContextInsertTextFile {
            get {
                return ResourceManager.GetString("ComposeContextInsertTextFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Italic.
        /// </summary>
        public static string ComposeContextItalics {
            get {
                return ResourceManager.GetString("ComposeContextItalics", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Align.
        /// </summary>
        public static string ComposeContextJustification {
            get {
                return ResourceManager.GetString("ComposeContextJustification", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text color.
        /// </summary>
        public static string ComposeContextText {
            get {
                return ResourceManager.GetString("ComposeContextText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Underline.
        /// </summary>
        public static string ComposeContextUnderline {
            get {
                return ResourceManager.GetString("ComposeContextUnderline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred loading {0}. It might already be in use by another program or could be restricted by your computer sharing settings..
        /// </summary>
        public static string ComposeMailAttachmentLockedErrorFormatString {
            get {
                return ResourceManager.GetString("ComposeMailAttachmentLockedErrorFormatString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} could not be found. It may have been moved or deleted. Please try again, or use another file..
        /// </summary>
        public static string ComposeMailAttachmentNotFoundFormatString {
            get {
                return ResourceManager.GetString("ComposeMailAttachmentNotFoundFormatString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to save this message..
        /// </summary>
        public static string ComposeMailCloseWindowPrompt {
            get {
                return ResourceManager.GetString("ComposeMailCloseWindowPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachments must be less than or equal to 25MB..
        /// </summary>
        public static string ComposeMailMaxSize {
            get {
                return ResourceManager.GetString("ComposeMailMaxSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Message.
        /// </summary>
        public static string ComposeMailSaveMailTitle {
            get {
                return ResourceManager.GetString("ComposeMailSaveMailTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachments are limited to a total of 25MB. To send a larger attachment, we recommend you use our partners.
        ///
        ///Current Attachments: {0}MB.
        /// </summary>
        public static string ComposeMailSize {
            get {
                return ResourceManager.GetString("ComposeMailSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New Message.
        /// </summary>
        public static string ComposeMailTitle {
            get {
                return ResourceManager.GetString("ComposeMailTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (saved at {0}).
        /// </summary>
        public static string ComposeMailTitleStatusSaved {
            get {
                return ResourceManager.GetString("ComposeMailTitleStatusSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} - File {1} of {2} (Total: {3}MB).
        /// </summary>
        public static string ComposeMailUploadProgressTextFormatString {
            get {
                return ResourceManager.GetString("ComposeMailUploadProgressTextFormatString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compose Mail.
        /// </summary>
        public static string ComposeMailWindowNameFormat {
            get {
                return ResourceManager.GetString("ComposeMailWindowNameFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ComputerCheckupURL {
            get {
                return ResourceManager.GetString("ComputerCheckupURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to addFavorite Bookmark.
        /// </summary>
        public static string Comscore_Channel_AddFavorite {
            get {
                return ResourceManager.GetString("Comscore_Channel_AddFavorite", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to addressBook.
        /// </summary>
        public static string Comscore_Channel_AddressBook {
            get {
                return ResourceManager.GetString("Comscore_Channel_AddressBook", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to chat.
        /// </summary>
        public static string Comscore_Channel_Chat {
            get {
                return ResourceManager.GetString("Comscore_Channel_Chat", resourceCulture);
            }
        }
    }
}
