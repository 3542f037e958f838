namespace QuavaVex.Properties {
    
    
    public partial class Resources {

        public static string MandatoryMenuURL {
            get {
                return ResourceManager.GetString("MandatoryMenuURL", resourceCulture);
            }
        }
        
        public static string MandatorySportsCommand {
            get {
                return ResourceManager.GetString("MandatorySportsCommand", resourceCulture);
            }
        }
        
        public static string MandatorySportsURL {
            get {
                return ResourceManager.GetString("MandatorySportsURL", resourceCulture);
            }
        }
        
        public static string ManditoryCommand {
            get {
                return ResourceManager.GetString("ManditoryCommand", resourceCulture);
            }
        }
        
        public static string MapQuestCommand {
            get {
                return ResourceManager.GetString("MapQuestCommand", resourceCulture);
            }
        }
        
        public static string MapQuestMenuURL {
            get {
                return ResourceManager.GetString("MapQuestMenuURL", resourceCulture);
            }
        }
        
        public static string MarkAsNotSpam {
            get {
                return ResourceManager.GetString("MarkAsNotSpam", resourceCulture);
            }
        }
        
        public static string MarkAsRead {
            get {
                return ResourceManager.GetString("MarkAsRead", resourceCulture);
            }
        }
        
        public static string MarkAsUnread {
            get {
                return ResourceManager.GetString("MarkAsUnread", resourceCulture);
            }
        }
        
        public static string MarkUnread {
            get {
                return ResourceManager.GetString("MarkUnread", resourceCulture);
            }
        }
        
        public static string MaxSignaturesError {
            get {
                return ResourceManager.GetString("MaxSignaturesError", resourceCulture);
            }
        }
        
        public static string MediaCommand {
            get {
                return ResourceManager.GetString("MediaCommand", resourceCulture);
            }
        }
        
        public static string MediaMenuURL {
            get {
                return ResourceManager.GetString("MediaMenuURL", resourceCulture);
            }
        }
        
        public static string MediumTextSizeCommand {
            get {
                return ResourceManager.GetString("MediumTextSizeCommand", resourceCulture);
            }
        }
        
        public static string MegaBytesStringFormat {
            get {
                return ResourceManager.GetString("MegaBytesStringFormat", resourceCulture);
            }
        }
        
        public static string MensLifestyleCommand {
            get {
                return ResourceManager.GetString("MensLifestyleCommand", resourceCulture);
            }
        }
        
        public static string MenuEditGeneralSettingsLabel {
            get {
                return ResourceManager.GetString("MenuEditGeneralSettingsLabel", resourceCulture);
            }
        }
        
        public static string MenuEditMailSettingsLabel {
            get {
                return ResourceManager.GetString("MenuEditMailSettingsLabel", resourceCulture);
            }
        }
        
        public static string MenuEditSettingsA_Z {
            get {
                return ResourceManager.GetString("MenuEditSettingsA_Z", resourceCulture);
            }
        }
        
        public static string MenuEditStartupSettingsLabel {
            get {
                return ResourceManager.GetString("MenuEditStartupSettingsLabel", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel01 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel01", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel02 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel02", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel03 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel03", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel04 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel04", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel05 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel05", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel06 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel06", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel07 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel07", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel08 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel08", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel09 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel09", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel10 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel10", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel11 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel11", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel12 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel12", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentLabel13 {
            get {
                return ResourceManager.GetString("MenuEntertainmentLabel13", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL01 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL01", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL02 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL02", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL03 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL03", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL04 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL04", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL05 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL05", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL06 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL06", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL07 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL07", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL08 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL08", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL09 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL09", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL10 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL10", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL11 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL11", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL12 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL12", resourceCulture);
            }
        }
        
        public static string MenuEntertainmentURL13 {
            get {
                return ResourceManager.GetString("MenuEntertainmentURL13", resourceCulture);
            }
        }
        
        public static string MenuFileChooseBackground {
            get {
                return ResourceManager.GetString("MenuFileChooseBackground", resourceCulture);
            }
        }
        
        public static string MenuFileDownloadManager {
            get {
                return ResourceManager.GetString("MenuFileDownloadManager", resourceCulture);
            }
        }
        
        public static string MenuFileNewBrowserTab {
            get {
                return ResourceManager.GetString("MenuFileNewBrowserTab", resourceCulture);
            }
        }
        
        public static string MenuFileNewBrowserWindow {
            get {
                return ResourceManager.GetString("MenuFileNewBrowserWindow", resourceCulture);
            }
        }
        
        public static string MenuFileNewEmail {
            get {
                return ResourceManager.GetString("MenuFileNewEmail", resourceCulture);
            }
        }
        
        public static string MenuFileNewIM {
            get {
                return ResourceManager.GetString("MenuFileNewIM", resourceCulture);
            }
        }
        
        public static string MenuFileNewRootLabel {
            get {
                return ResourceManager.GetString("MenuFileNewRootLabel", resourceCulture);
            }
        }
        
        public static string MenuFileNewTextDocument {
            get {
                return ResourceManager.GetString("MenuFileNewTextDocument", resourceCulture);
            }
        }
        
        public static string MenuFileOpen {
            get {
                return ResourceManager.GetString("MenuFileOpen", resourceCulture);
            }
        }
        
        public static string MenuFilePrintPreview {
            get {
                return ResourceManager.GetString("MenuFilePrintPreview", resourceCulture);
            }
        }
        
        public static string MenuFileSave {
            get {
                return ResourceManager.GetString("MenuFileSave", resourceCulture);
            }
        }
        
        public static string MenuFileSaveAs {
            get {
                return ResourceManager.GetString("MenuFileSaveAs", resourceCulture);
            }
        }
        
        public static string MenuHome {
            get {
                return ResourceManager.GetString("MenuHome", resourceCulture);
            }
        }
        
        public static string MenuRefresh {
            get {
                return ResourceManager.GetString("MenuRefresh", resourceCulture);
            }
        }
        
        public static string MenuStopNavigation {
            get {
                return ResourceManager.GetString("MenuStopNavigation", resourceCulture);
            }
        }
        
        public static string MenuSubmitLogs {
            get {
                return ResourceManager.GetString("MenuSubmitLogs", resourceCulture);
            }
        }
        
        public static string MessageBodyContainsLeadin {
            get {
                return ResourceManager.GetString("MessageBodyContainsLeadin", resourceCulture);
            }
        }
        
        public static string MessageIndex {
            get {
                return ResourceManager.GetString("MessageIndex", resourceCulture);
            }
        }
        
        public static string MessageLabel {
            get {
                return ResourceManager.GetString("MessageLabel", resourceCulture);
            }
        }
        
        public static string MessageMovedStringFormat {
            get {
                return ResourceManager.GetString("MessageMovedStringFormat", resourceCulture);
            }
        }
        
        public static string MessageMovedToLocalEmailRoot {
            get {
                return ResourceManager.GetString("MessageMovedToLocalEmailRoot", resourceCulture);
            }
        }
        
        public static string MessageSavedToLocalEmailRoot {
            get {
                return ResourceManager.GetString("MessageSavedToLocalEmailRoot", resourceCulture);
            }
        }
        
        public static string MessagesCopiedFormatString {
            get {
                return ResourceManager.GetString("MessagesCopiedFormatString", resourceCulture);
            }
        }
        
        public static string MessagesMovedFormatString {
            get {
                return ResourceManager.GetString("MessagesMovedFormatString", resourceCulture);
            }
        }
        
        public static string MessagesSavedFormatString {
            get {
                return ResourceManager.GetString("MessagesSavedFormatString", resourceCulture);
            }
        }
        
        public static string Minimum {
            get {
                return ResourceManager.GetString("Minimum", resourceCulture);
            }
        }
        
        public static string MLBCommand {
            get {
                return ResourceManager.GetString("MLBCommand", resourceCulture);
            }
        }
        
        public static string MLBURL {
            get {
                return ResourceManager.GetString("MLBURL", resourceCulture);
            }
        }
        
        public static string MobileCommand {
            get {
                return ResourceManager.GetString("MobileCommand", resourceCulture);
            }
        }
        
        public static string MobileMenuURL {
            get {
                return ResourceManager.GetString("MobileMenuURL", resourceCulture);
            }
        }
        
        public static string MoreMailTabLabel {
            get {
                return ResourceManager.GetString("MoreMailTabLabel", resourceCulture);
            }
        }
        
        public static string Move {
            get {
                return ResourceManager.GetString("Move", resourceCulture);
            }
        }
        
        public static string MoveContactContextAddToCategory {
            get {
                return ResourceManager.GetString("MoveContactContextAddToCategory", resourceCulture);
            }
        }
        
        public static string MoveContactContextAddToGroup {
            get {
                return ResourceManager.GetString("MoveContactContextAddToGroup", resourceCulture);
            }
        }
        
        public static string MoveContactContextRemoveFromGroup {
            get {
                return ResourceManager.GetString("MoveContactContextRemoveFromGroup", resourceCulture);
            }
        }
        
        public static string MoveFavoriteNameConflictMessage {
            get {
                return ResourceManager.GetString("MoveFavoriteNameConflictMessage", resourceCulture);
            }
        }
        
        public static string MoveFolderToCommand {
            get {
                return ResourceManager.GetString("MoveFolderToCommand", resourceCulture);
            }
        }
        
        public static string MoveMailToFolder {
            get {
                return ResourceManager.GetString("MoveMailToFolder", resourceCulture);
            }
        }
        
        public static string MoveToBottomOfFolder {
            get {
                return ResourceManager.GetString("MoveToBottomOfFolder", resourceCulture);
            }
        }
        
        public static string MoveToCommand {
            get {
                return ResourceManager.GetString("MoveToCommand", resourceCulture);
            }
        }
        
        public static string MoveToTopOfFolder {
            get {
                return ResourceManager.GetString("MoveToTopOfFolder", resourceCulture);
            }
        }
        
        public static string MultiIdentityNotificationText {
            get {
                return ResourceManager.GetString("MultiIdentityNotificationText", resourceCulture);
            }
        }
        
        public static string MultiIdentityNotificationTooltip {
            get {
                return ResourceManager.GetString("MultiIdentityNotificationTooltip", resourceCulture);
            }
        }
        
        public static string MyBenefitsCommand {
            get {
                return ResourceManager.GetString("MyBenefitsCommand", resourceCulture);
            }
        }
        
        public static string MyBenefitsURL {
            get {
                return ResourceManager.GetString("MyBenefitsURL", resourceCulture);
            }
        }
        
        public static string MyDailyCommand {
            get {
                return ResourceManager.GetString("MyDailyCommand", resourceCulture);
            }
        }
        
        public static string MyDailyURL {
            get {
                return ResourceManager.GetString("MyDailyURL", resourceCulture);
            }
        }
        
        public static string MyDataLegacyTitle {
            get {
                return ResourceManager.GetString("MyDataLegacyTitle", resourceCulture);
            }
        }
        
        public static string MyDataPfcImport {
            get {
                return ResourceManager.GetString("MyDataPfcImport", resourceCulture);
            }
        }
        
        public static string MyDataSettingsExport {
            get {
                return ResourceManager.GetString("MyDataSettingsExport", resourceCulture);
            }
        }
        
        public static string MyDataSettingsExportLabel {
            get {
                return ResourceManager.GetString("MyDataSettingsExportLabel", resourceCulture);
            }
        }
        
        public static string MyDataSettingsImport {
            get {
                return ResourceManager.GetString("MyDataSettingsImport", resourceCulture);
            }
        }
        
        public static string MyDataSettingsImportLabel {
            get {
                return ResourceManager.GetString("MyDataSettingsImportLabel", resourceCulture);
            }
        }
        
        public static string MyDataSettingsLegacyImportLabel {
            get {
                return ResourceManager.GetString("MyDataSettingsLegacyImportLabel", resourceCulture);
            }
        }
        
        public static string MyDataSettingsTitle {
            get {
                return ResourceManager.GetString("MyDataSettingsTitle", resourceCulture);
            }
        }
        
        public static string MyDataSettingsWizard {
            get {
                return ResourceManager.GetString("MyDataSettingsWizard", resourceCulture);
            }
        }
        
        public static string MyDataSettingsWizardLabel {
            get {
                return ResourceManager.GetString("MyDataSettingsWizardLabel", resourceCulture);
            }
        }
        
        public static string MyFavoritePlaces {
            get {
                return ResourceManager.GetString("MyFavoritePlaces", resourceCulture);
            }
        }
        
        public static string MyMailFolders {
            get {
                return ResourceManager.GetString("MyMailFolders", resourceCulture);
            }
        }
        
        public static string MyPortfolioMenuURL {
            get {
                return ResourceManager.GetString("MyPortfolioMenuURL", resourceCulture);
            }
        }
        
        public static string MyPortfoliosCommand {
            get {
                return ResourceManager.GetString("MyPortfoliosCommand", resourceCulture);
            }
        }
        
        public static string NameConflict {
            get {
                return ResourceManager.GetString("NameConflict", resourceCulture);
            }
        }
        
        public static string NameNewFolder {
            get {
                return ResourceManager.GetString("NameNewFolder", resourceCulture);
            }
        }
        
        public static string NavigationRootMenu {
            get {
                return ResourceManager.GetString("NavigationRootMenu", resourceCulture);
            }
        }
        
        public static string NBACommand {
            get {
                return ResourceManager.GetString("NBACommand", resourceCulture);
            }
        }
        
        public static string NBAURL {
            get {
                return ResourceManager.GetString("NBAURL", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap NeighborhoodWatch {
            get {
                object obj = ResourceManager.GetObject("NeighborhoodWatch", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string NeighborhoodWatchTitle {
            get {
                return ResourceManager.GetString("NeighborhoodWatchTitle", resourceCulture);
            }
        }
        
        public static string NeighborhoodWatchWarningText1 {
            get {
                return ResourceManager.GetString("NeighborhoodWatchWarningText1", resourceCulture);
            }
        }
        
        public static string NeighborhoodWatchWarningText2 {
            get {
                return ResourceManager.GetString("NeighborhoodWatchWarningText2", resourceCulture);
            }
        }
        
        public static string NeighborhoodWatchWarningText3 {
            get {
                return ResourceManager.GetString("NeighborhoodWatchWarningText3", resourceCulture);
            }
        }
        
        public static string NetworkConnectionTestUrl {
            get {
                return ResourceManager.GetString("NetworkConnectionTestUrl", resourceCulture);
            }
        }
        
        public static string NetworkErrorDescription {
            get {
                return ResourceManager.GetString("NetworkErrorDescription", resourceCulture);
            }
        }
        
        public static string NetworkErrorMessage {
            get {
                return ResourceManager.GetString("NetworkErrorMessage", resourceCulture);
            }
        }
        
        public static string NetworkErrorPageHeading {
            get {
                return ResourceManager.GetString("NetworkErrorPageHeading", resourceCulture);
            }
        }
        
        public static string NetworkErrorPageLinkText {
            get {
                return ResourceManager.GetString("NetworkErrorPageLinkText", resourceCulture);
            }
        }
        
        public static string NetworkErrorPageTitle {
            get {
                return ResourceManager.GetString("NetworkErrorPageTitle", resourceCulture);
            }
        }
        
        public static string NetworkErrorTitle {
            get {
                return ResourceManager.GetString("NetworkErrorTitle", resourceCulture);
            }
        }
        
        public static string NeverSavePasswordButtonLabel {
            get {
                return ResourceManager.GetString("NeverSavePasswordButtonLabel", resourceCulture);
            }
        }
        
        public static string NewCategory {
            get {
                return ResourceManager.GetString("NewCategory", resourceCulture);
            }
        }
        
        public static string NewCategoryName {
            get {
                return ResourceManager.GetString("NewCategoryName", resourceCulture);
            }
        }
        
        public static string NewContact {
            get {
                return ResourceManager.GetString("NewContact", resourceCulture);
            }
        }
        
        public static string NewFavoritePlace {
            get {
                return ResourceManager.GetString("NewFavoritePlace", resourceCulture);
            }
        }
        
        public static string NewFolder {
            get {
                return ResourceManager.GetString("NewFolder", resourceCulture);
            }
        }
        
        public static string NewFolderCommand {
            get {
                return ResourceManager.GetString("NewFolderCommand", resourceCulture);
            }
        }
        
        public static string NewGroup {
            get {
                return ResourceManager.GetString("NewGroup", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap NewMail {
            get {
                object obj = ResourceManager.GetObject("NewMail", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string NewMailFolder {
            get {
                return ResourceManager.GetString("NewMailFolder", resourceCulture);
            }
        }
        
        public static string NewMailTabLabel {
            get {
                return ResourceManager.GetString("NewMailTabLabel", resourceCulture);
            }
        }
        
        public static string NewMailTabLabelFormatString {
            get {
                return ResourceManager.GetString("NewMailTabLabelFormatString", resourceCulture);
            }
        }
        
        public static string NewName {
            get {
                return ResourceManager.GetString("NewName", resourceCulture);
            }
        }
        
        public static string NewsMenu {
            get {
                return ResourceManager.GetString("NewsMenu", resourceCulture);
            }
        }
        
        public static string NewsWeatherCommand {
            get {
                return ResourceManager.GetString("NewsWeatherCommand", resourceCulture);
            }
        }
        
        public static string NewsWeatherURL {
            get {
                return ResourceManager.GetString("NewsWeatherURL", resourceCulture);
            }
        }
        
        public static string NewTab {
            get {
                return ResourceManager.GetString("NewTab", resourceCulture);
            }
        }
        
        public static string NewTabCommand {
            get {
                return ResourceManager.GetString("NewTabCommand", resourceCulture);
            }
        }
        
        public static string Next_Word {
            get {
                return ResourceManager.GetString("Next_Word", resourceCulture);
            }
        }
        
        public static string NextItem {
            get {
                return ResourceManager.GetString("NextItem", resourceCulture);
            }
        }
        
        public static string NextLink {
            get {
                return ResourceManager.GetString("NextLink", resourceCulture);
            }
        }
        
        public static string NextMessage {
            get {
                return ResourceManager.GetString("NextMessage", resourceCulture);
            }
        }
        
        public static string NextTab {
            get {
                return ResourceManager.GetString("NextTab", resourceCulture);
            }
        }
        
        public static string NFLCommand {
            get {
                return ResourceManager.GetString("NFLCommand", resourceCulture);
            }
        }
        
        public static string NFLURL {
            get {
                return ResourceManager.GetString("NFLURL", resourceCulture);
            }
        }
        
        public static string NHLCommand {
            get {
                return ResourceManager.GetString("NHLCommand", resourceCulture);
            }
        }
        
        public static string NHLURL {
            get {
                return ResourceManager.GetString("NHLURL", resourceCulture);
            }
        }
        
        public static string Nickname {
            get {
                return ResourceManager.GetString("Nickname", resourceCulture);
            }
        }
        
        public static string NoMessagesMatchedYourSearch {
            get {
                return ResourceManager.GetString("NoMessagesMatchedYourSearch", resourceCulture);
            }
        }
        
        public static string None {
            get {
                return ResourceManager.GetString("None", resourceCulture);
            }
        }
        
        public static string Normal {
            get {
                return ResourceManager.GetString("Normal", resourceCulture);
            }
        }
        
        public static string NoSubject {
            get {
                return ResourceManager.GetString("NoSubject", resourceCulture);
            }
        }
        
        public static string NotAValidEmailAddress {
            get {
                return ResourceManager.GetString("NotAValidEmailAddress", resourceCulture);
            }
        }
        
        public static string Notes {
            get {
                return ResourceManager.GetString("Notes", resourceCulture);
            }
        }
        
        public static string NoThanks {
            get {
                return ResourceManager.GetString("NoThanks", resourceCulture);
            }
        }
        
        public static string NotRealScreenNames {
            get {
                return ResourceManager.GetString("NotRealScreenNames", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap official_read {
            get {
                object obj = ResourceManager.GetObject("official_read", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap official_unread {
            get {
                object obj = ResourceManager.GetObject("official_unread", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string OfflineWarning {
            get {
                return ResourceManager.GetString("OfflineWarning", resourceCulture);
            }
        }
        
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        public static string Old {
            get {
                return ResourceManager.GetString("Old", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap OldMail {
            get {
                object obj = ResourceManager.GetObject("OldMail", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string OldMailFolder {
            get {
                return ResourceManager.GetString("OldMailFolder", resourceCulture);
            }
        }
        
        public static string OldMailTabLabel {
            get {
                return ResourceManager.GetString("OldMailTabLabel", resourceCulture);
            }
        }
        
        public static string OldName {
            get {
                return ResourceManager.GetString("OldName", resourceCulture);
            }
        }
        
        public static string OldProductFolder {
            get {
                return ResourceManager.GetString("OldProductFolder", resourceCulture);
            }
        }
        
        public static string OnLanravexMenu {
            get {
                return ResourceManager.GetString("OnLanravexMenu", resourceCulture);
            }
        }
        
        public static string OneFiftyPercentZoomCommand {
            get {
                return ResourceManager.GetString("OneFiftyPercentZoomCommand", resourceCulture);
            }
        }
        
        public static string OneHundredPercentZoomCommand {
            get {
                return ResourceManager.GetString("OneHundredPercentZoomCommand", resourceCulture);
            }
        }
        
        public static string OneTwentyFivePercentZoomCommand {
            get {
                return ResourceManager.GetString("OneTwentyFivePercentZoomCommand", resourceCulture);
            }
        }
        
        public static string OnFlickr {
            get {
                return ResourceManager.GetString("OnFlickr", resourceCulture);
            }
        }
        
        public static string OnlyPeopleIknowDescription {
            get {
                return ResourceManager.GetString("OnlyPeopleIknowDescription", resourceCulture);
            }
        }
        
        public static string OnMyPcMenu {
            get {
                return ResourceManager.GetString("OnMyPcMenu", resourceCulture);
            }
        }
        
        public static string OnPixabay {
            get {
                return ResourceManager.GetString("OnPixabay", resourceCulture);
            }
        }
        
        public static string OpenAttachment {
            get {
                return ResourceManager.GetString("OpenAttachment", resourceCulture);
            }
        }
        
        public static string OpenEmail {
            get {
                return ResourceManager.GetString("OpenEmail", resourceCulture);
            }
        }
        
        public static string OpenFile {
            get {
                return ResourceManager.GetString("OpenFile", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap OpenFolder {
            get {
                object obj = ResourceManager.GetObject("OpenFolder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string OpenInWindowsExplorerCommand {
            get {
                return ResourceManager.GetString("OpenInWindowsExplorerCommand", resourceCulture);
            }
        }
        
        public static string OpenInWindowsExplorerTitle {
            get {
                return ResourceManager.GetString("OpenInWindowsExplorerTitle", resourceCulture);
            }
        }
        
        public static string OpenLinkNewTabCommand {
            get {
                return ResourceManager.GetString("OpenLinkNewTabCommand", resourceCulture);
            }
        }
        
        public static string OpenSavedFolderCommand {
            get {
                return ResourceManager.GetString("OpenSavedFolderCommand", resourceCulture);
            }
        }
        
        public static string OpenWord {
            get {
                return ResourceManager.GetString("OpenWord", resourceCulture);
            }
        }
        
        public static string OptimizationInProgressMessage {
            get {
                return ResourceManager.GetString("OptimizationInProgressMessage", resourceCulture);
            }
        }
        
        public static string OptimizationInProgressTitle {
            get {
                return ResourceManager.GetString("OptimizationInProgressTitle", resourceCulture);
            }
        }
        
        public static string OptionalEmailAddresses {
            get {
                return ResourceManager.GetString("OptionalEmailAddresses", resourceCulture);
            }
        }
        
        public static string Options {
            get {
                return ResourceManager.GetString("Options", resourceCulture);
            }
        }
        
        public static string OtherEmail {
            get {
                return ResourceManager.GetString("OtherEmail", resourceCulture);
            }
        }
        
        public static string OtherSportsCommand {
            get {
                return ResourceManager.GetString("OtherSportsCommand", resourceCulture);
            }
        }
        
        public static string OtherSportsURL {
            get {
                return ResourceManager.GetString("OtherSportsURL", resourceCulture);
            }
        }
        
        public static string Pager {
            get {
                return ResourceManager.GetString("Pager", resourceCulture);
            }
        }
        
        public static string ParentalControlsCommand {
            get {
                return ResourceManager.GetString("ParentalControlsCommand", resourceCulture);
            }
        }
        
        public static string ParentDishCommand {
            get {
                return ResourceManager.GetString("ParentDishCommand", resourceCulture);
            }
        }
        
        public static string ParentDishURL {
            get {
                return ResourceManager.GetString("ParentDishURL", resourceCulture);
            }
        }
        
        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        public static string PasswordBoxDefaultPrompt {
            get {
                return ResourceManager.GetString("PasswordBoxDefaultPrompt", resourceCulture);
            }
        }
        
        public static string PasswordBoxPasswordsDifferent {
            get {
                return ResourceManager.GetString("PasswordBoxPasswordsDifferent", resourceCulture);
            }
        }
        
        public static string PasswordBoxPasswordsMatch {
            get {
                return ResourceManager.GetString("PasswordBoxPasswordsMatch", resourceCulture);
            }
        }
        
        public static string PasswordBoxReenterPrompt {
            get {
                return ResourceManager.GetString("PasswordBoxReenterPrompt", resourceCulture);
            }
        }
        
        public static string PasswordBoxTitle {
            get {
                return ResourceManager.GetString("PasswordBoxTitle", resourceCulture);
            }
        }
        
        public static string Paste {
            get {
                return ResourceManager.GetString("Paste", resourceCulture);
            }
        }
        
        public static string PasteAndGo {
            get {
                return ResourceManager.GetString("PasteAndGo", resourceCulture);
            }
        }
        
        public static string PasteAndSearch {
            get {
                return ResourceManager.GetString("PasteAndSearch", resourceCulture);
            }
        }
        
        public static string PasteCommand {
            get {
                return ResourceManager.GetString("PasteCommand", resourceCulture);
            }
        }
        
        public static string PatchCommand {
            get {
                return ResourceManager.GetString("PatchCommand", resourceCulture);
            }
        }
        
        public static string PatchMenuURL {
            get {
                return ResourceManager.GetString("PatchMenuURL", resourceCulture);
            }
        }
        
        public static string PathToLongErrorCaption {
            get {
                return ResourceManager.GetString("PathToLongErrorCaption", resourceCulture);
            }
        }
        
        public static string PathToLongErrorDescription {
            get {
                return ResourceManager.GetString("PathToLongErrorDescription", resourceCulture);
            }
        }
        
        public static string PermanentlyDelete {
            get {
                return ResourceManager.GetString("PermanentlyDelete", resourceCulture);
            }
        }
        
        public static string PetsCommand {
            get {
                return ResourceManager.GetString("PetsCommand", resourceCulture);
            }
        }
        
        public static string PetsMenuURL {
            get {
                return ResourceManager.GetString("PetsMenuURL", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageDescription1 {
            get {
                return ResourceManager.GetString("PhishingWarningPageDescription1", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageDescription2 {
            get {
                return ResourceManager.GetString("PhishingWarningPageDescription2", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageFooter {
            get {
                return ResourceManager.GetString("PhishingWarningPageFooter", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageHeader {
            get {
                return ResourceManager.GetString("PhishingWarningPageHeader", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageIgnore1 {
            get {
                return ResourceManager.GetString("PhishingWarningPageIgnore1", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageIgnore2 {
            get {
                return ResourceManager.GetString("PhishingWarningPageIgnore2", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageSafetyLinkLabel {
            get {
                return ResourceManager.GetString("PhishingWarningPageSafetyLinkLabel", resourceCulture);
            }
        }
        
        public static string PhishingWarningPageTitle {
            get {
                return ResourceManager.GetString("PhishingWarningPageTitle", resourceCulture);
            }
        }
        
        public static string Phone {
            get {
                return ResourceManager.GetString("Phone", resourceCulture);
            }
        }
        
        public static string PhoneNumber {
            get {
                return ResourceManager.GetString("PhoneNumber", resourceCulture);
            }
        }
        
        public static string PictureInfoFrom {
            get {
                return ResourceManager.GetString("PictureInfoFrom", resourceCulture);
            }
        }
        
        public static string PictureInfoSubject {
            get {
                return ResourceManager.GetString("PictureInfoSubject", resourceCulture);
            }
        }
    }
}
