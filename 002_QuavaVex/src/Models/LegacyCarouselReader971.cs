/*
 * Parses the newer carousel record layout. After the four-byte version comes a 16-bit item count,
 * then for each item a 32-bit tag, a 32-bit icon id, and a one-byte default flag. Four
 * zero-terminated strings follow: icon URL, URL, tooltip and label, each decoded with
 * Encoding.Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using CarouselReader = QuavaVex.Models.LegacyCarouselDatabase.CarouselReader;
using CarouselItem = QuavaVex.Models.LegacyCarouselDatabase.CarouselItem;

namespace QuavaVex.Models
{
    public class LegacyCarouselReader971 : CarouselReader
    {
        private byte[] _bytes;
        private string _username;
        private static Logger _logger = LogManager.GetLogger("LegacyCarouselReader971");

        public LegacyCarouselReader971(byte[] bytes, string username)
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
                uint numItems = BitConverter.ToUInt16(_bytes, index);
                carousel = new List<CarouselItem>();
                index += 2;

                // The loop also stops once the offset reaches the end of the buffer, so a count
                // larger than the data yields only the items read so far.
                for (int i = 0; i < numItems && index < _bytes.Length; i++)
                {
                    CarouselItem item = new CarouselItem();
                    item.Tag = BitConverter.ToUInt32(_bytes, index);
                    index += 4;
                    item.IconId = BitConverter.ToUInt32(_bytes, index);
                    index += 4;
                    item.IsDefault = BitConverter.ToBoolean(_bytes, index);
                    index++;
                    byte[] strBytes = _bytes.Skip(index).TakeWhile((b) => b != 0).ToArray();
                    item.IconUrl = Encoding.Default.GetString(strBytes);
                    // The +1 steps over the zero terminator, so a string stored as "ab" followed
                    // by a zero byte moves the offset by 3.
                    index += (strBytes.Length + 1);
                    strBytes = _bytes.Skip(index).TakeWhile((b) => b != 0).ToArray();
                    item.Url = Encoding.Default.GetString(strBytes);
                    index += (strBytes.Length + 1);
                    strBytes = _bytes.Skip(index).TakeWhile((b) => b != 0).ToArray();
                    item.Tooltip = Encoding.Default.GetString(strBytes);
                    index += (strBytes.Length + 1);
                    strBytes = _bytes.Skip(index).TakeWhile((b) => b != 0).ToArray();
                    item.Label = Encoding.Default.GetString(strBytes);
                    index += (strBytes.Length + 1);
                    carousel.Add(item);
                }

            }
            catch (ArgumentException e)
            {
                _logger.Error(e, "Corrupt carousel store.");
            }

            return carousel;
        }
    }
}
