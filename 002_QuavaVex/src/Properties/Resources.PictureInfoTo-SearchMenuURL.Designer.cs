namespace QuavaVex.Properties {
    
    
    public partial class Resources {
        
        public static string PictureInfoTo {
            get {
                return ResourceManager.GetString("PictureInfoTo", resourceCulture);
            }
        }
        
        public static string PicturesTabLabel {
            get {
                return ResourceManager.GetString("PicturesTabLabel", resourceCulture);
            }
        }
        
        public static string PixabayUrl {
            get {
                return ResourceManager.GetString("PixabayUrl", resourceCulture);
            }
        }
        
        public static string PleaseEnterGroupName {
            get {
                return ResourceManager.GetString("PleaseEnterGroupName", resourceCulture);
            }
        }
        
        public static string PleaseSelectGroupOrContactFirst {
            get {
                return ResourceManager.GetString("PleaseSelectGroupOrContactFirst", resourceCulture);
            }
        }
        
        public static string PoliticsCommand {
            get {
                return ResourceManager.GetString("PoliticsCommand", resourceCulture);
            }
        }
        
        public static string PoliticsMenuURL {
            get {
                return ResourceManager.GetString("PoliticsMenuURL", resourceCulture);
            }
        }
        
        public static string PopupAllowDomain {
            get {
                return ResourceManager.GetString("PopupAllowDomain", resourceCulture);
            }
        }
        
        public static string PopupBlockDomain {
            get {
                return ResourceManager.GetString("PopupBlockDomain", resourceCulture);
            }
        }
        
        public static string PopupButtonAllowing {
            get {
                return ResourceManager.GetString("PopupButtonAllowing", resourceCulture);
            }
        }
        
        public static string PopupButtonBlocking {
            get {
                return ResourceManager.GetString("PopupButtonBlocking", resourceCulture);
            }
        }
        
        public static string PopupControlsCommand {
            get {
                return ResourceManager.GetString("PopupControlsCommand", resourceCulture);
            }
        }
        
        public static string PopupNoneBlocked {
            get {
                return ResourceManager.GetString("PopupNoneBlocked", resourceCulture);
            }
        }
        
        public static string PopupOpenSettings {
            get {
                return ResourceManager.GetString("PopupOpenSettings", resourceCulture);
            }
        }
        
        public static string PopupsMenuItem {
            get {
                return ResourceManager.GetString("PopupsMenuItem", resourceCulture);
            }
        }
        
        public static string PopupsViewBlocked {
            get {
                return ResourceManager.GetString("PopupsViewBlocked", resourceCulture);
            }
        }
        
        public static string Portrait {
            get {
                return ResourceManager.GetString("Portrait", resourceCulture);
            }
        }
        
        public static string PrefChangeRestartCaption {
            get {
                return ResourceManager.GetString("PrefChangeRestartCaption", resourceCulture);
            }
        }
        
        public static string PrefChangeRestartDescription {
            get {
                return ResourceManager.GetString("PrefChangeRestartDescription", resourceCulture);
            }
        }
        
        public static string PremiumSecurityLearnMoreUrl {
            get {
                return ResourceManager.GetString("PremiumSecurityLearnMoreUrl", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingMain {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingMain", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingProtectFromPhishing {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingProtectFromPhishing", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingProtectFromScreenCapture {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingProtectFromScreenCapture", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingShowAntiKeyLogging {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingShowAntiKeyLogging", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsInstall {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsInstall", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsInstallMessage {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsInstallMessage", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsSectionBrowsing {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsSectionBrowsing", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsSectionDataEntry {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsSectionDataEntry", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsUninstall {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsUninstall", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsUninstallMessage {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsUninstallMessage", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsUpdate {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsUpdate", resourceCulture);
            }
        }
        
        public static string PremiumSecuritySettingsUpdateMessage {
            get {
                return ResourceManager.GetString("PremiumSecuritySettingsUpdateMessage", resourceCulture);
            }
        }
        
        public static string Preparing {
            get {
                return ResourceManager.GetString("Preparing", resourceCulture);
            }
        }
        
        public static string Preview {
            get {
                return ResourceManager.GetString("Preview", resourceCulture);
            }
        }
        
        public static string PreviewGoodbyeSound {
            get {
                return ResourceManager.GetString("PreviewGoodbyeSound", resourceCulture);
            }
        }
        
        public static string PreviewNewMailSound {
            get {
                return ResourceManager.GetString("PreviewNewMailSound", resourceCulture);
            }
        }
        
        public static string PreviewWelcomeSound {
            get {
                return ResourceManager.GetString("PreviewWelcomeSound", resourceCulture);
            }
        }
        
        public static string PreviewYouveGotMailSound {
            get {
                return ResourceManager.GetString("PreviewYouveGotMailSound", resourceCulture);
            }
        }
        
        public static string Previous_Word {
            get {
                return ResourceManager.GetString("Previous_Word", resourceCulture);
            }
        }
        
        public static string PreviousItem {
            get {
                return ResourceManager.GetString("PreviousItem", resourceCulture);
            }
        }
        
        public static string PreviousLink {
            get {
                return ResourceManager.GetString("PreviousLink", resourceCulture);
            }
        }
        
        public static string PreviousMessage {
            get {
                return ResourceManager.GetString("PreviousMessage", resourceCulture);
            }
        }
        
        public static string PreviousTab {
            get {
                return ResourceManager.GetString("PreviousTab", resourceCulture);
            }
        }
        
        public static string PrimaryEmail {
            get {
                return ResourceManager.GetString("PrimaryEmail", resourceCulture);
            }
        }
        
        public static string Print {
            get {
                return ResourceManager.GetString("Print", resourceCulture);
            }
        }
        
        public static string PrintCommand {
            get {
                return ResourceManager.GetString("PrintCommand", resourceCulture);
            }
        }
        
        public static string PrintMailingLabelsForYourContacts {
            get {
                return ResourceManager.GetString("PrintMailingLabelsForYourContacts", resourceCulture);
            }
        }
        
        public static string PrintOptionComplete {
            get {
                return ResourceManager.GetString("PrintOptionComplete", resourceCulture);
            }
        }
        
        public static string PrintOptionMailingLabels {
            get {
                return ResourceManager.GetString("PrintOptionMailingLabels", resourceCulture);
            }
        }
        
        public static string PrintOptionSummary {
            get {
                return ResourceManager.GetString("PrintOptionSummary", resourceCulture);
            }
        }
        
        public static string PrintPreviewHeadersAndFootersOption {
            get {
                return ResourceManager.GetString("PrintPreviewHeadersAndFootersOption", resourceCulture);
            }
        }
        
        public static string PrintPreviewMarginsLabel {
            get {
                return ResourceManager.GetString("PrintPreviewMarginsLabel", resourceCulture);
            }
        }
        
        public static string PrintPreviewOrientationLabel {
            get {
                return ResourceManager.GetString("PrintPreviewOrientationLabel", resourceCulture);
            }
        }
        
        public static string PrintPreviewTitle {
            get {
                return ResourceManager.GetString("PrintPreviewTitle", resourceCulture);
            }
        }
        
        public static string PrintPrintPreview {
            get {
                return ResourceManager.GetString("PrintPrintPreview", resourceCulture);
            }
        }
        
        public static string ProductFolder {
            get {
                return ResourceManager.GetString("ProductFolder", resourceCulture);
            }
        }
        
        public static string PropertiesDialogCaption {
            get {
                return ResourceManager.GetString("PropertiesDialogCaption", resourceCulture);
            }
        }
        
        public static string ProtocalRegFriendlyName {
            get {
                return ResourceManager.GetString("ProtocalRegFriendlyName", resourceCulture);
            }
        }
        
        public static string QuickFind {
            get {
                return ResourceManager.GetString("QuickFind", resourceCulture);
            }
        }
        
        public static string QuickPrint {
            get {
                return ResourceManager.GetString("QuickPrint", resourceCulture);
            }
        }
        
        public static string QuitChromeBeforeImportPrompt {
            get {
                return ResourceManager.GetString("QuitChromeBeforeImportPrompt", resourceCulture);
            }
        }
        
        public static string QuitLegacyApp {
            get {
                return ResourceManager.GetString("QuitLegacyApp", resourceCulture);
            }
        }
        
        public static string QuitLegacyAppCaption {
            get {
                return ResourceManager.GetString("QuitLegacyAppCaption", resourceCulture);
            }
        }
        
        public static string QuitLegacyFailed {
            get {
                return ResourceManager.GetString("QuitLegacyFailed", resourceCulture);
            }
        }
        
        public static string QuitLegacyFailedCaption {
            get {
                return ResourceManager.GetString("QuitLegacyFailedCaption", resourceCulture);
            }
        }
        
        public static string RadioMenu {
            get {
                return ResourceManager.GetString("RadioMenu", resourceCulture);
            }
        }
        
        public static string Rapid_PageName_Locale_Token {
            get {
                return ResourceManager.GetString("Rapid_PageName_Locale_Token", resourceCulture);
            }
        }
        
        public static string Rapid_SiteSection_AddFavorite {
            get {
                return ResourceManager.GetString("Rapid_SiteSection_AddFavorite", resourceCulture);
            }
        }
        
        public static string Rapid_SiteSection_AddressBook {
            get {
                return ResourceManager.GetString("Rapid_SiteSection_AddressBook", resourceCulture);
            }
        }
        
        public static string Rapid_SiteSection_Chat {
            get {
                return ResourceManager.GetString("Rapid_SiteSection_Chat", resourceCulture);
            }
        }
        
        public static string Rapid_SiteSection_DownloadManager {
            get {
                return ResourceManager.GetString("Rapid_SiteSection_DownloadManager", resourceCulture);
            }
        }
        
        public static string Rapid_SiteSection_Mail {
            get {
                return ResourceManager.GetString("Rapid_SiteSection_Mail", resourceCulture);
            }
        }
        
        public static string Rapid_SiteSection_Popup {
            get {
                return ResourceManager.GetString("Rapid_SiteSection_Popup", resourceCulture);
            }
        }
        
        public static string Rapid_SiteSection_Settings {
            get {
                return ResourceManager.GetString("Rapid_SiteSection_Settings", resourceCulture);
            }
        }
        
        public static string Rapid_SpaceId_AddFavorite {
            get {
                return ResourceManager.GetString("Rapid_SpaceId_AddFavorite", resourceCulture);
            }
        }
        
        public static string Rapid_SpaceId_AddressBook {
            get {
                return ResourceManager.GetString("Rapid_SpaceId_AddressBook", resourceCulture);
            }
        }
        
        public static string Rapid_SpaceId_Chat {
            get {
                return ResourceManager.GetString("Rapid_SpaceId_Chat", resourceCulture);
            }
        }
        
        public static string Rapid_SpaceId_DownloadManager {
            get {
                return ResourceManager.GetString("Rapid_SpaceId_DownloadManager", resourceCulture);
            }
        }
        
        public static string Rapid_SpaceId_Mail {
            get {
                return ResourceManager.GetString("Rapid_SpaceId_Mail", resourceCulture);
            }
        }
        
        public static string Rapid_SpaceId_Popup {
            get {
                return ResourceManager.GetString("Rapid_SpaceId_Popup", resourceCulture);
            }
        }
        
        public static string Rapid_SpaceId_Settings {
            get {
                return ResourceManager.GetString("Rapid_SpaceId_Settings", resourceCulture);
            }
        }
        
        public static string Read {
            get {
                return ResourceManager.GetString("Read", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap Read_known_sender {
            get {
                object obj = ResourceManager.GetObject("Read_known_sender", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Read_known_sender_file {
            get {
                object obj = ResourceManager.GetObject("Read_known_sender_file", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Read_known_sender_file_and_image {
            get {
                object obj = ResourceManager.GetObject("Read_known_sender_file_and_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Read_Known_sender_image {
            get {
                object obj = ResourceManager.GetObject("Read_Known_sender_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap read_spam {
            get {
                object obj = ResourceManager.GetObject("read_spam", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Read_unknown_sender {
            get {
                object obj = ResourceManager.GetObject("Read_unknown_sender", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Read_unknown_sender_file {
            get {
                object obj = ResourceManager.GetObject("Read_unknown_sender_file", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Read_unknown_sender_file_and_image {
            get {
                object obj = ResourceManager.GetObject("Read_unknown_sender_file_and_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Read_unknown_sender_image {
            get {
                object obj = ResourceManager.GetObject("Read_unknown_sender_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string ReadMail {
            get {
                return ResourceManager.GetString("ReadMail", resourceCulture);
            }
        }
        
        public static string ReadMailAddToBlockedaddresses {
            get {
                return ResourceManager.GetString("ReadMailAddToBlockedaddresses", resourceCulture);
            }
        }
        
        public static string ReadMailAttachmentNoPreview {
            get {
                return ResourceManager.GetString("ReadMailAttachmentNoPreview", resourceCulture);
            }
        }
        
        public static string ReadMailCommand {
            get {
                return ResourceManager.GetString("ReadMailCommand", resourceCulture);
            }
        }
        
        public static string ReadMailPrintFooterFormatString {
            get {
                return ResourceManager.GetString("ReadMailPrintFooterFormatString", resourceCulture);
            }
        }
        
        public static string ReadMailSavedOnMyPcCommand {
            get {
                return ResourceManager.GetString("ReadMailSavedOnMyPcCommand", resourceCulture);
            }
        }
        
        public static string ReadMailSaveMailFileExtensions {
            get {
                return ResourceManager.GetString("ReadMailSaveMailFileExtensions", resourceCulture);
            }
        }
        
        public static string ReadMailToolbarCommand {
            get {
                return ResourceManager.GetString("ReadMailToolbarCommand", resourceCulture);
            }
        }
        
        public static string ReadMailWindowNameFormat {
            get {
                return ResourceManager.GetString("ReadMailWindowNameFormat", resourceCulture);
            }
        }
        
        public static string RealEstateCommand {
            get {
                return ResourceManager.GetString("RealEstateCommand", resourceCulture);
            }
        }
        
        public static string RealEstateMenuURL {
            get {
                return ResourceManager.GetString("RealEstateMenuURL", resourceCulture);
            }
        }
        
        public static string RecentlyDeletedMail {
            get {
                return ResourceManager.GetString("RecentlyDeletedMail", resourceCulture);
            }
        }
        
        public static string RecentlyDeletedMailCommand {
            get {
                return ResourceManager.GetString("RecentlyDeletedMailCommand", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon RecycleBin {
            get {
                object obj = ResourceManager.GetObject("RecycleBin", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string RedoCommand {
            get {
                return ResourceManager.GetString("RedoCommand", resourceCulture);
            }
        }
        
        public static string RefreshCurrentMailboxCommand {
            get {
                return ResourceManager.GetString("RefreshCurrentMailboxCommand", resourceCulture);
            }
        }
        
        public static string Relevance {
            get {
                return ResourceManager.GetString("Relevance", resourceCulture);
            }
        }
        
        public static string ReloadLink {
            get {
                return ResourceManager.GetString("ReloadLink", resourceCulture);
            }
        }
        
        public static string RememberWindowSizeAndPositionCommand {
            get {
                return ResourceManager.GetString("RememberWindowSizeAndPositionCommand", resourceCulture);
            }
        }
        
        public static string RememberWindowSizeOnlyCommand {
            get {
                return ResourceManager.GetString("RememberWindowSizeOnlyCommand", resourceCulture);
            }
        }
        
        public static string RemindMeLater {
            get {
                return ResourceManager.GetString("RemindMeLater", resourceCulture);
            }
        }
        
        public static string RemoteSavedRootFolderName {
            get {
                return ResourceManager.GetString("RemoteSavedRootFolderName", resourceCulture);
            }
        }
        
        public static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        
        public static string RemoveAll {
            get {
                return ResourceManager.GetString("RemoveAll", resourceCulture);
            }
        }
        
        public static string RemoveAttachment {
            get {
                return ResourceManager.GetString("RemoveAttachment", resourceCulture);
            }
        }
        
        public static string RemoveContactFrom {
            get {
                return ResourceManager.GetString("RemoveContactFrom", resourceCulture);
            }
        }
        
        public static string RemoveContactFromNoSelection {
            get {
                return ResourceManager.GetString("RemoveContactFromNoSelection", resourceCulture);
            }
        }
        
        public static string RemoveContacts {
            get {
                return ResourceManager.GetString("RemoveContacts", resourceCulture);
            }
        }
        
        public static string RemoveFolderCommand {
            get {
                return ResourceManager.GetString("RemoveFolderCommand", resourceCulture);
            }
        }
        
        public static string RemoveUserDescription {
            get {
                return ResourceManager.GetString("RemoveUserDescription", resourceCulture);
            }
        }
        
        public static string RenameCommand {
            get {
                return ResourceManager.GetString("RenameCommand", resourceCulture);
            }
        }
        
        public static string RenameFolder {
            get {
                return ResourceManager.GetString("RenameFolder", resourceCulture);
            }
        }
        
        public static string RenameFolderCommand {
            get {
                return ResourceManager.GetString("RenameFolderCommand", resourceCulture);
            }
        }
        
        public static string RenameFolderTo {
            get {
                return ResourceManager.GetString("RenameFolderTo", resourceCulture);
            }
        }
        
        public static string RenameLocalMailFolderError {
            get {
                return ResourceManager.GetString("RenameLocalMailFolderError", resourceCulture);
            }
        }
        
        public static string Replace {
            get {
                return ResourceManager.GetString("Replace", resourceCulture);
            }
        }
        
        public static string ReplaceAll {
            get {
                return ResourceManager.GetString("ReplaceAll", resourceCulture);
            }
        }
        
        public static string RepliedMailQuotedMessagePrefixStringFormat {
            get {
                return ResourceManager.GetString("RepliedMailQuotedMessagePrefixStringFormat", resourceCulture);
            }
        }
        
        public static string Reply {
            get {
                return ResourceManager.GetString("Reply", resourceCulture);
            }
        }
        
        public static string ReplyAll {
            get {
                return ResourceManager.GetString("ReplyAll", resourceCulture);
            }
        }
        
        public static string ReplySubjectStringPrefix {
            get {
                return ResourceManager.GetString("ReplySubjectStringPrefix", resourceCulture);
            }
        }
        
        public static string ReportABugButton {
            get {
                return ResourceManager.GetString("ReportABugButton", resourceCulture);
            }
        }
        
        public static string ReportABugDescription {
            get {
                return ResourceManager.GetString("ReportABugDescription", resourceCulture);
            }
        }
        
        public static string ReportABugDisclaimer {
            get {
                return ResourceManager.GetString("ReportABugDisclaimer", resourceCulture);
            }
        }
        
        public static string ReportFeedbackDescription {
            get {
                return ResourceManager.GetString("ReportFeedbackDescription", resourceCulture);
            }
        }
        
        public static string ReportOrFeedback {
            get {
                return ResourceManager.GetString("ReportOrFeedback", resourceCulture);
            }
        }
        
        public static string ReportSpam {
            get {
                return ResourceManager.GetString("ReportSpam", resourceCulture);
            }
        }
        
        public static string ResetCarouselWarning {
            get {
                return ResourceManager.GetString("ResetCarouselWarning", resourceCulture);
            }
        }
        
        public static string ResetCarouselWarningCaption {
            get {
                return ResourceManager.GetString("ResetCarouselWarningCaption", resourceCulture);
            }
        }
        
        public static string ResetCommand {
            get {
                return ResourceManager.GetString("ResetCommand", resourceCulture);
            }
        }
        
        public static string Restore {
            get {
                return ResourceManager.GetString("Restore", resourceCulture);
            }
        }
        
        public static string RetirementCommand {
            get {
                return ResourceManager.GetString("RetirementCommand", resourceCulture);
            }
        }
        
        public static string RetirementMenuURL {
            get {
                return ResourceManager.GetString("RetirementMenuURL", resourceCulture);
            }
        }
        
        public static string RetrievingMessageStatusFormat {
            get {
                return ResourceManager.GetString("RetrievingMessageStatusFormat", resourceCulture);
            }
        }
        
        public static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }
        
        public static string ReviewMail {
            get {
                return ResourceManager.GetString("ReviewMail", resourceCulture);
            }
        }
        
        public static string RugbyCommand {
            get {
                return ResourceManager.GetString("RugbyCommand", resourceCulture);
            }
        }
        
        public static string RugbyURL {
            get {
                return ResourceManager.GetString("RugbyURL", resourceCulture);
            }
        }
        
        public static string RunAutomaticLanravexCommand {
            get {
                return ResourceManager.GetString("RunAutomaticLanravexCommand", resourceCulture);
            }
        }
        
        public static string S4UTaskListIntroText {
            get {
                return ResourceManager.GetString("S4UTaskListIntroText", resourceCulture);
            }
        }
        
        public static string S4UTaskWarningText {
            get {
                return ResourceManager.GetString("S4UTaskWarningText", resourceCulture);
            }
        }
        
        public static string SafetyMenu {
            get {
                return ResourceManager.GetString("SafetyMenu", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string SaveCommand {
            get {
                return ResourceManager.GetString("SaveCommand", resourceCulture);
            }
        }
        
        public static string SavedIMsMailFolder {
            get {
                return ResourceManager.GetString("SavedIMsMailFolder", resourceCulture);
            }
        }
        
        public static string SavedOnLanravexCommand {
            get {
                return ResourceManager.GetString("SavedOnLanravexCommand", resourceCulture);
            }
        }
        
        public static string SavedOnMyPcCommand {
            get {
                return ResourceManager.GetString("SavedOnMyPcCommand", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap SavedOnMyPcTopFolder {
            get {
                object obj = ResourceManager.GetObject("SavedOnMyPcTopFolder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string SavedPasswordEditTitle {
            get {
                return ResourceManager.GetString("SavedPasswordEditTitle", resourceCulture);
            }
        }
        
        public static string SavedTo {
            get {
                return ResourceManager.GetString("SavedTo", resourceCulture);
            }
        }
        
        public static string SavedWebPasswordEdit {
            get {
                return ResourceManager.GetString("SavedWebPasswordEdit", resourceCulture);
            }
        }
        
        public static string SaveFavoritesConfirmationMessage {
            get {
                return ResourceManager.GetString("SaveFavoritesConfirmationMessage", resourceCulture);
            }
        }
        
        public static string SaveFavoritesConfirmationTitle {
            get {
                return ResourceManager.GetString("SaveFavoritesConfirmationTitle", resourceCulture);
            }
        }
        
        public static string SaveFavoritesFailedMessage {
            get {
                return ResourceManager.GetString("SaveFavoritesFailedMessage", resourceCulture);
            }
        }
        
        public static string SaveFolderAsCommand {
            get {
                return ResourceManager.GetString("SaveFolderAsCommand", resourceCulture);
            }
        }
        
        public static string SaveMessageProgressFormat {
            get {
                return ResourceManager.GetString("SaveMessageProgressFormat", resourceCulture);
            }
        }
        
        public static string SaveOrShareCaption {
            get {
                return ResourceManager.GetString("SaveOrShareCaption", resourceCulture);
            }
        }
        
        public static string SaveOrShareFromCYVINIX {
            get {
                return ResourceManager.GetString("SaveOrShareFromCYVINIX", resourceCulture);
            }
        }
        
        public static string SaveOrShareFromCYVINIXEncoded {
            get {
                return ResourceManager.GetString("SaveOrShareFromCYVINIXEncoded", resourceCulture);
            }
        }
        
        public static string SaveOrSharePrompt {
            get {
                return ResourceManager.GetString("SaveOrSharePrompt", resourceCulture);
            }
        }
        
        public static string SaveOrShareSettingsMessage {
            get {
                return ResourceManager.GetString("SaveOrShareSettingsMessage", resourceCulture);
            }
        }
        
        public static string SavePasswordButtonLabel {
            get {
                return ResourceManager.GetString("SavePasswordButtonLabel", resourceCulture);
            }
        }
        
        public static string SavePasswordLearnMoreUrl {
            get {
                return ResourceManager.GetString("SavePasswordLearnMoreUrl", resourceCulture);
            }
        }
        
        public static string SavePasswordNotificationMessage {
            get {
                return ResourceManager.GetString("SavePasswordNotificationMessage", resourceCulture);
            }
        }
        
        public static string SaveWindowSizeAndPosition {
            get {
                return ResourceManager.GetString("SaveWindowSizeAndPosition", resourceCulture);
            }
        }
        
        public static string SavingsCommand {
            get {
                return ResourceManager.GetString("SavingsCommand", resourceCulture);
            }
        }
        
        public static string SavingsMenuURL {
            get {
                return ResourceManager.GetString("SavingsMenuURL", resourceCulture);
            }
        }
        
        public static string ScreenName {
            get {
                return ResourceManager.GetString("ScreenName", resourceCulture);
            }
        }
        
        public static string SeaerchDownloads {
            get {
                return ResourceManager.GetString("SeaerchDownloads", resourceCulture);
            }
        }
        
        public static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        public static string Search_AutoSuggestURL {
            get {
                return ResourceManager.GetString("Search_AutoSuggestURL", resourceCulture);
            }
        }
        
        public static string Search_BaseDictionaryURL {
            get {
                return ResourceManager.GetString("Search_BaseDictionaryURL", resourceCulture);
            }
        }
        
        public static string Search_BaseURL {
            get {
                return ResourceManager.GetString("Search_BaseURL", resourceCulture);
            }
        }
        
        public static string Search_BaseVideoURL {
            get {
                return ResourceManager.GetString("Search_BaseVideoURL", resourceCulture);
            }
        }
        
        public static string Search_ExtraParam_Autocomplete {
            get {
                return ResourceManager.GetString("Search_ExtraParam_Autocomplete", resourceCulture);
            }
        }
        
        public static string Search_icid_Menu {
            get {
                return ResourceManager.GetString("Search_icid_Menu", resourceCulture);
            }
        }
        
        public static string Search_icid_Toolbar {
            get {
                return ResourceManager.GetString("Search_icid_Toolbar", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_AddressBarSearch {
            get {
                return ResourceManager.GetString("Search_InvocationType_AddressBarSearch", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_BrowserContextMenu {
            get {
                return ResourceManager.GetString("Search_InvocationType_BrowserContextMenu", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_BrowserError {
            get {
                return ResourceManager.GetString("Search_InvocationType_BrowserError", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_DownloadManagerItem {
            get {
                return ResourceManager.GetString("Search_InvocationType_DownloadManagerItem", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_InboxSearchField {
            get {
                return ResourceManager.GetString("Search_InvocationType_InboxSearchField", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_Keyword {
            get {
                return ResourceManager.GetString("Search_InvocationType_Keyword", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_MailContextMenu {
            get {
                return ResourceManager.GetString("Search_InvocationType_MailContextMenu", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_MainMenu {
            get {
                return ResourceManager.GetString("Search_InvocationType_MainMenu", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_MiscContextMenu {
            get {
                return ResourceManager.GetString("Search_InvocationType_MiscContextMenu", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_RedirectOnMistype {
            get {
                return ResourceManager.GetString("Search_InvocationType_RedirectOnMistype", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_SoundList {
            get {
                return ResourceManager.GetString("Search_InvocationType_SoundList", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_ToolbarContextMenu {
            get {
                return ResourceManager.GetString("Search_InvocationType_ToolbarContextMenu", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_ToolbarSearchField {
            get {
                return ResourceManager.GetString("Search_InvocationType_ToolbarSearchField", resourceCulture);
            }
        }
        
        public static string Search_InvocationType_Windoid {
            get {
                return ResourceManager.GetString("Search_InvocationType_Windoid", resourceCulture);
            }
        }
        
        public static string Search_InvocationTypeParamLeadIn {
            get {
                return ResourceManager.GetString("Search_InvocationTypeParamLeadIn", resourceCulture);
            }
        }
        
        public static string Search_ncid_Toolbar {
            get {
                return ResourceManager.GetString("Search_ncid_Toolbar", resourceCulture);
            }
        }
        
        public static string Search_WebHomeRootURL {
            get {
                return ResourceManager.GetString("Search_WebHomeRootURL", resourceCulture);
            }
        }
        
        public static string SearchAndRecoverCommand {
            get {
                return ResourceManager.GetString("SearchAndRecoverCommand", resourceCulture);
            }
        }
        
        public static string SearchAndRecoverURL {
            get {
                return ResourceManager.GetString("SearchAndRecoverURL", resourceCulture);
            }
        }
        
        public static string SearchBarSearchButton {
            get {
                return ResourceManager.GetString("SearchBarSearchButton", resourceCulture);
            }
        }
        
        public static string SearchClearText {
            get {
                return ResourceManager.GetString("SearchClearText", resourceCulture);
            }
        }
        
        public static string SearchCommand {
            get {
                return ResourceManager.GetString("SearchCommand", resourceCulture);
            }
        }
        
        public static string SearchDefaultHint {
            get {
                return ResourceManager.GetString("SearchDefaultHint", resourceCulture);
            }
        }
        
        public static string SearchForLabel {
            get {
                return ResourceManager.GetString("SearchForLabel", resourceCulture);
            }
        }
        
        public static string SearchMailTabLabel {
            get {
                return ResourceManager.GetString("SearchMailTabLabel", resourceCulture);
            }
        }
        
        public static string SearchMenuURL {
            get {
                return ResourceManager.GetString("SearchMenuURL", resourceCulture);
            }
        }
    }
}
