/*
 * Shows a FavoriteButton beside the window only while it is in Normal state. The button is created
 * lazily when the window is restored or activated, and closed when the window is maximized,
 * minimized or closed. Adjust repositions the button against this window, optionally using a
 * supplied RECT, and does nothing while no button exists.
 */
using System;
using System.Reflection;
using QuavaVex.Util;

namespace QuavaVex.Views
{
    public class WindowWithFavorites : WindowWithPosition, IActivateMdiChild, IAdjustOnMoveOrSize
    {
        protected FavoriteButton _favorite = null;
        public WindowWithFavorites()
        {
            this.StateChanged += new EventHandler(this.WindowWithFavorites_StateChanged);
            this.Closed += new EventHandler(this.WindowWithFavorites_Closed);
        }
        private void CloseIfNeeded()
        {
            if (_favorite != null)
            {
                // The field is cleared after Close, so CreateIfNeeded builds a new button next
                // time.
                _favorite.Close();
                _favorite = null;
            }
        }
        private void CreateIfNeeded()
        {
            if (_favorite == null)
            {
                // The button is created by type name through reflection on the executing assembly,
                // so FavoriteButton must be defined in this assembly.
                _favorite = (FavoriteButton)Assembly.GetExecutingAssembly().CreateInstance(typeof(FavoriteButton).ToString());
            }
        }
        private void WindowWithFavorites_Closed(object sender, EventArgs e)
        {
            CloseIfNeeded();
        }
        private void WindowWithFavorites_StateChanged(object sender, EventArgs e)
        {
            switch (WindowState)
            {
                case System.Windows.WindowState.Normal:
                    CreateIfNeeded();
                    Adjust();
                    break;
                case System.Windows.WindowState.Maximized:
                case System.Windows.WindowState.Minimized:
                    CloseIfNeeded();
                    break;
            }
        }
        public virtual void OnActiveChildChanged(bool isActive)
        {
            // Activation creates the button only in Normal state; deactivation leaves any
            // existing button in place.
            if (isActive && WindowState == System.Windows.WindowState.Normal)
            {
                CreateIfNeeded();
                Adjust();
            }
        }

        public virtual void OnAppActiveChanged(bool isAppActive, bool isActiveChild)
        {
        }
        /// <summary>
        /// This overload passes explicit bounds to Reposition; the parameterless overload passes
        /// only the window.
        /// </summary>
        public void Adjust(Win32API.RECT rect)
        {
            if (_favorite != null)
            {
                _favorite.Reposition(this, rect);
            }
        }
        public void Adjust()
        {
            if (_favorite != null)
            {
                _favorite.Reposition(this);
            }
        }
    }
}
