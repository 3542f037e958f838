namespace QuavaVex.Util
{
    public static class Constants
    {
        /// <summary>File name of the default page icon inside ThemeManager.GetIncomingFilePath().</summary>
        public const string FAV_ICON_DEFAULTPATH = "DefaultFavIcon.png";
    }
}
