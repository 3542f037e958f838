/*
 * Reads a legacy toolbar store file and turns its carousel record into a list of CarouselItem. The
 * path is resolved to a per-user Toolbar.lst, or else a shared one. GetCarousel opens that file
 * through LegacyDatabase, reads record 3, and hands the bytes to a reader chosen by the version
 * number in their first four bytes. The result is null when the record is missing, shorter than
 * four bytes, or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;

namespace QuavaVex.Models
{
    public class LegacyCarouselDatabase
    {
        public class CarouselItem
        {
            public uint Tag { get; set; }
            public uint IconId { get; set; }
            public bool IsDefault { get; set; }
            public string IconUrl { get; set; }
            public string Url { get; set; }
            public string Tooltip { get; set; }
            public string Label { get; set; }
        }

        public interface CarouselReader
        {
            List<CarouselItem> GetCarousel();
        }

        enum ToolbarVersion
        {
            Lanravex_6_0 = 102,
            Lanravex_Circa7_0,
            Lanravex_Circa7_0b,
            Lanravex_8_0,
            BunkerHill_9_0,
            Strauss_9_0,
            HtmlToolbar_9_7_1
        }

        private static NLog.Logger _logger = NLog.LogManager.GetLogger("LegacyCarouselDatabase");

        private string _dbPath;
        private string _username;

        public static string GetCarouselDBPath(string appDataPath, string username)
        {
            // Builds appDataPath\idb\<normalized user>\Toolbar.lst, adding a backslash only when
            // appDataPath lacks a trailing one; if that file doesn't exist,
            // appDataPath\idb\Toolbar.lst is returned without checking whether it exists.
            string dbPath = string.Format("{0}{1}{2}{3}{4}", appDataPath, 
                appDataPath[appDataPath.Length - 1] == '\\' ? string.Empty : "\\",
                "idb\\", username.NormalizeScreenname(), "\\Toolbar.lst");
            if (!File.Exists(dbPath))
                    dbPath = string.Format("{0}{1}{2}", appDataPath,
                        appDataPath[appDataPath.Length - 1] == '\\' ? string.Empty : "\\",
                        "idb\\Toolbar.lst");
            return dbPath;
        }

        public LegacyCarouselDatabase(string dbPath, string username)
        {
            // A path without the .lst extension is taken as pointing into the data folder, and its
            // directory is used to resolve the store path for the user.
            if (Path.GetExtension(dbPath) != ".lst")
                dbPath = GetCarouselDBPath(Path.GetDirectoryName(dbPath), username);
            this._dbPath = dbPath;
            this._username = username.NormalizeScreenname();
        }

        public List<CarouselItem> GetCarousel()
        {
            List<CarouselItem> carousel = null;

            byte[] bytes = null;
            using (var db = new LegacyDatabase(this._dbPath))
            {
                db.Open();
                bytes = db.GetValue(3);
            }

            if (bytes == null || bytes.Length < 4)
                return carousel;

            CarouselReader reader = GetReader(bytes);
            if (reader != null)
                carousel = reader.GetCarousel();
            return carousel;
        }

        private CarouselReader GetReader(byte[] toolbarBytes)
        {
            CarouselReader reader = null;
            // Only the HtmlToolbar_9_7_1 value gets the newer reader; every other value, including
            // ones not in the enum, falls to the older-format reader.
            switch ((ToolbarVersion)BitConverter.ToUInt32(toolbarBytes, 0))
            {
                case ToolbarVersion.HtmlToolbar_9_7_1:
                    reader = new LegacyCarouselReader971(toolbarBytes, this._username);
                    break;

                case ToolbarVersion.BunkerHill_9_0:
                case ToolbarVersion.Strauss_9_0:
                case ToolbarVersion.Lanravex_6_0:
                case ToolbarVersion.Lanravex_8_0:
                case ToolbarVersion.Lanravex_Circa7_0b:
                default:
                     reader = new LegacyCarouselReaderPre971(toolbarBytes, this._username);  
                    break;            
            }
            return reader;
        }
    }
}
