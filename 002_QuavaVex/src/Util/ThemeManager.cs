using System;
using System.IO;

namespace QuavaVex.Util
{
    public static class ThemeManager
    {
        /// <summary>The cache folder that receives downloaded theme assets such as the default page icon.</summary>
        public static string GetIncomingFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Properties.Resources.ProductFolder, "Cache", "Incoming");
        }
    }
}
