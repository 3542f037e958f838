namespace QuavaVex.Properties {
    public partial class Resources {
        
        public static string Favorites {
            get {
                return ResourceManager.GetString("Favorites", resourceCulture);
            }
        }
        
        public static string FavoritesAddErrorMessage {
            get {
                return ResourceManager.GetString("FavoritesAddErrorMessage", resourceCulture);
            }
        }
        
        public static string FavoritesAddToToolbar {
            get {
                return ResourceManager.GetString("FavoritesAddToToolbar", resourceCulture);
            }
        }
        
        public static string FavoritesDeleteCommand {
            get {
                return ResourceManager.GetString("FavoritesDeleteCommand", resourceCulture);
            }
        }
        
        public static string FavoritesDeleteErrorMessage {
            get {
                return ResourceManager.GetString("FavoritesDeleteErrorMessage", resourceCulture);
            }
        }
        
        public static string FavoritesDeleteFolderConfirmationFormat {
            get {
                return ResourceManager.GetString("FavoritesDeleteFolderConfirmationFormat", resourceCulture);
            }
        }
        
        public static string FavoritesDeletePlaceConfirmationFormat {
            get {
                return ResourceManager.GetString("FavoritesDeletePlaceConfirmationFormat", resourceCulture);
            }
        }
        
        public static string FavoritesEditCommand {
            get {
                return ResourceManager.GetString("FavoritesEditCommand", resourceCulture);
            }
        }
        
        public static string FavoriteSettings {
            get {
                return ResourceManager.GetString("FavoriteSettings", resourceCulture);
            }
        }
        
        public static string FavoriteSettingsReplaceCanceled {
            get {
                return ResourceManager.GetString("FavoriteSettingsReplaceCanceled", resourceCulture);
            }
        }
        
        public static string FavoritesGenericDeleteConfirmation {
            get {
                return ResourceManager.GetString("FavoritesGenericDeleteConfirmation", resourceCulture);
            }
        }
        
        public static string FavoritesGoCommand {
            get {
                return ResourceManager.GetString("FavoritesGoCommand", resourceCulture);
            }
        }
        
        public static string FavoritesInsertInMail {
            get {
                return ResourceManager.GetString("FavoritesInsertInMail", resourceCulture);
            }
        }
        
        public static string FavoritesKeywordLabel {
            get {
                return ResourceManager.GetString("FavoritesKeywordLabel", resourceCulture);
            }
        }
        
        public static string FavoritesManageCommand {
            get {
                return ResourceManager.GetString("FavoritesManageCommand", resourceCulture);
            }
        }
        
        public static string FavoritesMoveErrorMessage {
            get {
                return ResourceManager.GetString("FavoritesMoveErrorMessage", resourceCulture);
            }
        }
        
        public static string FavoritesNewCommand {
            get {
                return ResourceManager.GetString("FavoritesNewCommand", resourceCulture);
            }
        }
        
        public static string FavoritesNewWindowCommand {
            get {
                return ResourceManager.GetString("FavoritesNewWindowCommand", resourceCulture);
            }
        }
        
        public static string FavoritesRecentlyVisistedHeader {
            get {
                return ResourceManager.GetString("FavoritesRecentlyVisistedHeader", resourceCulture);
            }
        }
        
        public static string FavoritesRejectedFolders {
            get {
                return ResourceManager.GetString("FavoritesRejectedFolders", resourceCulture);
            }
        }
        
        public static string FavoritesRejectedUrls {
            get {
                return ResourceManager.GetString("FavoritesRejectedUrls", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsAppend {
            get {
                return ResourceManager.GetString("FavoritesSettingsAppend", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsAppendOperationHelpText {
            get {
                return ResourceManager.GetString("FavoritesSettingsAppendOperationHelpText", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsAppendOperationTitle {
            get {
                return ResourceManager.GetString("FavoritesSettingsAppendOperationTitle", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsBackupConfirmationFormatString {
            get {
                return ResourceManager.GetString("FavoritesSettingsBackupConfirmationFormatString", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsManageFavorites {
            get {
                return ResourceManager.GetString("FavoritesSettingsManageFavorites", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsOpenFileError {
            get {
                return ResourceManager.GetString("FavoritesSettingsOpenFileError", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsReplace {
            get {
                return ResourceManager.GetString("FavoritesSettingsReplace", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsReplaceFavorites {
            get {
                return ResourceManager.GetString("FavoritesSettingsReplaceFavorites", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsReplaceOperationHelpText {
            get {
                return ResourceManager.GetString("FavoritesSettingsReplaceOperationHelpText", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsReplaceOperationTitle {
            get {
                return ResourceManager.GetString("FavoritesSettingsReplaceOperationTitle", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsReplaceWarning {
            get {
                return ResourceManager.GetString("FavoritesSettingsReplaceWarning", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsSave {
            get {
                return ResourceManager.GetString("FavoritesSettingsSave", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsSaveOperationHelpText {
            get {
                return ResourceManager.GetString("FavoritesSettingsSaveOperationHelpText", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsSaveOperationTitle {
            get {
                return ResourceManager.GetString("FavoritesSettingsSaveOperationTitle", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsUpdatedSuccessfully {
            get {
                return ResourceManager.GetString("FavoritesSettingsUpdatedSuccessfully", resourceCulture);
            }
        }
        
        public static string FavoritesSettingsUpdateFailed {
            get {
                return ResourceManager.GetString("FavoritesSettingsUpdateFailed", resourceCulture);
            }
        }
        
        public static string FavoritesUpdateErrorMessage {
            get {
                return ResourceManager.GetString("FavoritesUpdateErrorMessage", resourceCulture);
            }
        }
        
        public static string FavoriteToolTip {
            get {
                return ResourceManager.GetString("FavoriteToolTip", resourceCulture);
            }
        }
        
        public static string FavsFontSize {
            get {
                return ResourceManager.GetString("FavsFontSize", resourceCulture);
            }
        }
        
        public static string FavsImportedFrom {
            get {
                return ResourceManager.GetString("FavsImportedFrom", resourceCulture);
            }
        }
        
        public static string Fax {
            get {
                return ResourceManager.GetString("Fax", resourceCulture);
            }
        }
        
        public static string Feature {
            get {
                return ResourceManager.GetString("Feature", resourceCulture);
            }
        }
        
        public static string FeedbackCommand {
            get {
                return ResourceManager.GetString("FeedbackCommand", resourceCulture);
            }
        }
        
        public static string FeedbackPrompt {
            get {
                return ResourceManager.GetString("FeedbackPrompt", resourceCulture);
            }
        }
        
        public static string FeedbackURL {
            get {
                return ResourceManager.GetString("FeedbackURL", resourceCulture);
            }
        }
        
        public static string FiftyPercentZoomCommand {
            get {
                return ResourceManager.GetString("FiftyPercentZoomCommand", resourceCulture);
            }
        }
        
        public static string FileAccessDenied {
            get {
                return ResourceManager.GetString("FileAccessDenied", resourceCulture);
            }
        }
        
        public static string FileExtensionFilterStringFormat {
            get {
                return ResourceManager.GetString("FileExtensionFilterStringFormat", resourceCulture);
            }
        }
        
        public static string FileMenu {
            get {
                return ResourceManager.GetString("FileMenu", resourceCulture);
            }
        }
        
        public static string Filenames {
            get {
                return ResourceManager.GetString("Filenames", resourceCulture);
            }
        }
        
        public static string FilterDirections {
            get {
                return ResourceManager.GetString("FilterDirections", resourceCulture);
            }
        }
        
        public static string FilterExcludedInfo {
            get {
                return ResourceManager.GetString("FilterExcludedInfo", resourceCulture);
            }
        }
        
        public static string FilterMoveToLabel {
            get {
                return ResourceManager.GetString("FilterMoveToLabel", resourceCulture);
            }
        }
        
        public static string FilterName {
            get {
                return ResourceManager.GetString("FilterName", resourceCulture);
            }
        }
        
        public static string FinanceCommand {
            get {
                return ResourceManager.GetString("FinanceCommand", resourceCulture);
            }
        }
        
        public static string FinanceMenu {
            get {
                return ResourceManager.GetString("FinanceMenu", resourceCulture);
            }
        }
        
        public static string FinanceMenuURL {
            get {
                return ResourceManager.GetString("FinanceMenuURL", resourceCulture);
            }
        }
        
        public static string FindInTopWindowCommand {
            get {
                return ResourceManager.GetString("FindInTopWindowCommand", resourceCulture);
            }
        }
        
        public static string FindLeadIn {
            get {
                return ResourceManager.GetString("FindLeadIn", resourceCulture);
            }
        }
        
        public static string FindSimilarPages {
            get {
                return ResourceManager.GetString("FindSimilarPages", resourceCulture);
            }
        }
        
        public static string FirstName {
            get {
                return ResourceManager.GetString("FirstName", resourceCulture);
            }
        }
        
        public static string FlashNewerVersionCaption {
            get {
                return ResourceManager.GetString("FlashNewerVersionCaption", resourceCulture);
            }
        }
        
        public static string FlashNewerVersionMessage {
            get {
                return ResourceManager.GetString("FlashNewerVersionMessage", resourceCulture);
            }
        }
        
        public static string FlashNotInstalledCaption {
            get {
                return ResourceManager.GetString("FlashNotInstalledCaption", resourceCulture);
            }
        }
        
        public static string FlashNotInstalledMessage {
            get {
                return ResourceManager.GetString("FlashNotInstalledMessage", resourceCulture);
            }
        }
        
        public static string FlashSettings {
            get {
                return ResourceManager.GetString("FlashSettings", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon FolderClosedIcon {
            get {
                object obj = ResourceManager.GetObject("FolderClosedIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static System.Drawing.Icon FolderOpenIcon {
            get {
                object obj = ResourceManager.GetObject("FolderOpenIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string FollowQuavaVexOnTwitterCommand {
            get {
                return ResourceManager.GetString("FollowQuavaVexOnTwitterCommand", resourceCulture);
            }
        }
        
        public static string FollowQuavaVexOnTwitterURL {
            get {
                return ResourceManager.GetString("FollowQuavaVexOnTwitterURL", resourceCulture);
            }
        }
        
        public static string FontAndText {
            get {
                return ResourceManager.GetString("FontAndText", resourceCulture);
            }
        }
        
        public static string FoodCommand {
            get {
                return ResourceManager.GetString("FoodCommand", resourceCulture);
            }
        }
        
        public static string FoodMenuURL {
            get {
                return ResourceManager.GetString("FoodMenuURL", resourceCulture);
            }
        }
        
        public static string FootballCommand {
            get {
                return ResourceManager.GetString("FootballCommand", resourceCulture);
            }
        }
        
        public static string FootballURL {
            get {
                return ResourceManager.GetString("FootballURL", resourceCulture);
            }
        }
        
        public static string For {
            get {
                return ResourceManager.GetString("For", resourceCulture);
            }
        }
        
        public static string ForgetAllWindowsSizesAndPositions {
            get {
                return ResourceManager.GetString("ForgetAllWindowsSizesAndPositions", resourceCulture);
            }
        }
        
        public static string ForgetWindowSizeAndPositionCommand {
            get {
                return ResourceManager.GetString("ForgetWindowSizeAndPositionCommand", resourceCulture);
            }
        }
        
        public static string ForUsernameFormat {
            get {
                return ResourceManager.GetString("ForUsernameFormat", resourceCulture);
            }
        }
        
        public static string Forward {
            get {
                return ResourceManager.GetString("Forward", resourceCulture);
            }
        }
        
        public static string ForwardedMailCcFormat {
            get {
                return ResourceManager.GetString("ForwardedMailCcFormat", resourceCulture);
            }
        }
        
        public static string ForwardedMailFromFormat {
            get {
                return ResourceManager.GetString("ForwardedMailFromFormat", resourceCulture);
            }
        }
        
        public static string ForwardedMailReplyToFormat {
            get {
                return ResourceManager.GetString("ForwardedMailReplyToFormat", resourceCulture);
            }
        }
        
        public static string ForwardedMailSentFormat {
            get {
                return ResourceManager.GetString("ForwardedMailSentFormat", resourceCulture);
            }
        }
        
        public static string ForwardedMailSubjectFormat {
            get {
                return ResourceManager.GetString("ForwardedMailSubjectFormat", resourceCulture);
            }
        }
        
        public static string ForwardedMailToFormat {
            get {
                return ResourceManager.GetString("ForwardedMailToFormat", resourceCulture);
            }
        }
        
        public static string ForwardedSubjectStringPrefix {
            get {
                return ResourceManager.GetString("ForwardedSubjectStringPrefix", resourceCulture);
            }
        }
        
        public static string FourHundredPercentZoomCommand {
            get {
                return ResourceManager.GetString("FourHundredPercentZoomCommand", resourceCulture);
            }
        }
        
        public static string FreeScanCommand {
            get {
                return ResourceManager.GetString("FreeScanCommand", resourceCulture);
            }
        }
        
        public static string FreeScanToolbarCommand {
            get {
                return ResourceManager.GetString("FreeScanToolbarCommand", resourceCulture);
            }
        }
        
        public static string From {
            get {
                return ResourceManager.GetString("From", resourceCulture);
            }
        }
        
        public static string FullMailHeaderGetError {
            get {
                return ResourceManager.GetString("FullMailHeaderGetError", resourceCulture);
            }
        }
        
        public static string FullMailHeaderText {
            get {
                return ResourceManager.GetString("FullMailHeaderText", resourceCulture);
            }
        }
        
        public static string FullMailHeaderTitle {
            get {
                return ResourceManager.GetString("FullMailHeaderTitle", resourceCulture);
            }
        }
        
        public static string FullView {
            get {
                return ResourceManager.GetString("FullView", resourceCulture);
            }
        }
        
        public static string GamingMenu {
            get {
                return ResourceManager.GetString("GamingMenu", resourceCulture);
            }
        }
        
        public static string GeneralConfirmDownload {
            get {
                return ResourceManager.GetString("GeneralConfirmDownload", resourceCulture);
            }
        }
        
        public static string GeneralSettingsBackgrounds {
            get {
                return ResourceManager.GetString("GeneralSettingsBackgrounds", resourceCulture);
            }
        }
        
        public static string GeneralSettingsBackgroundSettingsCategory {
            get {
                return ResourceManager.GetString("GeneralSettingsBackgroundSettingsCategory", resourceCulture);
            }
        }
        
        public static string GeneralSettingsBackgroundSettingsHeader {
            get {
                return ResourceManager.GetString("GeneralSettingsBackgroundSettingsHeader", resourceCulture);
            }
        }
        
        public static string GeneralSettingsBackgroundSettingsSearchHint {
            get {
                return ResourceManager.GetString("GeneralSettingsBackgroundSettingsSearchHint", resourceCulture);
            }
        }
        
        public static string GeneralSettingsBackgroundSettingsSubHeader {
            get {
                return ResourceManager.GetString("GeneralSettingsBackgroundSettingsSubHeader", resourceCulture);
            }
        }
        
        public static string GeneralSettingsMain {
            get {
                return ResourceManager.GetString("GeneralSettingsMain", resourceCulture);
            }
        }
        
        public static string GeneralSettingsMoreSettings {
            get {
                return ResourceManager.GetString("GeneralSettingsMoreSettings", resourceCulture);
            }
        }
        
        public static string GeneralSettingsMyData {
            get {
                return ResourceManager.GetString("GeneralSettingsMyData", resourceCulture);
            }
        }
        
        public static string GeneralSettingsOpenLanravexOnBoot {
            get {
                return ResourceManager.GetString("GeneralSettingsOpenLanravexOnBoot", resourceCulture);
            }
        }
        
        public static string GeneralSettingsOpenAtSignon {
            get {
                return ResourceManager.GetString("GeneralSettingsOpenAtSignon", resourceCulture);
            }
        }
        
        public static string GeneralSettingsOpenMailOnStartup {
            get {
                return ResourceManager.GetString("GeneralSettingsOpenMailOnStartup", resourceCulture);
            }
        }
        
        public static string GeneralSettingsOpenUrlOnStartup {
            get {
                return ResourceManager.GetString("GeneralSettingsOpenUrlOnStartup", resourceCulture);
            }
        }
        
        public static string GeneralSettingsSettingsA_Z {
            get {
                return ResourceManager.GetString("GeneralSettingsSettingsA_Z", resourceCulture);
            }
        }
        
        public static string GeneralSettingsSounds {
            get {
                return ResourceManager.GetString("GeneralSettingsSounds", resourceCulture);
            }
        }
        
        public static string GeneralSettingsStartup {
            get {
                return ResourceManager.GetString("GeneralSettingsStartup", resourceCulture);
            }
        }
        
        public static string GeneralSettingsToolbar {
            get {
                return ResourceManager.GetString("GeneralSettingsToolbar", resourceCulture);
            }
        }
        
        public static string GeneralSettingsWindoid {
            get {
                return ResourceManager.GetString("GeneralSettingsWindoid", resourceCulture);
            }
        }
        
        public static string GeneralSettingsWindoidDefaultOn {
            get {
                return ResourceManager.GetString("GeneralSettingsWindoidDefaultOn", resourceCulture);
            }
        }
        
        public static string GigaBytesStringFormat {
            get {
                return ResourceManager.GetString("GigaBytesStringFormat", resourceCulture);
            }
        }
        
        public static string GolfCommand {
            get {
                return ResourceManager.GetString("GolfCommand", resourceCulture);
            }
        }
        
        public static string GolfURL {
            get {
                return ResourceManager.GetString("GolfURL", resourceCulture);
            }
        }
        
        public static string GoodbyeSoundCategory {
            get {
                return ResourceManager.GetString("GoodbyeSoundCategory", resourceCulture);
            }
        }
        
        public static string GoToKeywordCommand {
            get {
                return ResourceManager.GetString("GoToKeywordCommand", resourceCulture);
            }
        }
        
        public static string GoToTabRootMenu {
            get {
                return ResourceManager.GetString("GoToTabRootMenu", resourceCulture);
            }
        }
        
        public static string Group {
            get {
                return ResourceManager.GetString("Group", resourceCulture);
            }
        }
        
        public static string GroupAllTabsCommand {
            get {
                return ResourceManager.GetString("GroupAllTabsCommand", resourceCulture);
            }
        }
        
        public static string GroupOptions {
            get {
                return ResourceManager.GetString("GroupOptions", resourceCulture);
            }
        }
        
        public static string Groups {
            get {
                return ResourceManager.GetString("Groups", resourceCulture);
            }
        }
        
        public static string HealthCommand {
            get {
                return ResourceManager.GetString("HealthCommand", resourceCulture);
            }
        }
        
        public static string HealthMenuURL {
            get {
                return ResourceManager.GetString("HealthMenuURL", resourceCulture);
            }
        }
        
        public static string HealthyLivingCommand {
            get {
                return ResourceManager.GetString("HealthyLivingCommand", resourceCulture);
            }
        }
        
        public static string HealthyLivingURL {
            get {
                return ResourceManager.GetString("HealthyLivingURL", resourceCulture);
            }
        }
        
        public static string Help {
            get {
                return ResourceManager.GetString("Help", resourceCulture);
            }
        }
        
        public static string HelpMenu {
            get {
                return ResourceManager.GetString("HelpMenu", resourceCulture);
            }
        }
        
        public static string HelpMenuCreateShortcut {
            get {
                return ResourceManager.GetString("HelpMenuCreateShortcut", resourceCulture);
            }
        }
        
        public static string HelpMenuFavoritesHelpURL {
            get {
                return ResourceManager.GetString("HelpMenuFavoritesHelpURL", resourceCulture);
            }
        }
        
        public static string HelpMenuHelpURL {
            get {
                return ResourceManager.GetString("HelpMenuHelpURL", resourceCulture);
            }
        }
        
        public static string HelpMenuOnBrowser {
            get {
                return ResourceManager.GetString("HelpMenuOnBrowser", resourceCulture);
            }
        }
        
        public static string HelpMenuOnExportImport {
            get {
                return ResourceManager.GetString("HelpMenuOnExportImport", resourceCulture);
            }
        }
        
        public static string HelpOnLanravexFavoritesCommand {
            get {
                return ResourceManager.GetString("HelpOnLanravexFavoritesCommand", resourceCulture);
            }
        }
        
        public static string HelpOnBrowser {
            get {
                return ResourceManager.GetString("HelpOnBrowser", resourceCulture);
            }
        }
        
        public static string HelpOnExportImport {
            get {
                return ResourceManager.GetString("HelpOnExportImport", resourceCulture);
            }
        }
        
        public static string HelpURL {
            get {
                return ResourceManager.GetString("HelpURL", resourceCulture);
            }
        }
        
        public static string HideFolderList {
            get {
                return ResourceManager.GetString("HideFolderList", resourceCulture);
            }
        }
        
        public static string Hint {
            get {
                return ResourceManager.GetString("Hint", resourceCulture);
            }
        }
        
        public static string hoBrowserSettingHideTabBrowserSettingShowTabBarForOneTab {
            get {
                return ResourceManager.GetString("hoBrowserSettingHideTabBrowserSettingShowTabBarForOneTab", resourceCulture);
            }
        }
        
        public static string HomeLink {
            get {
                return ResourceManager.GetString("HomeLink", resourceCulture);
            }
        }
        
        public static string HomePage {
            get {
                return ResourceManager.GetString("HomePage", resourceCulture);
            }
        }
        
        public static string HoroscopesCommand {
            get {
                return ResourceManager.GetString("HoroscopesCommand", resourceCulture);
            }
        }
        
        public static string HoroscopesMenuURL {
            get {
                return ResourceManager.GetString("HoroscopesMenuURL", resourceCulture);
            }
        }
        
        public static string HuffingtonPostCommand {
            get {
                return ResourceManager.GetString("HuffingtonPostCommand", resourceCulture);
            }
        }
        
        public static string HuffingtonpostMenuURL {
            get {
                return ResourceManager.GetString("HuffingtonpostMenuURL", resourceCulture);
            }
        }
        
        public static string HuffingtonPostSportsCommand {
            get {
                return ResourceManager.GetString("HuffingtonPostSportsCommand", resourceCulture);
            }
        }
        
        public static string HuffingtonPostSportsURL {
            get {
                return ResourceManager.GetString("HuffingtonPostSportsURL", resourceCulture);
            }
        }
        
        public static string IfYouDontKnowWhoSentYouThisMessageWarning {
            get {
                return ResourceManager.GetString("IfYouDontKnowWhoSentYouThisMessageWarning", resourceCulture);
            }
        }
        
        public static string IgnoreMail {
            get {
                return ResourceManager.GetString("IgnoreMail", resourceCulture);
            }
        }
        
        public static string ImageContext110Percent {
            get {
                return ResourceManager.GetString("ImageContext110Percent", resourceCulture);
            }
        }
        
        public static string ImageContext125Percent {
            get {
                return ResourceManager.GetString("ImageContext125Percent", resourceCulture);
            }
        }
        
        public static string ImageContext150Percent {
            get {
                return ResourceManager.GetString("ImageContext150Percent", resourceCulture);
            }
        }
        
        public static string ImageContext50Percent {
            get {
                return ResourceManager.GetString("ImageContext50Percent", resourceCulture);
            }
        }
        
        public static string ImageContext75Percent {
            get {
                return ResourceManager.GetString("ImageContext75Percent", resourceCulture);
            }
        }
        
        public static string ImageContext90Percent {
            get {
                return ResourceManager.GetString("ImageContext90Percent", resourceCulture);
            }
        }
        
        public static string ImageContextFitToWindow {
            get {
                return ResourceManager.GetString("ImageContextFitToWindow", resourceCulture);
            }
        }
        
        public static string ImageContextFullSize {
            get {
                return ResourceManager.GetString("ImageContextFullSize", resourceCulture);
            }
        }
        
        public static string ImageContextResizeImage {
            get {
                return ResourceManager.GetString("ImageContextResizeImage", resourceCulture);
            }
        }
        
        public static string ImageFiles {
            get {
                return ResourceManager.GetString("ImageFiles", resourceCulture);
            }
        }
        
        public static string ImportantNoticeText {
            get {
                return ResourceManager.GetString("ImportantNoticeText", resourceCulture);
            }
        }
        
        public static string ImportBookmarksLabel {
            get {
                return ResourceManager.GetString("ImportBookmarksLabel", resourceCulture);
            }
        }
        
        public static string ImportedPfcFolder {
            get {
                return ResourceManager.GetString("ImportedPfcFolder", resourceCulture);
            }
        }
        
        public static string ImportEndedMessage {
            get {
                return ResourceManager.GetString("ImportEndedMessage", resourceCulture);
            }
        }
        
        public static string ImportEndedTitle {
            get {
                return ResourceManager.GetString("ImportEndedTitle", resourceCulture);
            }
        }
        
        public static string ImportFromBrowsersHeader {
            get {
                return ResourceManager.GetString("ImportFromBrowsersHeader", resourceCulture);
            }
        }
        
        public static string ImportFromLabel {
            get {
                return ResourceManager.GetString("ImportFromLabel", resourceCulture);
            }
        }
        
        public static string ImportInProgressMessage {
            get {
                return ResourceManager.GetString("ImportInProgressMessage", resourceCulture);
            }
        }
        
        public static string ImportInProgressTitle {
            get {
                return ResourceManager.GetString("ImportInProgressTitle", resourceCulture);
            }
        }
        
        public static string ImportNowLabel {
            get {
                return ResourceManager.GetString("ImportNowLabel", resourceCulture);
            }
        }
        
        public static string ImportPasswordsFromBrowsers {
            get {
                return ResourceManager.GetString("ImportPasswordsFromBrowsers", resourceCulture);
            }
        }
        
        public static string ImportPutOff {
            get {
                return ResourceManager.GetString("ImportPutOff", resourceCulture);
            }
        }
        
        public static string ImportSavedPasswordsLabel {
            get {
                return ResourceManager.GetString("ImportSavedPasswordsLabel", resourceCulture);
            }
        }
        
        public static string ImportSuccessFilesMessage {
            get {
                return ResourceManager.GetString("ImportSuccessFilesMessage", resourceCulture);
            }
        }
        
        public static string ImPrivacyControlsCommand {
            get {
                return ResourceManager.GetString("ImPrivacyControlsCommand", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap Inbox {
            get {
                object obj = ResourceManager.GetObject("Inbox", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string InboxMailFolder {
            get {
                return ResourceManager.GetString("InboxMailFolder", resourceCulture);
            }
        }
        
        public static string InboxMailTabLabelFormatString {
            get {
                return ResourceManager.GetString("InboxMailTabLabelFormatString", resourceCulture);
            }
        }
        
        public static string IncomingSavedMailCommand {
            get {
                return ResourceManager.GetString("IncomingSavedMailCommand", resourceCulture);
            }
        }
        
        public static string InLabel {
            get {
                return ResourceManager.GetString("InLabel", resourceCulture);
            }
        }
        
        public static string InputBoxDefaultPrompt {
            get {
                return ResourceManager.GetString("InputBoxDefaultPrompt", resourceCulture);
            }
        }
        
        public static string InputBoxTitle {
            get {
                return ResourceManager.GetString("InputBoxTitle", resourceCulture);
            }
        }
        
        public static string InsertImage {
            get {
                return ResourceManager.GetString("InsertImage", resourceCulture);
            }
        }
        
        public static string InsertTabInMail {
            get {
                return ResourceManager.GetString("InsertTabInMail", resourceCulture);
            }
        }
        
        public static string InstallFlash {
            get {
                return ResourceManager.GetString("InstallFlash", resourceCulture);
            }
        }
        
        public static string InstallFlashMenuURL {
            get {
                return ResourceManager.GetString("InstallFlashMenuURL", resourceCulture);
            }
        }
        
        public static string InstallNow {
            get {
                return ResourceManager.GetString("InstallNow", resourceCulture);
            }
        }
        
        public static string InvalidEmailAddressInBccError {
            get {
                return ResourceManager.GetString("InvalidEmailAddressInBccError", resourceCulture);
            }
        }
        
        public static string InvalidEmailAddressInCcError {
            get {
                return ResourceManager.GetString("InvalidEmailAddressInCcError", resourceCulture);
            }
        }
        
        public static string InvalidEmailAddressInToError {
            get {
                return ResourceManager.GetString("InvalidEmailAddressInToError", resourceCulture);
            }
        }
        
        public static string JobsCommand {
            get {
                return ResourceManager.GetString("JobsCommand", resourceCulture);
            }
        }
        
        public static string JobsMenuURL {
            get {
                return ResourceManager.GetString("JobsMenuURL", resourceCulture);
            }
        }
        
        public static string JoystiqCommand {
            get {
                return ResourceManager.GetString("JoystiqCommand", resourceCulture);
            }
        }
        
        public static string JoystiqMenuURL {
            get {
                return ResourceManager.GetString("JoystiqMenuURL", resourceCulture);
            }
        }
        
        public static string JumpListClosedBrowsers {
            get {
                return ResourceManager.GetString("JumpListClosedBrowsers", resourceCulture);
            }
        }
        
        public static string JumpListNewBrowser {
            get {
                return ResourceManager.GetString("JumpListNewBrowser", resourceCulture);
            }
        }
        
        public static string JumpListRecentFavs {
            get {
                return ResourceManager.GetString("JumpListRecentFavs", resourceCulture);
            }
        }
        
        public static string JumpListTasksHeader {
            get {
                return ResourceManager.GetString("JumpListTasksHeader", resourceCulture);
            }
        }
        
        public static string JwsDefaultErrorMessage {
            get {
                return ResourceManager.GetString("JwsDefaultErrorMessage", resourceCulture);
            }
        }
        
        public static string JwsErrorCodes {
            get {
                return ResourceManager.GetString("JwsErrorCodes", resourceCulture);
            }
        }
        
        public static string JwsErrorMessageMoreInfo {
            get {
                return ResourceManager.GetString("JwsErrorMessageMoreInfo", resourceCulture);
            }
        }
        
        public static string JwsNumberedErrorMessages {
            get {
                return ResourceManager.GetString("JwsNumberedErrorMessages", resourceCulture);
            }
        }
        
        public static string JwsWindowsException {
            get {
                return ResourceManager.GetString("JwsWindowsException", resourceCulture);
            }
        }
        
        public static string KeepAsNew {
            get {
                return ResourceManager.GetString("KeepAsNew", resourceCulture);
            }
        }
        
        public static string KeyInformationWillBePrinted {
            get {
                return ResourceManager.GetString("KeyInformationWillBePrinted", resourceCulture);
            }
        }
        
        public static string KeywordDialogGoButton {
            get {
                return ResourceManager.GetString("KeywordDialogGoButton", resourceCulture);
            }
        }
        
        public static string KeywordDialogInstructions {
            get {
                return ResourceManager.GetString("KeywordDialogInstructions", resourceCulture);
            }
        }
        
        public static string KeywordMenu {
            get {
                return ResourceManager.GetString("KeywordMenu", resourceCulture);
            }
        }
        
        public static string KeywordWindowCobrand {
            get {
                return ResourceManager.GetString("KeywordWindowCobrand", resourceCulture);
            }
        }
        
        public static string KiloBytesStringFormat {
            get {
                return ResourceManager.GetString("KiloBytesStringFormat", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap KnownFile {
            get {
                object obj = ResourceManager.GetObject("KnownFile", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap KnownImage {
            get {
                object obj = ResourceManager.GetObject("KnownImage", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap KnownImageAndFile {
            get {
                object obj = ResourceManager.GetObject("KnownImageAndFile", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
