/*
 * Gives windows a remembered size and position by holding one WindowPosition that loads from and
 * saves to settings. A derived window calls LoadWindowPosition with its defaults. That call
 * replaces the held position, loads saved values once, and fills gaps from the window's own Width,
 * Height and ResizeMode; SaveWindowPosition later writes the position back. Until a position
 * exists, reads report nothing set and saving counts as allowed.
 */
using System;
using System.Linq;
using System.Windows;
using QuavaVex.Util;

namespace QuavaVex.Views
{
    public class WindowWithPosition : Window, IClosable
    {
        protected WindowPosition _openingPosition;
        public WindowPosition OpeningPosition
        {
            get
            {
                // Created on first read, so OpeningPosition never returns null; the other
                // properties test the field directly so they don't create one.
                if (_openingPosition == null)
                {
                    _openingPosition = new WindowPosition();
                }
                return _openingPosition;
            }
        }
        public String PositionNameExtension
        {
            get
            {
                if (_openingPosition == null)
                {
                    return null;
                }
                else
                {
                    return _openingPosition.NameExtension;
                }
            }
            set
            {
                OpeningPosition.NameExtension = value;
            }
        }
        public bool IsAbleToSavePosition
        {
            get
            {
                if (_openingPosition == null)
                {
                    return true;
                }
                else
                {
                    return _openingPosition.IsAbleToSavePosition();
                }
            }
        }

        /// <summary>
        /// Load window size and location from settings file.
        /// This is called in the constructor of the page, so it should neither be delayed until after the Windows.Load event, 
        /// nor called again over and over.
        /// </summary>
        /// <param name="defaultPos">Position used as the opening position and default values</param>
        /// <returns>Whether position is loaded from file</returns>
        public bool LoadWindowPosition(WindowPosition defaultPos)
        {
            this._openingPosition = defaultPos; //Hack: To record the minWidth/minHeight from the window settings 
            bool loaded = false;
            // Each position object loads at most once, because isSavedPositionLoaded blocks a
            // second load, and a position that can't be saved is never loaded. defaultPos must not
            // be null.
            if (_openingPosition.IsAbleToSavePosition() && !this._openingPosition.isSavedPositionLoaded)
            {
                loaded = _openingPosition.LoadWindowPosition(this);
                // A size set on the window fills in a missing width only when the saved edges
                // can't give it. Example: Width=600 with saved width NaN, left 10 and right NaN
                // gives width 600; with both left and right known, width stays NaN.
                if (!double.IsNaN(this.Width) && double.IsNaN(_openingPosition.width))
                {
                    if (double.IsNaN(_openingPosition.left) || double.IsNaN(_openingPosition.right))
                        _openingPosition.width = this.Width;
                }
                if (!double.IsNaN(this.Height) && double.IsNaN(_openingPosition.height))
                {
                    if (double.IsNaN(_openingPosition.top) || double.IsNaN(_openingPosition.bottom))
                        _openingPosition.height = this.Height;
                }

                if (_openingPosition.canResize == null)
                {
                    // Used only when the position doesn't say: resizing counts as allowed for
                    // CanResize and CanResizeWithGrip, and not for NoResize or CanMinimize.
                    _openingPosition.canResize = this.ResizeMode == ResizeMode.CanResize || this.ResizeMode == ResizeMode.CanResizeWithGrip;
                }
                
            }

            return loaded;
        }

        public virtual bool LoadWindowPosition()
        {
            return LoadWindowPosition(this.OpeningPosition);
        }

        public bool SaveWindowPosition()
        {
            bool success = false;
            
            // Goes through OpeningPosition, so saving before any load first creates an empty
            // position.
            if (this.OpeningPosition.IsAbleToSavePosition())
            {
                success = OpeningPosition.SaveWindowPosition(this);
            }

            return success;
        }

        #region IClosable Members

        void IClosable.Close()
        {
            Close();
        }

        #endregion
    }
}
