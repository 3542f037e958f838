namespace QuavaVex.Properties {
    public partial class Resources {

        public static string SearchNewTab {
            get {
                return ResourceManager.GetString("SearchNewTab", resourceCulture);
            }
        }
        
        public static string SearchTheWeb {
            get {
                return ResourceManager.GetString("SearchTheWeb", resourceCulture);
            }
        }
        
        public static string SecureConnection {
            get {
                return ResourceManager.GetString("SecureConnection", resourceCulture);
            }
        }
        
        public static string SelectADate {
            get {
                return ResourceManager.GetString("SelectADate", resourceCulture);
            }
        }
        
        public static string SelectAllCommand {
            get {
                return ResourceManager.GetString("SelectAllCommand", resourceCulture);
            }
        }
        
        public static string SelectedContacts {
            get {
                return ResourceManager.GetString("SelectedContacts", resourceCulture);
            }
        }
        
        public static string SelectFolderText {
            get {
                return ResourceManager.GetString("SelectFolderText", resourceCulture);
            }
        }
        
        public static string SelectFootprintsToClearCommand {
            get {
                return ResourceManager.GetString("SelectFootprintsToClearCommand", resourceCulture);
            }
        }
        
        public static string SelectFromContactListAndAddToCategory {
            get {
                return ResourceManager.GetString("SelectFromContactListAndAddToCategory", resourceCulture);
            }
        }
        
        public static string SelectFromContactListAndAddToGroup {
            get {
                return ResourceManager.GetString("SelectFromContactListAndAddToGroup", resourceCulture);
            }
        }

        public static string SelectIconEnterLabelLabel {
            get {
                return ResourceManager.GetString("SelectIconEnterLabelLabel", resourceCulture);
            }
        }
        
        public static string SelectIconHeader {
            get {
                return ResourceManager.GetString("SelectIconHeader", resourceCulture);
            }
        }
        
        public static string SelectIconSelectedIconLabel {
            get {
                return ResourceManager.GetString("SelectIconSelectedIconLabel", resourceCulture);
            }
        }
        
        public static string SelectIconSubHeader {
            get {
                return ResourceManager.GetString("SelectIconSubHeader", resourceCulture);
            }
        }
        
        public static string SelectIconTitle {
            get {
                return ResourceManager.GetString("SelectIconTitle", resourceCulture);
            }
        }
        
        public static string SelectTheNumberOfContacts {
            get {
                return ResourceManager.GetString("SelectTheNumberOfContacts", resourceCulture);
            }
        }
        
        public static string Send {
            get {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        public static string SendAll {
            get {
                return ResourceManager.GetString("SendAll", resourceCulture);
            }
        }
        
        public static string Sender {
            get {
                return ResourceManager.GetString("Sender", resourceCulture);
            }
        }
        
        public static string SendInMail {
            get {
                return ResourceManager.GetString("SendInMail", resourceCulture);
            }
        }
        
        public static string SendInstantMessageCommand {
            get {
                return ResourceManager.GetString("SendInstantMessageCommand", resourceCulture);
            }
        }
        
        public static string SendLater {
            get {
                return ResourceManager.GetString("SendLater", resourceCulture);
            }
        }
        
        public static string SendLaterMessageStringFormat {
            get {
                return ResourceManager.GetString("SendLaterMessageStringFormat", resourceCulture);
            }
        }
        
        public static string SendLaterWindowTitle {
            get {
                return ResourceManager.GetString("SendLaterWindowTitle", resourceCulture);
            }
        }
        
        public static string SendMailBcc {
            get {
                return ResourceManager.GetString("SendMailBcc", resourceCulture);
            }
        }
        
        public static string SendMailCc {
            get {
                return ResourceManager.GetString("SendMailCc", resourceCulture);
            }
        }
        
        public static string SendMailLabel {
            get {
                return ResourceManager.GetString("SendMailLabel", resourceCulture);
            }
        }
        
        public static string SendMailTo {
            get {
                return ResourceManager.GetString("SendMailTo", resourceCulture);
            }
        }
        
        public static string SendNow {
            get {
                return ResourceManager.GetString("SendNow", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap SentFolder {
            get {
                object obj = ResourceManager.GetObject("SentFolder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string SentMailCommand {
            get {
                return ResourceManager.GetString("SentMailCommand", resourceCulture);
            }
        }
        
        public static string SentMailFolder {
            get {
                return ResourceManager.GetString("SentMailFolder", resourceCulture);
            }
        }
        
        public static string SentMailTabLabel {
            get {
                return ResourceManager.GetString("SentMailTabLabel", resourceCulture);
            }
        }
        
        public static string ServicesMenu {
            get {
                return ResourceManager.GetString("ServicesMenu", resourceCulture);
            }
        }

        public static string SetAwayMessageCommand {
            get {
                return ResourceManager.GetString("SetAwayMessageCommand", resourceCulture);
            }
        }
        
        public static string SetAwayMessageURL {
            get {
                return ResourceManager.GetString("SetAwayMessageURL", resourceCulture);
            }
        }
        
        public static string SetMailAwayMessage {
            get {
                return ResourceManager.GetString("SetMailAwayMessage", resourceCulture);
            }
        }
        
        public static string SetMailSignaturesCommand {
            get {
                return ResourceManager.GetString("SetMailSignaturesCommand", resourceCulture);
            }
        }
        
        public static string SetMailSignaturesURL {
            get {
                return ResourceManager.GetString("SetMailSignaturesURL", resourceCulture);
            }
        }
        
        public static string SettingResetToolbar {
            get {
                return ResourceManager.GetString("SettingResetToolbar", resourceCulture);
            }
        }
        
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        public static string SettingsA_ZUrl {
            get {
                return ResourceManager.GetString("SettingsA_ZUrl", resourceCulture);
            }
        }
        
        public static string SettingsButtonLabel {
            get {
                return ResourceManager.GetString("SettingsButtonLabel", resourceCulture);
            }
        }
        
        public static string SettingsCommand {
            get {
                return ResourceManager.GetString("SettingsCommand", resourceCulture);
            }
        }
        
        public static string SettingsKeywordFormat {
            get {
                return ResourceManager.GetString("SettingsKeywordFormat", resourceCulture);
            }
        }
        
        public static string SettingsPageNames {
            get {
                return ResourceManager.GetString("SettingsPageNames", resourceCulture);
            }
        }
        
        public static string SettingsUSPageNames {
            get {
                return ResourceManager.GetString("SettingsUSPageNames", resourceCulture);
            }
        }
        
        public static string SettingsWindowTitleFormat {
            get {
                return ResourceManager.GetString("SettingsWindowTitleFormat", resourceCulture);
            }
        }

        public static string SetupAutomaticLanravexCommand {
            get {
                return ResourceManager.GetString("SetupAutomaticLanravexCommand", resourceCulture);
            }
        }
        
        public static string SetUpSignatures {
            get {
                return ResourceManager.GetString("SetUpSignatures", resourceCulture);
            }
        }
        
        public static string SeventyFivePercentZoomCommand {
            get {
                return ResourceManager.GetString("SeventyFivePercentZoomCommand", resourceCulture);
            }
        }
        
        public static string ShareAllOff {
            get {
                return ResourceManager.GetString("ShareAllOff", resourceCulture);
            }
        }
        
        public static string ShareAllOn {
            get {
                return ResourceManager.GetString("ShareAllOn", resourceCulture);
            }
        }
        
        public static string ShareFromRecentPages {
            get {
                return ResourceManager.GetString("ShareFromRecentPages", resourceCulture);
            }
        }
        
        public static string ShareWithFacebook {
            get {
                return ResourceManager.GetString("ShareWithFacebook", resourceCulture);
            }
        }
        
        public static string ShareWithLinkedin {
            get {
                return ResourceManager.GetString("ShareWithLinkedin", resourceCulture);
            }
        }
        
        public static string ShareWithPinterest {
            get {
                return ResourceManager.GetString("ShareWithPinterest", resourceCulture);
            }
        }
        
        public static string ShareWithReddit {
            get {
                return ResourceManager.GetString("ShareWithReddit", resourceCulture);
            }
        }
        
        public static string ShareWithTwitter {
            get {
                return ResourceManager.GetString("ShareWithTwitter", resourceCulture);
            }
        }
        
        public static string ShoutCastCommand {
            get {
                return ResourceManager.GetString("ShoutCastCommand", resourceCulture);
            }
        }
        
        public static string ShoutcastMenuURL {
            get {
                return ResourceManager.GetString("ShoutcastMenuURL", resourceCulture);
            }
        }
        
        public static string ShowFolderList {
            get {
                return ResourceManager.GetString("ShowFolderList", resourceCulture);
            }
        }
        
        public static string ShowImagesAndEnableLinks {
            get {
                return ResourceManager.GetString("ShowImagesAndEnableLinks", resourceCulture);
            }
        }
        
        public static string ShowSpamSettings {
            get {
                return ResourceManager.GetString("ShowSpamSettings", resourceCulture);
            }
        }
        
        public static string ShowTimeForMailReceivedToday {
            get {
                return ResourceManager.GetString("ShowTimeForMailReceivedToday", resourceCulture);
            }
        }
        
        public static string SignatureEditorHelp {
            get {
                return ResourceManager.GetString("SignatureEditorHelp", resourceCulture);
            }
        }
        
        public static string Signatures {
            get {
                return ResourceManager.GetString("Signatures", resourceCulture);
            }
        }
        
        public static string SignatureSetting_AddNewSignature {
            get {
                return ResourceManager.GetString("SignatureSetting_AddNewSignature", resourceCulture);
            }
        }
        
        public static string SignatureSetting_AreYouSureYouWantToDeleteSelectedSignature {
            get {
                return ResourceManager.GetString("SignatureSetting_AreYouSureYouWantToDeleteSelectedSignature", resourceCulture);
            }
        }
        
        public static string SignatureSetting_DefaultSignature {
            get {
                return ResourceManager.GetString("SignatureSetting_DefaultSignature", resourceCulture);
            }
        }
        
        public static string SignatureSetting_DefaultSignatureNameFormat {
            get {
                return ResourceManager.GetString("SignatureSetting_DefaultSignatureNameFormat", resourceCulture);
            }
        }
        
        public static string SignatureSetting_DefaultSignatureToggle {
            get {
                return ResourceManager.GetString("SignatureSetting_DefaultSignatureToggle", resourceCulture);
            }
        }
        
        public static string SignatureSetting_DeleteSignature {
            get {
                return ResourceManager.GetString("SignatureSetting_DeleteSignature", resourceCulture);
            }
        }
        
        public static string SignatureSetting_DoYouWantToSaveChangesMadeToSignatureFormat {
            get {
                return ResourceManager.GetString("SignatureSetting_DoYouWantToSaveChangesMadeToSignatureFormat", resourceCulture);
            }
        }
        
        public static string SignatureSetting_PleaseEnterUniqueSignatureName {
            get {
                return ResourceManager.GetString("SignatureSetting_PleaseEnterUniqueSignatureName", resourceCulture);
            }
        }
        
        public static string SignatureSetting_Signature {
            get {
                return ResourceManager.GetString("SignatureSetting_Signature", resourceCulture);
            }
        }
        
        public static string SignatureSetting_SignatureName {
            get {
                return ResourceManager.GetString("SignatureSetting_SignatureName", resourceCulture);
            }
        }
        
        public static string SignatureSetting_Signatures {
            get {
                return ResourceManager.GetString("SignatureSetting_Signatures", resourceCulture);
            }
        }
        
        public static string SignaturesLoadError {
            get {
                return ResourceManager.GetString("SignaturesLoadError", resourceCulture);
            }
        }
        
        public static string SignOffCommand {
            get {
                return ResourceManager.GetString("SignOffCommand", resourceCulture);
            }
        }
        
        public static string SignOffMenu {
            get {
                return ResourceManager.GetString("SignOffMenu", resourceCulture);
            }
        }
        
        public static string SignOn {
            get {
                return ResourceManager.GetString("SignOn", resourceCulture);
            }
        }
        
        public static string SignonAccessibilityEnterScreenName {
            get {
                return ResourceManager.GetString("SignonAccessibilityEnterScreenName", resourceCulture);
            }
        }
        
        public static string SignonAuto {
            get {
                return ResourceManager.GetString("SignonAuto", resourceCulture);
            }
        }
        
        public static string SignonAutoToolTip {
            get {
                return ResourceManager.GetString("SignonAutoToolTip", resourceCulture);
            }
        }
        
        public static string SignonContinueLabel {
            get {
                return ResourceManager.GetString("SignonContinueLabel", resourceCulture);
            }
        }
        
        public static string SignonHelp {
            get {
                return ResourceManager.GetString("SignonHelp", resourceCulture);
            }
        }
        
        public static string SignOnHelpURL {
            get {
                return ResourceManager.GetString("SignOnHelpURL", resourceCulture);
            }
        }
        
        public static string SignOnMenu {
            get {
                return ResourceManager.GetString("SignOnMenu", resourceCulture);
            }
        }
        
        public static string SignonName {
            get {
                return ResourceManager.GetString("SignonName", resourceCulture);
            }
        }
        
        public static string SignonSaveCredentials {
            get {
                return ResourceManager.GetString("SignonSaveCredentials", resourceCulture);
            }
        }
        
        public static string SignOnScreenCommand {
            get {
                return ResourceManager.GetString("SignOnScreenCommand", resourceCulture);
            }
        }
        
        public static string SignOnScreenLogo {
            get {
                return ResourceManager.GetString("SignOnScreenLogo", resourceCulture);
            }
        }
        
        public static string SignOnScreenWidth {
            get {
                return ResourceManager.GetString("SignOnScreenWidth", resourceCulture);
            }
        }
        
        public static string Skip {
            get {
                return ResourceManager.GetString("Skip", resourceCulture);
            }
        }
        
        public static string SmallBusinessCommand {
            get {
                return ResourceManager.GetString("SmallBusinessCommand", resourceCulture);
            }
        }
        
        public static string SmallBusinessMenuURL {
            get {
                return ResourceManager.GetString("SmallBusinessMenuURL", resourceCulture);
            }
        }

        public static string SmallerTextSizeCommand {
            get {
                return ResourceManager.GetString("SmallerTextSizeCommand", resourceCulture);
            }
        }
        
        public static string SmallestTextSizeCommand {
            get {
                return ResourceManager.GetString("SmallestTextSizeCommand", resourceCulture);
            }
        }
        
        public static string SomeAddressBookEntriesWereNotUpdated {
            get {
                return ResourceManager.GetString("SomeAddressBookEntriesWereNotUpdated", resourceCulture);
            }
        }
        
        public static string SortBy {
            get {
                return ResourceManager.GetString("SortBy", resourceCulture);
            }
        }
        
        public static string SoundCategoriesFilterAll {
            get {
                return ResourceManager.GetString("SoundCategoriesFilterAll", resourceCulture);
            }
        }
        
        public static string SoundCustomizerApply {
            get {
                return ResourceManager.GetString("SoundCustomizerApply", resourceCulture);
            }
        }
        
        public static string SoundCustomizerFeatured {
            get {
                return ResourceManager.GetString("SoundCustomizerFeatured", resourceCulture);
            }
        }
        
        public static string SoundCustomizerKeywordLabel {
            get {
                return ResourceManager.GetString("SoundCustomizerKeywordLabel", resourceCulture);
            }
        }
        
        public static string SoundCustomizerSelected {
            get {
                return ResourceManager.GetString("SoundCustomizerSelected", resourceCulture);
            }
        }
        
        public static string SoundCustomizerTitle {
            get {
                return ResourceManager.GetString("SoundCustomizerTitle", resourceCulture);
            }
        }
        
        public static string SoundSearchHint {
            get {
                return ResourceManager.GetString("SoundSearchHint", resourceCulture);
            }
        }
        
        public static string SoundSettingsColumnCategory {
            get {
                return ResourceManager.GetString("SoundSettingsColumnCategory", resourceCulture);
            }
        }
        
        public static string SoundSettingsColumnCelebrity {
            get {
                return ResourceManager.GetString("SoundSettingsColumnCelebrity", resourceCulture);
            }
        }
        
        public static string SoundSettingsColumnSound {
            get {
                return ResourceManager.GetString("SoundSettingsColumnSound", resourceCulture);
            }
        }
        
        public static string SoundSettingsCustomizeMySounds {
            get {
                return ResourceManager.GetString("SoundSettingsCustomizeMySounds", resourceCulture);
            }
        }
        
        public static string SoundSettingsDefault {
            get {
                return ResourceManager.GetString("SoundSettingsDefault", resourceCulture);
            }
        }
        
        public static string SoundSettingsDescriptionLabel {
            get {
                return ResourceManager.GetString("SoundSettingsDescriptionLabel", resourceCulture);
            }
        }
        
        public static string SoundSettingsEnableGoodbyeSound {
            get {
                return ResourceManager.GetString("SoundSettingsEnableGoodbyeSound", resourceCulture);
            }
        }
        
        public static string SoundSettingsEnableNewMailSound {
            get {
                return ResourceManager.GetString("SoundSettingsEnableNewMailSound", resourceCulture);
            }
        }
        
        public static string SoundSettingsEnableWelcomeSound {
            get {
                return ResourceManager.GetString("SoundSettingsEnableWelcomeSound", resourceCulture);
            }
        }
        
        public static string SoundSettingsEnableYGMSound {
            get {
                return ResourceManager.GetString("SoundSettingsEnableYGMSound", resourceCulture);
            }
        }
        
        public static string SoundSettingsGoodbye {
            get {
                return ResourceManager.GetString("SoundSettingsGoodbye", resourceCulture);
            }
        }
        
        public static string SoundSettingsHeaderLabel {
            get {
                return ResourceManager.GetString("SoundSettingsHeaderLabel", resourceCulture);
            }
        }
        
        public static string SoundSettingsNewMail {
            get {
                return ResourceManager.GetString("SoundSettingsNewMail", resourceCulture);
            }
        }
        
        public static string SoundSettingsOptions {
            get {
                return ResourceManager.GetString("SoundSettingsOptions", resourceCulture);
            }
        }
        
        public static string SoundSettingsPlayGoodbye {
            get {
                return ResourceManager.GetString("SoundSettingsPlayGoodbye", resourceCulture);
            }
        }
        
        public static string SoundSettingsPlayWelcome {
            get {
                return ResourceManager.GetString("SoundSettingsPlayWelcome", resourceCulture);
            }
        }
        
        public static string SoundSettingsPlayYGM {
            get {
                return ResourceManager.GetString("SoundSettingsPlayYGM", resourceCulture);
            }
        }
        
        public static string SoundSettingsWelcome {
            get {
                return ResourceManager.GetString("SoundSettingsWelcome", resourceCulture);
            }
        }
        
        public static string SoundSettingsYouveGotMail {
            get {
                return ResourceManager.GetString("SoundSettingsYouveGotMail", resourceCulture);
            }
        }
        
        public static string SpamContactAction {
            get {
                return ResourceManager.GetString("SpamContactAction", resourceCulture);
            }
        }
        
        public static string SpamContactAllowedMsg {
            get {
                return ResourceManager.GetString("SpamContactAllowedMsg", resourceCulture);
            }
        }
        
        public static string SpamContactAllowedTitle {
            get {
                return ResourceManager.GetString("SpamContactAllowedTitle", resourceCulture);
            }
        }
        
        public static string SpamControls {
            get {
                return ResourceManager.GetString("SpamControls", resourceCulture);
            }
        }
        
        public static string SpamControlsCommand {
            get {
                return ResourceManager.GetString("SpamControlsCommand", resourceCulture);
            }
        }
        
        public static string SpamControlsCommandJson {
            get {
                return ResourceManager.GetString("SpamControlsCommandJson", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap SpamFolder {
            get {
                object obj = ResourceManager.GetObject("SpamFolder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string SpamFolderCommand {
            get {
                return ResourceManager.GetString("SpamFolderCommand", resourceCulture);
            }
        }
        
        public static string SpamFolderFormatString {
            get {
                return ResourceManager.GetString("SpamFolderFormatString", resourceCulture);
            }
        }
        
        public static string SpamMailFolder {
            get {
                return ResourceManager.GetString("SpamMailFolder", resourceCulture);
            }
        }
        
        public static string SpamRemoveMarkAction {
            get {
                return ResourceManager.GetString("SpamRemoveMarkAction", resourceCulture);
            }
        }
        
        public static string SpamSettingsURL {
            get {
                return ResourceManager.GetString("SpamSettingsURL", resourceCulture);
            }
        }
        
        public static string SpamUserMarkedMsg {
            get {
                return ResourceManager.GetString("SpamUserMarkedMsg", resourceCulture);
            }
        }
        
        public static string SpellCheckButton {
            get {
                return ResourceManager.GetString("SpellCheckButton", resourceCulture);
            }
        }

        public static string SpellCheckNoErrorsFound {
            get {
                return ResourceManager.GetString("SpellCheckNoErrorsFound", resourceCulture);
            }
        }
        
        public static string SpellCheckStopAndSend {
            get {
                return ResourceManager.GetString("SpellCheckStopAndSend", resourceCulture);
            }
        }
        
        public static string SpellCheckWindowHintText {
            get {
                return ResourceManager.GetString("SpellCheckWindowHintText", resourceCulture);
            }
        }
        
        public static string SpellingCheckTopLabel {
            get {
                return ResourceManager.GetString("SpellingCheckTopLabel", resourceCulture);
            }
        }

        public static string SpellingQuestionable {
            get {
                return ResourceManager.GetString("SpellingQuestionable", resourceCulture);
            }
        }
        
        public static string SpellingSuggestionsLabel {
            get {
                return ResourceManager.GetString("SpellingSuggestionsLabel", resourceCulture);
            }
        }
        
        public static string SplashScreenImage {
            get {
                return ResourceManager.GetString("SplashScreenImage", resourceCulture);
            }
        }
        
        public static string SportsCommand {
            get {
                return ResourceManager.GetString("SportsCommand", resourceCulture);
            }
        }
        
        public static string SportsMenuURL {
            get {
                return ResourceManager.GetString("SportsMenuURL", resourceCulture);
            }
        }
        
        public static string SportsTopMenuCommand {
            get {
                return ResourceManager.GetString("SportsTopMenuCommand", resourceCulture);
            }
        }
        
        public static string SpouseName {
            get {
                return ResourceManager.GetString("SpouseName", resourceCulture);
            }
        }

        public static string StartupSettingsCommand {
            get {
                return ResourceManager.GetString("StartupSettingsCommand", resourceCulture);
            }
        }
        
        public static string State {
            get {
                return ResourceManager.GetString("State", resourceCulture);
            }
        }
        
        public static string StaticCareIcon {
            get {
                return ResourceManager.GetString("StaticCareIcon", resourceCulture);
            }
        }
        
        public static string StaticCareIconText {
            get {
                return ResourceManager.GetString("StaticCareIconText", resourceCulture);
            }
        }
        
        public static string StaticEightIcon {
            get {
                return ResourceManager.GetString("StaticEightIcon", resourceCulture);
            }
        }
        
        public static string StaticEightLabel {
            get {
                return ResourceManager.GetString("StaticEightLabel", resourceCulture);
            }
        }
        
        public static string StaticEightURL {
            get {
                return ResourceManager.GetString("StaticEightURL", resourceCulture);
            }
        }
        
        public static string StaticFiveIcon {
            get {
                return ResourceManager.GetString("StaticFiveIcon", resourceCulture);
            }
        }
        
        public static string StaticFiveLabel {
            get {
                return ResourceManager.GetString("StaticFiveLabel", resourceCulture);
            }
        }
        
        public static string StaticFiveURL {
            get {
                return ResourceManager.GetString("StaticFiveURL", resourceCulture);
            }
        }
        
        public static string StaticFourIcon {
            get {
                return ResourceManager.GetString("StaticFourIcon", resourceCulture);
            }
        }
        
        public static string StaticFourLabel {
            get {
                return ResourceManager.GetString("StaticFourLabel", resourceCulture);
            }
        }
        
        public static string StaticFourURL {
            get {
                return ResourceManager.GetString("StaticFourURL", resourceCulture);
            }
        }
        
        public static string StaticOneIconOne {
            get {
                return ResourceManager.GetString("StaticOneIconOne", resourceCulture);
            }
        }
        
        public static string StaticOneIconTwo {
            get {
                return ResourceManager.GetString("StaticOneIconTwo", resourceCulture);
            }
        }
        
        public static string StaticSevenIcon {
            get {
                return ResourceManager.GetString("StaticSevenIcon", resourceCulture);
            }
        }
        
        public static string StaticSevenLabel {
            get {
                return ResourceManager.GetString("StaticSevenLabel", resourceCulture);
            }
        }
        
        public static string StaticSevenURL {
            get {
                return ResourceManager.GetString("StaticSevenURL", resourceCulture);
            }
        }
        
        public static string StaticSixIcon {
            get {
                return ResourceManager.GetString("StaticSixIcon", resourceCulture);
            }
        }
        
        public static string StaticSixLabel {
            get {
                return ResourceManager.GetString("StaticSixLabel", resourceCulture);
            }
        }
        
        public static string StaticSixURL {
            get {
                return ResourceManager.GetString("StaticSixURL", resourceCulture);
            }
        }
        
        public static string StaticThreeIcon {
            get {
                return ResourceManager.GetString("StaticThreeIcon", resourceCulture);
            }
        }
        
        public static string StaticThreeLabel {
            get {
                return ResourceManager.GetString("StaticThreeLabel", resourceCulture);
            }
        }
        
        public static string StaticThreeURL {
            get {
                return ResourceManager.GetString("StaticThreeURL", resourceCulture);
            }
        }
        
        public static string StaticTwoIcon {
            get {
                return ResourceManager.GetString("StaticTwoIcon", resourceCulture);
            }
        }
        
        public static string StaticTwoLabel {
            get {
                return ResourceManager.GetString("StaticTwoLabel", resourceCulture);
            }
        }
        
        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }
        
        public static string StatusCurrentlyUnavailable {
            get {
                return ResourceManager.GetString("StatusCurrentlyUnavailable", resourceCulture);
            }
        }
        
        public static string StatusDeleted {
            get {
                return ResourceManager.GetString("StatusDeleted", resourceCulture);
            }
        }
        
        public static string StatusErrorRetrievingStatus {
            get {
                return ResourceManager.GetString("StatusErrorRetrievingStatus", resourceCulture);
            }
        }
        
        public static string StatusIgnored {
            get {
                return ResourceManager.GetString("StatusIgnored", resourceCulture);
            }
        }
        
        public static string StatusInternet {
            get {
                return ResourceManager.GetString("StatusInternet", resourceCulture);
            }
        }
        
        public static string StatusNeverRead {
            get {
                return ResourceManager.GetString("StatusNeverRead", resourceCulture);
            }
        }
        
        public static string StatusReadFormat {
            get {
                return ResourceManager.GetString("StatusReadFormat", resourceCulture);
            }
        }
        
        public static string StatusReceivedFormat {
            get {
                return ResourceManager.GetString("StatusReceivedFormat", resourceCulture);
            }
        }
        
        public static string StatusUnknown {
            get {
                return ResourceManager.GetString("StatusUnknown", resourceCulture);
            }
        }
        
        public static string StatusUnread {
            get {
                return ResourceManager.GetString("StatusUnread", resourceCulture);
            }
        }
        
        public static string StopLink {
            get {
                return ResourceManager.GetString("StopLink", resourceCulture);
            }
        }
        
        public static string StudentsCommand {
            get {
                return ResourceManager.GetString("StudentsCommand", resourceCulture);
            }
        }
        
        public static string StudentsURL {
            get {
                return ResourceManager.GetString("StudentsURL", resourceCulture);
            }
        }

        public static string StyleCommand {
            get {
                return ResourceManager.GetString("StyleCommand", resourceCulture);
            }
        }
        
        public static string StyleMenuURL {
            get {
                return ResourceManager.GetString("StyleMenuURL", resourceCulture);
            }
        }
        
        public static string Subject {
            get {
                return ResourceManager.GetString("Subject", resourceCulture);
            }
        }
        
        public static string SubjectField {
            get {
                return ResourceManager.GetString("SubjectField", resourceCulture);
            }
        }
        
        public static string SubjectOnly {
            get {
                return ResourceManager.GetString("SubjectOnly", resourceCulture);
            }
        }
        
        public static string SubmitFeedbackButton {
            get {
                return ResourceManager.GetString("SubmitFeedbackButton", resourceCulture);
            }
        }
        
        public static string SupportedFilesExtensions {
            get {
                return ResourceManager.GetString("SupportedFilesExtensions", resourceCulture);
            }
        }
        
        public static string SwitchScreenNameCommand {
            get {
                return ResourceManager.GetString("SwitchScreenNameCommand", resourceCulture);
            }
        }
        
        public static string TabbedBrowserCloseMessage {
            get {
                return ResourceManager.GetString("TabbedBrowserCloseMessage", resourceCulture);
            }
        }
        
        public static string TabbedBrowserCloseTitle {
            get {
                return ResourceManager.GetString("TabbedBrowserCloseTitle", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap tabClose_norm {
            get {
                object obj = ResourceManager.GetObject("tabClose_norm", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap tabClose_roll {
            get {
                object obj = ResourceManager.GetObject("tabClose_roll", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string TechCommand {
            get {
                return ResourceManager.GetString("TechCommand", resourceCulture);
            }
        }
        
        public static string TechCrunchCommand {
            get {
                return ResourceManager.GetString("TechCrunchCommand", resourceCulture);
            }
        }
        
        public static string TechnologyAppleBlogMenuURL {
            get {
                return ResourceManager.GetString("TechnologyAppleBlogMenuURL", resourceCulture);
            }
        }
        
        public static string TechnologyEngadgetMenuURL {
            get {
                return ResourceManager.GetString("TechnologyEngadgetMenuURL", resourceCulture);
            }
        }
        
        public static string TechnologyMenu {
            get {
                return ResourceManager.GetString("TechnologyMenu", resourceCulture);
            }
        }
        
        public static string TechnologyTechCrunchMenuURL {
            get {
                return ResourceManager.GetString("TechnologyTechCrunchMenuURL", resourceCulture);
            }
        }
        
        public static string TechnologyTechMenuURL {
            get {
                return ResourceManager.GetString("TechnologyTechMenuURL", resourceCulture);
            }
        }
        
        public static string TeraBytesStringFormat {
            get {
                return ResourceManager.GetString("TeraBytesStringFormat", resourceCulture);
            }
        }
        
        public static string TextFiles {
            get {
                return ResourceManager.GetString("TextFiles", resourceCulture);
            }
        }
        
        public static string TextFilesExtensions {
            get {
                return ResourceManager.GetString("TextFilesExtensions", resourceCulture);
            }
        }
        
        public static string TextSizeMenu {
            get {
                return ResourceManager.GetString("TextSizeMenu", resourceCulture);
            }
        }
        
        public static string ThatItemCannotBeMovedThere {
            get {
                return ResourceManager.GetString("ThatItemCannotBeMovedThere", resourceCulture);
            }
        }
        
        public static string ThisFolderHasNoPictures {
            get {
                return ResourceManager.GetString("ThisFolderHasNoPictures", resourceCulture);
            }
        }
        
        public static string ThisFolderIsEmpty {
            get {
                return ResourceManager.GetString("ThisFolderIsEmpty", resourceCulture);
            }
        }
        
        public static string ThisIsNotSpam {
            get {
                return ResourceManager.GetString("ThisIsNotSpam", resourceCulture);
            }
        }
        
        public static string ThisPageText {
            get {
                return ResourceManager.GetString("ThisPageText", resourceCulture);
            }
        }
        
        public static string ThisSearchHasNoPictures {
            get {
                return ResourceManager.GetString("ThisSearchHasNoPictures", resourceCulture);
            }
        }
        
        public static string TileCommand {
            get {
                return ResourceManager.GetString("TileCommand", resourceCulture);
            }
        }
        
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
        
        public static string Today {
            get {
                return ResourceManager.GetString("Today", resourceCulture);
            }
        }
        
        public static string ToField {
            get {
                return ResourceManager.GetString("ToField", resourceCulture);
            }
        }
        
        public static string ToLabel {
            get {
                return ResourceManager.GetString("ToLabel", resourceCulture);
            }
        }
    }
}
