/*
 * The small borderless window with a heart that WindowWithFavorites keeps at its top right corner;
 * clicking it adds the active page to the favorites.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuavaVex.Util;

namespace QuavaVex.Views
{
    public class FavoriteButton : Window
    {
        private const double Size = 24;

        public FavoriteButton()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Width = Height = Size;
            var button = new Button
            {
                Content = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/QuavaVex;component/Resources/FavoriteHeart.PNG")) },
                ToolTip = Properties.Resources.AddTabToFavoritePlaces
            };
            button.Click += (s, e) => CommandHandler.Instance.HandleCommand(new CommandData("addToFavorites"));
            Content = button;
        }

        public void Reposition(Window owner)
        {
            Place(owner, owner.Left + owner.ActualWidth, owner.Top);
        }

        /// <summary>The rectangle is in device pixels, as Win32 reports it.</summary>
        public void Reposition(Window owner, Win32API.RECT rect)
        {
            var source = PresentationSource.FromVisual(owner);
            var toDip = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topRight = toDip.Transform(new Point(rect.right, rect.top));
            Place(owner, topRight.X, topRight.Y);
        }

        private void Place(Window owner, double right, double top)
        {
            if (Owner == null && owner != this)
            {
                Owner = owner;
            }
            // Left of the caption buttons.
            Left = right - Size - 120;
            Top = top + 4;
            if (!IsVisible)
            {
                Show();
            }
        }
    }
}
