namespace QuavaVex.Properties {
    using System;
    
    
    public partial class Resources {
        
        public static string Comscore_Channel_DownloadManager {
            get {
                return ResourceManager.GetString("Comscore_Channel_DownloadManager", resourceCulture);
            }
        }
        
        public static string Comscore_Channel_Mail {
            get {
                return ResourceManager.GetString("Comscore_Channel_Mail", resourceCulture);
            }
        }
        
        public static string Comscore_Url_Path {
            get {
                return ResourceManager.GetString("Comscore_Url_Path", resourceCulture);
            }
        }
        
        public static string Contact {
            get {
                return ResourceManager.GetString("Contact", resourceCulture);
            }
        }
        
        public static string ContactFoundMessage {
            get {
                return ResourceManager.GetString("ContactFoundMessage", resourceCulture);
            }
        }
        
        public static string ContactFoundTitle {
            get {
                return ResourceManager.GetString("ContactFoundTitle", resourceCulture);
            }
        }
        
        public static string ContactList {
            get {
                return ResourceManager.GetString("ContactList", resourceCulture);
            }
        }
        
        public static string ContactName {
            get {
                return ResourceManager.GetString("ContactName", resourceCulture);
            }
        }
        
        public static string ContactNoEmailWarning {
            get {
                return ResourceManager.GetString("ContactNoEmailWarning", resourceCulture);
            }
        }
        
        public static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        public static string CopyAll {
            get {
                return ResourceManager.GetString("CopyAll", resourceCulture);
            }
        }
        
        public static string CopyCommand {
            get {
                return ResourceManager.GetString("CopyCommand", resourceCulture);
            }
        }
        
        public static string CopyFullURL {
            get {
                return ResourceManager.GetString("CopyFullURL", resourceCulture);
            }
        }
        
        public static string CopyLink {
            get {
                return ResourceManager.GetString("CopyLink", resourceCulture);
            }
        }
        
        public static string CopyMailToFolder {
            get {
                return ResourceManager.GetString("CopyMailToFolder", resourceCulture);
            }
        }
        
        public static string CopyTo {
            get {
                return ResourceManager.GetString("CopyTo", resourceCulture);
            }
        }
        
        public static string Country {
            get {
                return ResourceManager.GetString("Country", resourceCulture);
            }
        }
        
        public static string CountTooltip {
            get {
                return ResourceManager.GetString("CountTooltip", resourceCulture);
            }
        }
        
        public static string CountTooltipNew {
            get {
                return ResourceManager.GetString("CountTooltipNew", resourceCulture);
            }
        }
        
        public static string CountTooltipOld {
            get {
                return ResourceManager.GetString("CountTooltipOld", resourceCulture);
            }
        }
        
        public static string CountTooltipOneValue {
            get {
                return ResourceManager.GetString("CountTooltipOneValue", resourceCulture);
            }
        }
        
        public static string CreateBackupText {
            get {
                return ResourceManager.GetString("CreateBackupText", resourceCulture);
            }
        }
        
        public static string CreateFilter {
            get {
                return ResourceManager.GetString("CreateFilter", resourceCulture);
            }
        }
        
        public static string CreateFolderCommand {
            get {
                return ResourceManager.GetString("CreateFolderCommand", resourceCulture);
            }
        }
        
        public static string CreateFolderOnLanravexCommand {
            get {
                return ResourceManager.GetString("CreateFolderOnLanravexCommand", resourceCulture);
            }
        }
        
        public static string CreateFolderOnMyPcCommand {
            get {
                return ResourceManager.GetString("CreateFolderOnMyPcCommand", resourceCulture);
            }
        }
        
        public static string CreateLocalMailFolderError {
            get {
                return ResourceManager.GetString("CreateLocalMailFolderError", resourceCulture);
            }
        }
        
        public static string CreateNameForYourCategory {
            get {
                return ResourceManager.GetString("CreateNameForYourCategory", resourceCulture);
            }
        }
        
        public static string CreateNameForYourGroup {
            get {
                return ResourceManager.GetString("CreateNameForYourGroup", resourceCulture);
            }
        }
        
        public static string CreateNewFolder {
            get {
                return ResourceManager.GetString("CreateNewFolder", resourceCulture);
            }
        }
        
        public static string CricketCommand {
            get {
                return ResourceManager.GetString("CricketCommand", resourceCulture);
            }
        }
        
        public static string CricketURL {
            get {
                return ResourceManager.GetString("CricketURL", resourceCulture);
            }
        }
        
        public static string CSSToInjectInOpenedEmail {
            get {
                return ResourceManager.GetString("CSSToInjectInOpenedEmail", resourceCulture);
            }
        }
        
        public static string CultureCommand {
            get {
                return ResourceManager.GetString("CultureCommand", resourceCulture);
            }
        }
        
        public static string CulturesMenuURL {
            get {
                return ResourceManager.GetString("CulturesMenuURL", resourceCulture);
            }
        }
        
        public static string CustomZoomCommand {
            get {
                return ResourceManager.GetString("CustomZoomCommand", resourceCulture);
            }
        }
        
        public static string Cut {
            get {
                return ResourceManager.GetString("Cut", resourceCulture);
            }
        }
        
        public static string CutCommand {
            get {
                return ResourceManager.GetString("CutCommand", resourceCulture);
            }
        }
        
        public static string DatabaseExportPwForExport {
            get {
                return ResourceManager.GetString("DatabaseExportPwForExport", resourceCulture);
            }
        }
        
        public static string DatabaseExportPwForImport {
            get {
                return ResourceManager.GetString("DatabaseExportPwForImport", resourceCulture);
            }
        }
        
        public static string DatabaseExportPwRetryForImport {
            get {
                return ResourceManager.GetString("DatabaseExportPwRetryForImport", resourceCulture);
            }
        }
        
        public static string DataLayerChannel {
            get {
                return ResourceManager.GetString("DataLayerChannel", resourceCulture);
            }
        }
        
        public static string Date {
            get {
                return ResourceManager.GetString("Date", resourceCulture);
            }
        }
        
        public static string DateFormat_DayOfWeek_Month_Day {
            get {
                return ResourceManager.GetString("DateFormat_DayOfWeek_Month_Day", resourceCulture);
            }
        }
        
        public static string DateFormat_Month_Day {
            get {
                return ResourceManager.GetString("DateFormat_Month_Day", resourceCulture);
            }
        }
        
        public static string DateOnly {
            get {
                return ResourceManager.GetString("DateOnly", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string DeleteAll {
            get {
                return ResourceManager.GetString("DeleteAll", resourceCulture);
            }
        }
        
        public static string DeleteAllMessagesConfirmation {
            get {
                return ResourceManager.GetString("DeleteAllMessagesConfirmation", resourceCulture);
            }
        }
        
        public static string DeleteCategoryConfirmation {
            get {
                return ResourceManager.GetString("DeleteCategoryConfirmation", resourceCulture);
            }
        }
        
        public static string DeleteCommand {
            get {
                return ResourceManager.GetString("DeleteCommand", resourceCulture);
            }
        }
        
        public static string DeleteContactFromAddressBook {
            get {
                return ResourceManager.GetString("DeleteContactFromAddressBook", resourceCulture);
            }
        }
        
        public static string DeleteContacts {
            get {
                return ResourceManager.GetString("DeleteContacts", resourceCulture);
            }
        }
        
        public static string DeleteCountedMessages {
            get {
                return ResourceManager.GetString("DeleteCountedMessages", resourceCulture);
            }
        }
        
        public static string DeleteCountedMessagesConfirmationPrompt {
            get {
                return ResourceManager.GetString("DeleteCountedMessagesConfirmationPrompt", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap DeletedMail {
            get {
                object obj = ResourceManager.GetObject("DeletedMail", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string DeletedMailFolder {
            get {
                return ResourceManager.GetString("DeletedMailFolder", resourceCulture);
            }
        }
        
        public static string DeleteFolderCommand {
            get {
                return ResourceManager.GetString("DeleteFolderCommand", resourceCulture);
            }
        }
        
        public static string DeleteFolderConfirmationPrompt {
            get {
                return ResourceManager.GetString("DeleteFolderConfirmationPrompt", resourceCulture);
            }
        }
        
        public static string DeleteFolderJwsConfirmationPrompt {
            get {
                return ResourceManager.GetString("DeleteFolderJwsConfirmationPrompt", resourceCulture);
            }
        }
        
        public static string DeleteGroup {
            get {
                return ResourceManager.GetString("DeleteGroup", resourceCulture);
            }
        }
        
        public static string DeleteMessageConfirmationPrompt {
            get {
                return ResourceManager.GetString("DeleteMessageConfirmationPrompt", resourceCulture);
            }
        }
        
        public static string DeleteRow {
            get {
                return ResourceManager.GetString("DeleteRow", resourceCulture);
            }
        }
        
        public static string DeleteSelectedMessagesConfirmationPrompt {
            get {
                return ResourceManager.GetString("DeleteSelectedMessagesConfirmationPrompt", resourceCulture);
            }
        }
        
        public static string DeleteUserImportInProgressMessage {
            get {
                return ResourceManager.GetString("DeleteUserImportInProgressMessage", resourceCulture);
            }
        }
        
        public static string DeleteUserImportInProgressTitle {
            get {
                return ResourceManager.GetString("DeleteUserImportInProgressTitle", resourceCulture);
            }
        }
        
        public static string DeleteUserSecondWarningText {
            get {
                return ResourceManager.GetString("DeleteUserSecondWarningText", resourceCulture);
            }
        }
        
        public static string DeleteUserWarningHeading {
            get {
                return ResourceManager.GetString("DeleteUserWarningHeading", resourceCulture);
            }
        }
        
        public static string DeleteUserWarningText {
            get {
                return ResourceManager.GetString("DeleteUserWarningText", resourceCulture);
            }
        }
        
        public static string DesktopBackground {
            get {
                return ResourceManager.GetString("DesktopBackground", resourceCulture);
            }
        }
        
        public static string DesktopBackgroundRandomize {
            get {
                return ResourceManager.GetString("DesktopBackgroundRandomize", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon DesktopIcon {
            get {
                object obj = ResourceManager.GetObject("DesktopIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string DetachAllFilesConfimrationMessage {
            get {
                return ResourceManager.GetString("DetachAllFilesConfimrationMessage", resourceCulture);
            }
        }
        
        public static string DetachCommnd {
            get {
                return ResourceManager.GetString("DetachCommnd", resourceCulture);
            }
        }
        
        public static string DetachFile {
            get {
                return ResourceManager.GetString("DetachFile", resourceCulture);
            }
        }
        
        public static string DetachFileWindowInstructions {
            get {
                return ResourceManager.GetString("DetachFileWindowInstructions", resourceCulture);
            }
        }
        
        public static string DetachFileWindowTitle {
            get {
                return ResourceManager.GetString("DetachFileWindowTitle", resourceCulture);
            }
        }
        
        public static string DetachSelectedFilesConfirmationMessage {
            get {
                return ResourceManager.GetString("DetachSelectedFilesConfirmationMessage", resourceCulture);
            }
        }
        
        public static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
        
        public static string DetalAllFiles {
            get {
                return ResourceManager.GetString("DetalAllFiles", resourceCulture);
            }
        }
        
        public static string DialogNo {
            get {
                return ResourceManager.GetString("DialogNo", resourceCulture);
            }
        }
        
        public static string DialogYes {
            get {
                return ResourceManager.GetString("DialogYes", resourceCulture);
            }
        }
        
        public static string DictionaryCommand {
            get {
                return ResourceManager.GetString("DictionaryCommand", resourceCulture);
            }
        }
        
        public static string DictionaryURL {
            get {
                return ResourceManager.GetString("DictionaryURL", resourceCulture);
            }
        }
        
        public static string DisableAll {
            get {
                return ResourceManager.GetString("DisableAll", resourceCulture);
            }
        }
        
        public static string DisableGPUAcceleration {
            get {
                return ResourceManager.GetString("DisableGPUAcceleration", resourceCulture);
            }
        }
        
        public static string DisableGPUAccelerationDescription {
            get {
                return ResourceManager.GetString("DisableGPUAccelerationDescription", resourceCulture);
            }
        }
        
        public static string DisableHarwareAcceleration {
            get {
                return ResourceManager.GetString("DisableHarwareAcceleration", resourceCulture);
            }
        }
        
        public static string DisableHarwareAccelerationDescription {
            get {
                return ResourceManager.GetString("DisableHarwareAccelerationDescription", resourceCulture);
            }
        }
        
        public static string DoNotAskMeAgain {
            get {
                return ResourceManager.GetString("DoNotAskMeAgain", resourceCulture);
            }
        }
        
        public static string DontShowMeThisWarningAgain {
            get {
                return ResourceManager.GetString("DontShowMeThisWarningAgain", resourceCulture);
            }
        }
        
        public static string DownladManagerCleaerAll {
            get {
                return ResourceManager.GetString("DownladManagerCleaerAll", resourceCulture);
            }
        }
        
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        public static string DownloadAll {
            get {
                return ResourceManager.GetString("DownloadAll", resourceCulture);
            }
        }
        
        public static string DownloadAndOpenAttachment {
            get {
                return ResourceManager.GetString("DownloadAndOpenAttachment", resourceCulture);
            }
        }
        
        public static string DownloadConfirmationTitle {
            get {
                return ResourceManager.GetString("DownloadConfirmationTitle", resourceCulture);
            }
        }
        
        public static string DownloadManager {
            get {
                return ResourceManager.GetString("DownloadManager", resourceCulture);
            }
        }
        
        public static string DownloadManagerClearAll {
            get {
                return ResourceManager.GetString("DownloadManagerClearAll", resourceCulture);
            }
        }
        
        public static string DownloadManagerClearAllConfirmation {
            get {
                return ResourceManager.GetString("DownloadManagerClearAllConfirmation", resourceCulture);
            }
        }
        
        public static string DownloadManagerContextMenuClearAll {
            get {
                return ResourceManager.GetString("DownloadManagerContextMenuClearAll", resourceCulture);
            }
        }
        
        public static string DownloadManagerContextMenuLocate {
            get {
                return ResourceManager.GetString("DownloadManagerContextMenuLocate", resourceCulture);
            }
        }
        
        public static string DownloadManagerContextMenuOpen {
            get {
                return ResourceManager.GetString("DownloadManagerContextMenuOpen", resourceCulture);
            }
        }
        
        public static string DownloadManagerContextMenuOpenDownloadsFolder {
            get {
                return ResourceManager.GetString("DownloadManagerContextMenuOpenDownloadsFolder", resourceCulture);
            }
        }
        
        public static string DownloadManagerContextMenuRemove {
            get {
                return ResourceManager.GetString("DownloadManagerContextMenuRemove", resourceCulture);
            }
        }
        
        public static string DownloadManagerContextMenuSearch {
            get {
                return ResourceManager.GetString("DownloadManagerContextMenuSearch", resourceCulture);
            }
        }
        
        public static string DownloadManagerDownloadAgain {
            get {
                return ResourceManager.GetString("DownloadManagerDownloadAgain", resourceCulture);
            }
        }
        
        public static string DownloadManagerEmailHeaderFormat {
            get {
                return ResourceManager.GetString("DownloadManagerEmailHeaderFormat", resourceCulture);
            }
        }
        
        public static string DownloadManagerEmptyListText {
            get {
                return ResourceManager.GetString("DownloadManagerEmptyListText", resourceCulture);
            }
        }
        
        public static string DownloadManagerFileNameLabel {
            get {
                return ResourceManager.GetString("DownloadManagerFileNameLabel", resourceCulture);
            }
        }
        
        public static string DownloadManagerFileNotAvailableError {
            get {
                return ResourceManager.GetString("DownloadManagerFileNotAvailableError", resourceCulture);
            }
        }
        
        public static string DownloadManagerHelpUrl {
            get {
                return ResourceManager.GetString("DownloadManagerHelpUrl", resourceCulture);
            }
        }
        
        public static string DownloadManagerInsertInMail {
            get {
                return ResourceManager.GetString("DownloadManagerInsertInMail", resourceCulture);
            }
        }
        
        public static string DownloadManagerKeywordLabel {
            get {
                return ResourceManager.GetString("DownloadManagerKeywordLabel", resourceCulture);
            }
        }
        
        public static string DownloadManagerMailNoLongerAvailable {
            get {
                return ResourceManager.GetString("DownloadManagerMailNoLongerAvailable", resourceCulture);
            }
        }
        
        public static string DownloadManagerOpenBrowserDownloadsFolder {
            get {
                return ResourceManager.GetString("DownloadManagerOpenBrowserDownloadsFolder", resourceCulture);
            }
        }
        
        public static string DownloadManagerOpenMailDownloadsFolder {
            get {
                return ResourceManager.GetString("DownloadManagerOpenMailDownloadsFolder", resourceCulture);
            }
        }
        
        public static string DownloadManagerRemove {
            get {
                return ResourceManager.GetString("DownloadManagerRemove", resourceCulture);
            }
        }
        
        public static string DownloadManagerRemoveFromList {
            get {
                return ResourceManager.GetString("DownloadManagerRemoveFromList", resourceCulture);
            }
        }
        
        public static string DownloadManagerSearchFileNameFormat {
            get {
                return ResourceManager.GetString("DownloadManagerSearchFileNameFormat", resourceCulture);
            }
        }
        
        public static string DownloadManagerShowInFolder {
            get {
                return ResourceManager.GetString("DownloadManagerShowInFolder", resourceCulture);
            }
        }
        
        public static string DownloadManagerTitle {
            get {
                return ResourceManager.GetString("DownloadManagerTitle", resourceCulture);
            }
        }
        
        public static string Downloads {
            get {
                return ResourceManager.GetString("Downloads", resourceCulture);
            }
        }
        
        public static string DownloadSettingGeneral {
            get {
                return ResourceManager.GetString("DownloadSettingGeneral", resourceCulture);
            }
        }
        
        public static string DownloadSettingsBrowserAskBeforeDownloading {
            get {
                return ResourceManager.GetString("DownloadSettingsBrowserAskBeforeDownloading", resourceCulture);
            }
        }
        
        public static string DownloadSettingsBrowserDownloadLocation {
            get {
                return ResourceManager.GetString("DownloadSettingsBrowserDownloadLocation", resourceCulture);
            }
        }
        
        public static string DownloadSettingsBrowserHeader {
            get {
                return ResourceManager.GetString("DownloadSettingsBrowserHeader", resourceCulture);
            }
        }
        
        public static string DownloadSettingsBrowserRememberLocation {
            get {
                return ResourceManager.GetString("DownloadSettingsBrowserRememberLocation", resourceCulture);
            }
        }
        
        public static string DownloadSettingsMailAskBeforeDownloading {
            get {
                return ResourceManager.GetString("DownloadSettingsMailAskBeforeDownloading", resourceCulture);
            }
        }
        
        public static string DownloadSettingsMailDownloadLocation {
            get {
                return ResourceManager.GetString("DownloadSettingsMailDownloadLocation", resourceCulture);
            }
        }
        
        public static string DownloadSettingsMailHeader {
            get {
                return ResourceManager.GetString("DownloadSettingsMailHeader", resourceCulture);
            }
        }
        
        public static string DownloadSettingsMailRememberLocation {
            get {
                return ResourceManager.GetString("DownloadSettingsMailRememberLocation", resourceCulture);
            }
        }
        
        public static string DownloadSettingsManagerHeader {
            get {
                return ResourceManager.GetString("DownloadSettingsManagerHeader", resourceCulture);
            }
        }
        
        public static string DoYouKnowWhoSentYouThisEmail {
            get {
                return ResourceManager.GetString("DoYouKnowWhoSentYouThisEmail", resourceCulture);
            }
        }
        
        public static string DoYouWishToOpenThisEmail {
            get {
                return ResourceManager.GetString("DoYouWishToOpenThisEmail", resourceCulture);
            }
        }
        
        public static string DraftFolder {
            get {
                return ResourceManager.GetString("DraftFolder", resourceCulture);
            }
        }
        
        public static string DraftReminderMessage {
            get {
                return ResourceManager.GetString("DraftReminderMessage", resourceCulture);
            }
        }
        
        public static string DraftsMailFolder {
            get {
                return ResourceManager.GetString("DraftsMailFolder", resourceCulture);
            }
        }
        
        public static string DuplicateAddressGroupName {
            get {
                return ResourceManager.GetString("DuplicateAddressGroupName", resourceCulture);
            }
        }
        
        public static string DuplicateBookmarkDescription {
            get {
                return ResourceManager.GetString("DuplicateBookmarkDescription", resourceCulture);
            }
        }
        
        public static string DuplicateFavoriteFolderName {
            get {
                return ResourceManager.GetString("DuplicateFavoriteFolderName", resourceCulture);
            }
        }
        
        public static string DuplicateMailFolderNameError {
            get {
                return ResourceManager.GetString("DuplicateMailFolderNameError", resourceCulture);
            }
        }
        
        public static string DuplicateTab {
            get {
                return ResourceManager.GetString("DuplicateTab", resourceCulture);
            }
        }
        
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        public static string EditAsHTML {
            get {
                return ResourceManager.GetString("EditAsHTML", resourceCulture);
            }
        }
        
        public static string EditAsPlainText {
            get {
                return ResourceManager.GetString("EditAsPlainText", resourceCulture);
            }
        }
        
        public static string EditContact {
            get {
                return ResourceManager.GetString("EditContact", resourceCulture);
            }
        }
        
        public static string EditGroup {
            get {
                return ResourceManager.GetString("EditGroup", resourceCulture);
            }
        }
        
        public static string EditGroupOrCategory {
            get {
                return ResourceManager.GetString("EditGroupOrCategory", resourceCulture);
            }
        }
        
        public static string EditMenu {
            get {
                return ResourceManager.GetString("EditMenu", resourceCulture);
            }
        }
        
        public static string EditToolbarCarouselToolTip {
            get {
                return ResourceManager.GetString("EditToolbarCarouselToolTip", resourceCulture);
            }
        }
        
        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        public static string EmailAddress {
            get {
                return ResourceManager.GetString("EmailAddress", resourceCulture);
            }
        }
        
        public static string EmailAddressAndSubject {
            get {
                return ResourceManager.GetString("EmailAddressAndSubject", resourceCulture);
            }
        }
        
        public static string EmailAddressOnly {
            get {
                return ResourceManager.GetString("EmailAddressOnly", resourceCulture);
            }
        }
        
        public static string EmailAll {
            get {
                return ResourceManager.GetString("EmailAll", resourceCulture);
            }
        }
        
        public static string EmailRequiredForGroup {
            get {
                return ResourceManager.GetString("EmailRequiredForGroup", resourceCulture);
            }
        }
        
        public static string EmptyUnreadMailListText {
            get {
                return ResourceManager.GetString("EmptyUnreadMailListText", resourceCulture);
            }
        }
        
        public static string EnableAll {
            get {
                return ResourceManager.GetString("EnableAll", resourceCulture);
            }
        }
        
        public static string EngadgetCommand {
            get {
                return ResourceManager.GetString("EngadgetCommand", resourceCulture);
            }
        }
        
        public static string EnhancedLANRAVEXSettingsCommand {
            get {
                return ResourceManager.GetString("EnhancedLANRAVEXSettingsCommand", resourceCulture);
            }
        }
        
        public static string EnterInternetAddress {
            get {
                return ResourceManager.GetString("EnterInternetAddress", resourceCulture);
            }
        }
        
        public static string EnterNewFolderName {
            get {
                return ResourceManager.GetString("EnterNewFolderName", resourceCulture);
            }
        }
        
        public static string EnterPlaceDescription {
            get {
                return ResourceManager.GetString("EnterPlaceDescription", resourceCulture);
            }
        }
        
        public static string EntertainmentMenu {
            get {
                return ResourceManager.GetString("EntertainmentMenu", resourceCulture);
            }
        }
        
        public static string EntryProtectFolder {
            get {
                return ResourceManager.GetString("EntryProtectFolder", resourceCulture);
            }
        }
        
        public static string EntryProtectPreInstallCancel {
            get {
                return ResourceManager.GetString("EntryProtectPreInstallCancel", resourceCulture);
            }
        }
        
        public static string EntryProtectPreInstallMessage {
            get {
                return ResourceManager.GetString("EntryProtectPreInstallMessage", resourceCulture);
            }
        }
        
        public static string EntryProtectPreInstallStart {
            get {
                return ResourceManager.GetString("EntryProtectPreInstallStart", resourceCulture);
            }
        }
        
        public static string EntryProtectPreInstallTitle {
            get {
                return ResourceManager.GetString("EntryProtectPreInstallTitle", resourceCulture);
            }
        }
        
        public static string EntryProtectWarnMessage {
            get {
                return ResourceManager.GetString("EntryProtectWarnMessage", resourceCulture);
            }
        }
        
        public static string EntryProtectWarnTitle {
            get {
                return ResourceManager.GetString("EntryProtectWarnTitle", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon EnvelopeIcon {
            get {
                object obj = ResourceManager.GetObject("EnvelopeIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string ErrorAddressTooLong {
            get {
                return ResourceManager.GetString("ErrorAddressTooLong", resourceCulture);
            }
        }
        
        public static string ErrorAttachmentFailure {
            get {
                return ResourceManager.GetString("ErrorAttachmentFailure", resourceCulture);
            }
        }
        
        public static string ErrorAttachmentTooLargeStringFormat {
            get {
                return ResourceManager.GetString("ErrorAttachmentTooLargeStringFormat", resourceCulture);
            }
        }
        
        public static string ErrorBlockedFromSend {
            get {
                return ResourceManager.GetString("ErrorBlockedFromSend", resourceCulture);
            }
        }
        
        public static string ErrorFlashInstallerMissing {
            get {
                return ResourceManager.GetString("ErrorFlashInstallerMissing", resourceCulture);
            }
        }
        
        public static string ErrorGenericSendMailErrorStringFormat {
            get {
                return ResourceManager.GetString("ErrorGenericSendMailErrorStringFormat", resourceCulture);
            }
        }
        
        public static string ErrorMailCouldNotBeFound {
            get {
                return ResourceManager.GetString("ErrorMailCouldNotBeFound", resourceCulture);
            }
        }
        
        public static string ErrorMailNotAvailable {
            get {
                return ResourceManager.GetString("ErrorMailNotAvailable", resourceCulture);
            }
        }
        
        public static string ErrorOpeningFileFormat {
            get {
                return ResourceManager.GetString("ErrorOpeningFileFormat", resourceCulture);
            }
        }
        
        public static string ErrorRateLimited {
            get {
                return ResourceManager.GetString("ErrorRateLimited", resourceCulture);
            }
        }
        
        public static string ErrorSavingMail {
            get {
                return ResourceManager.GetString("ErrorSavingMail", resourceCulture);
            }
        }
        
        public static string ErrorSendMailHttpErrorStringFormat {
            get {
                return ResourceManager.GetString("ErrorSendMailHttpErrorStringFormat", resourceCulture);
            }
        }
        
        public static string ErrorSendMailMissingData {
            get {
                return ResourceManager.GetString("ErrorSendMailMissingData", resourceCulture);
            }
        }
        
        public static string ErrorSendMoreThanOneMail {
            get {
                return ResourceManager.GetString("ErrorSendMoreThanOneMail", resourceCulture);
            }
        }
        
        public static string ErrorTooManyRecipients {
            get {
                return ResourceManager.GetString("ErrorTooManyRecipients", resourceCulture);
            }
        }
        
        public static string ErrorTooManyRecipientsForThisMail {
            get {
                return ResourceManager.GetString("ErrorTooManyRecipientsForThisMail", resourceCulture);
            }
        }
        
        public static string ErrorUnableToConnectToLanravex {
            get {
                return ResourceManager.GetString("ErrorUnableToConnectToLanravex", resourceCulture);
            }
        }
        
        public static string ExitMenuItem {
            get {
                return ResourceManager.GetString("ExitMenuItem", resourceCulture);
            }
        }
        
        public static string ExpandGroup {
            get {
                return ResourceManager.GetString("ExpandGroup", resourceCulture);
            }
        }
        
        public static string ExportCompleteError {
            get {
                return ResourceManager.GetString("ExportCompleteError", resourceCulture);
            }
        }
        
        public static string ExportCompleteMessage {
            get {
                return ResourceManager.GetString("ExportCompleteMessage", resourceCulture);
            }
        }
        
        public static string ExportCompleteTitle {
            get {
                return ResourceManager.GetString("ExportCompleteTitle", resourceCulture);
            }
        }
        
        public static string ExportDlgFilter {
            get {
                return ResourceManager.GetString("ExportDlgFilter", resourceCulture);
            }
        }
        
        public static string ExportDlgTitle {
            get {
                return ResourceManager.GetString("ExportDlgTitle", resourceCulture);
            }
        }
        
        public static string ExportImportCompleteError {
            get {
                return ResourceManager.GetString("ExportImportCompleteError", resourceCulture);
            }
        }
        
        public static string ExportImportCompleteMessage {
            get {
                return ResourceManager.GetString("ExportImportCompleteMessage", resourceCulture);
            }
        }
        
        public static string ExportImportCompleteTitle {
            get {
                return ResourceManager.GetString("ExportImportCompleteTitle", resourceCulture);
            }
        }
        
        public static string ExportImportDlgTitle {
            get {
                return ResourceManager.GetString("ExportImportDlgTitle", resourceCulture);
            }
        }
        
        public static string ExportImportInProgressMessage {
            get {
                return ResourceManager.GetString("ExportImportInProgressMessage", resourceCulture);
            }
        }
        
        public static string ExportImportInProgressTitle {
            get {
                return ResourceManager.GetString("ExportImportInProgressTitle", resourceCulture);
            }
        }
        
        public static string ExportInProgressMessage {
            get {
                return ResourceManager.GetString("ExportInProgressMessage", resourceCulture);
            }
        }
        
        public static string ExportInProgressTitle {
            get {
                return ResourceManager.GetString("ExportInProgressTitle", resourceCulture);
            }
        }
        
        public static string ExpressionsLocalImages {
            get {
                return ResourceManager.GetString("ExpressionsLocalImages", resourceCulture);
            }
        }
        
        public static string ExpressionsTooManyMessage {
            get {
                return ResourceManager.GetString("ExpressionsTooManyMessage", resourceCulture);
            }
        }
        
        public static string ExpressionsTooManyTitle {
            get {
                return ResourceManager.GetString("ExpressionsTooManyTitle", resourceCulture);
            }
        }
        
        public static string F1Command {
            get {
                return ResourceManager.GetString("F1Command", resourceCulture);
            }
        }
        
        public static string F1URL {
            get {
                return ResourceManager.GetString("F1URL", resourceCulture);
            }
        }
        
        public static string FailedToOpenFile {
            get {
                return ResourceManager.GetString("FailedToOpenFile", resourceCulture);
            }
        }
        
        public static string FamilyCommand {
            get {
                return ResourceManager.GetString("FamilyCommand", resourceCulture);
            }
        }
        
        public static string FamilyMenuURL {
            get {
                return ResourceManager.GetString("FamilyMenuURL", resourceCulture);
            }
        }
        
        public static string FamilyNames {
            get {
                return ResourceManager.GetString("FamilyNames", resourceCulture);
            }
        }
        
        public static string FantasyFootballCommand {
            get {
                return ResourceManager.GetString("FantasyFootballCommand", resourceCulture);
            }
        }
        
        public static string FantasyFootballMenuURL {
            get {
                return ResourceManager.GetString("FantasyFootballMenuURL", resourceCulture);
            }
        }
        
        public static byte[] FavoriteCursor {
            get {
                object obj = ResourceManager.GetObject("FavoriteCursor", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static string FavoritePlaces {
            get {
                return ResourceManager.GetString("FavoritePlaces", resourceCulture);
            }
        }
        
        public static string FavoritePlacesHelpUrl {
            get {
                return ResourceManager.GetString("FavoritePlacesHelpUrl", resourceCulture);
            }
        }
    }
}
