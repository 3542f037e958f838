/*
 * A debug window that previews bundled images. The list holds one entry per sprite, numbered from
 * 1, followed by two entries for the locale and language label bitmaps. Selecting an entry shows
 * the matching image, and a check box switches between uniform stretch and actual size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuavaVex.Util;
using QuavaVex.Properties;

namespace QuavaVex.Views.Debug
{
    /// <summary>
    /// Interaction logic for ImagePreview.xaml
    /// </summary>
    public partial class ImagePreview : Window
    {
        /// <summary>
        /// List positions of the two label entries; both stay -1 until LoadLocaleImages adds them
        /// after the sprites.
        /// </summary>
        int _localeIndex = -1, _langIndex = -1;

        public ImagePreview()
        {
            InitializeComponent();
            LoadSprites();
            LoadLocaleImages();
        }

        private void LoadSprites()
        {
            // Sprite numbers run from 1 to SpriteHandler.TOTOAL_SPRITES inclusive, so list index 0
            // holds sprite 1.
            for (int i = 1; i <= SpriteHandler.TOTOAL_SPRITES; ++i)
            {
                string item = i.ToString() + " - " + SpriteHandler.GetSpriteDescription(i);
                SpriteList.Items.Add(item);
            }
        }

        private void LoadLocaleImages()
        {
            _localeIndex = SpriteList.Items.Add("Locale");
            _langIndex = SpriteList.Items.Add("Language");
        }

        /// <summary>
        /// The two label entries are checked first. For those, the resource bitmap is converted to
        /// a WPF image source at its own pixel width and height.
        /// </summary>
        private void SpriteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = SpriteList.SelectedIndex;

            if (_localeIndex > 0 && index == _localeIndex)
            {
                System.Drawing.Bitmap label = (System.Drawing.Bitmap)Properties.Resources.ResourceManager.GetObject("LocaleLabel");
                IntPtr hBitmap = label.GetHbitmap();
                ImagePreviewer.Source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(label.Width, label.Height));
                Win32API.DeleteObject(hBitmap);
                label.Dispose();
                return;
            }

            if (_langIndex > 0 && index == _langIndex)
            {
                System.Drawing.Bitmap label = (System.Drawing.Bitmap)Properties.Resources.ResourceManager.GetObject("LangLabel");
                IntPtr hBitmap = label.GetHbitmap();
                ImagePreviewer.Source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(label.Width, label.Height));
                Win32API.DeleteObject(hBitmap);
                label.Dispose();
                return;
            }

            // List positions are zero-based while sprite numbers start at 1, so selecting index 4,
            // for example, shows sprite 5.
            index++;
            ImagePreviewer.Source = SpriteHandler.GetSprite(index);
        }

        /// <summary>
        /// With zoom on, the image is scaled uniformly up or down to fit; with zoom off, it is
        /// shown at its natural size.
        /// </summary>
        private void ZoomCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (ZoomCheckBox.IsChecked == true)
            {
                ImagePreviewer.StretchDirection = StretchDirection.Both;
                ImagePreviewer.Stretch = Stretch.Uniform;
            }
            else
            {
                ImagePreviewer.Stretch = Stretch.None;
            }
        }
    }
}
