/*
 * Parses the older carousel record layout, which holds one section per screen name.
 * GetScreennameData finds the section for the normalized user, and GetCarousel walks its typed
 * entries. GetUserAddedItem turns user-added entries into CarouselItem. Default entries are
 * skipped and Nonconcrete entries raise the count still to read; null comes back when no section
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuavaVex.ExtensionMethods;
using NLog;
using CarouselReader = QuavaVex.Models.LegacyCarouselDatabase.CarouselReader;
using CarouselItem = QuavaVex.Models.LegacyCarouselDatabase.CarouselItem;

namespace QuavaVex.Models
{
    internal class LegacyCarouselReaderPre971 : CarouselReader
    {
        /// <summary>
        /// Type byte at the head of each entry; values start at 1, so a zero or anything above 4 is
        /// treated as corrupt.
        /// </summary>
        private enum ItemType
        {
            Default = 1,
            User,
            Nonconcrete,
            ScrolledOffscreen
        }

        private byte[] _bytes;
        private string _username;
        private static Logger _logger = LogManager.GetLogger("LegacyCarouselReaderPre971"); 

        public LegacyCarouselReaderPre971(byte[] bytes, string username)
        {
            _bytes = bytes;
            _username = username;
        }

        public List<CarouselItem> GetCarousel()
        {
            List<CarouselItem> carousel = null;
            try
            {
                int index = 4;
                byte[] screennameBytes = GetScreennameData(index);
                if (screennameBytes == null)
                    return carousel;

                // The item count is read at a fixed offset of 21 within the user's section, and
                // one further byte after the two-byte count is skipped before the entries begin.
                index = 21;
                int numItems = BitConverter.ToInt16(screennameBytes, index);
                index += 2;
                index++;

                carousel = new List<CarouselItem>();
                for (int i = 0; i < numItems && index < screennameBytes.Length; i++)
                {
                    switch ((ItemType)screennameBytes[index++])
                    {
                        case ItemType.Default:
                            // Default entries occupy a fixed five bytes after the type byte and
                            // yield no item.
                            index += 5;
                            break;
                        case ItemType.User:
                        case ItemType.ScrolledOffscreen:
                            CarouselItem item = GetUserAddedItem(screennameBytes, ref index);
                            if (item != null)
                                carousel.Add(item);
                            break;
                        case ItemType.Nonconcrete:
                            // A Nonconcrete entry's 16-bit value is added to the count, so the
                            // loop reads that many more entries; three bytes are consumed in all.
                            numItems += BitConverter.ToInt16(screennameBytes, index);
                            index += 3;
                            break;
                        default:
                            _logger.Error("Corrupt carousel store: unexpected item type.");
                            // Setting the offset to the length ends the loop while keeping the
                            // items already found.
                            index = screennameBytes.Length; // End 'for' loop
                            break;
                    }
                }
            }
            catch (ArgumentException e)
            {
                _logger.Error(e, "Corrupt carousel store.");
            }
            return carousel;
        }

        /// <summary>
        /// Each section header is a name field of up to 32 bytes, read until its first zero byte,
        /// then a 16-bit byte length. The scan stops at the first name that normalizes to _username
        /// and returns that section's bytes, or null if none match.
        /// </summary>
        private byte[] GetScreennameData(int index)
        {
            byte[] screennameBytes = null;
            uint numUsernames = BitConverter.ToUInt16(_bytes, index);
            index += 2;
            for (int i = 0; i < numUsernames && index < _bytes.Length && screennameBytes == null; i++)
            {
                byte[] strBytes = _bytes.Skip(index).Take(32).TakeWhile((b) => b != 0).ToArray();
                string screenname = Encoding.Default.GetString(strBytes);
                index += 32;
                int numBytes = BitConverter.ToInt16(_bytes, index);
                index += 2;
                if (screenname.NormalizeScreenname() == _username)
                    screennameBytes = _bytes.Skip(index).Take(numBytes).ToArray();
                index += numBytes;
            }
            return screennameBytes;
        }

        /// <summary>
        /// Reads icon id, default flag and tooltip. For non-default entries the URL and label
        /// follow and an item is built; for default ones null is returned after only the tooltip is
        /// consumed. Tag and IconUrl are never set here.
        /// </summary>
        private CarouselItem GetUserAddedItem(byte[] bytes, ref int index)
        {
            CarouselItem item = null;
            uint iconId = BitConverter.ToUInt32(bytes, index);
            index += 4;
            bool isDefault = BitConverter.ToBoolean(bytes, index);
            index++;
            byte[] strbytes = bytes.Skip(index).TakeWhile((b) => b != 0).ToArray();
            string tooltip = Encoding.Default.GetString(strbytes);
            index += (strbytes.Length + 1);
            if (!isDefault)
            {
                strbytes = bytes.Skip(index).TakeWhile((b) => b != 0).ToArray();
                string url = Encoding.Default.GetString(strbytes);
                index += (strbytes.Length + 1);
                strbytes = bytes.Skip(index).TakeWhile((b) => b != 0).ToArray();
                string label = Encoding.Default.GetString(strbytes);
                index += (strbytes.Length + 1);
                item = new CarouselItem() { IconId = iconId, IsDefault = false, Label = label, Tooltip = tooltip, Url = url };
            }
            return item;
        }
    }
}
