using System;
using System.Linq;
using System.Windows;
using NLog;
using System.Web.Script.Serialization;
using QuavaVex.Models;
using QuavaVex.ExtensionMethods;
using System.Runtime.Serialization;

namespace QuavaVex.Util
{
    [DataContract()]
    public class WindowPosition
    {
        // An empty value field.
        public const double Empty = Double.NaN;

        // A min width and height is enforced.
        public const double MinDimension = 50.0;

        // Width, height, or position at or closer
        // to 0 than this value is considered to be 0.
        public const double PixelsCloseToZero = 10.0;

        // Percentage close to 0.
        private const double CloseTo0Percent = 0.02;

        // Upper bound for dimension values considered to
        // be a percentage of area (0 to 1) or larger than 3,
        // considered to be a pixel count.
        private const double MaxScaleFactor = 3.0;

        public enum dimensions
        {
            minOpenWidth,
            minOpenHeight,
            maxOpenWidth,
            maxOpenHeight,
            width,
            height,
            left,
            top,
            right,
            bottom,
            count
        }

        // Magic constants in dimensions array.
        private double[] _dimensions = new double[(int)dimensions.count];

        // minOpenWidth, _dimensions[(int)dimensions.minOpenWidth], is the minimum
        // or smallest initial width of the window before sizing grips
        // change it.  If it is NaN, there is no minimum except as 
        // described in the constructor description.
        [DataMember(Name = "minOpenWidth")]
        public double minOpenWidth
        {
            get { return _dimensions[(int)dimensions.minOpenWidth]; }
            set { _dimensions[(int)dimensions.minOpenWidth] = value; }
        }

        // minOpenHeight, _dimensions[(int)dimensions.minOpenHeight],
        // is the minimum or smallest initial height of the window
        // before sizing grips change it.  If it is NaN, there is no
        // minimum except as described in the constructor
        // description.
        [DataMember(Name = "minOpenHeight")]
        public double minOpenHeight
        {
            get { return _dimensions[(int)dimensions.minOpenHeight]; }
            set { _dimensions[(int)dimensions.minOpenHeight] = value; }
        }

        // maxOpenWidth, _dimensions[(int)dimensions.maxOpenWidth], is the maximum
        // or largest initial width of the window before sizing grips
        // change it. It is limited to the parent rectangle it is in.
        // If it is NaN, there is no maximum except as described in
        // the constructor description.
        [DataMember(Name = "maxOpenWidth")]
        public double maxOpenWidth
        {
            get { return _dimensions[(int)dimensions.maxOpenWidth]; }
            set { _dimensions[(int)dimensions.maxOpenWidth] = value; }
        }

        // maxOpenHeight, _dimensions[(int)dimensions.maxOpenHeight], is the
        // maximum or largest initial height of the window before sizing
        // grips change it. It is limited to the parent rectangle it is in.
        // If it is NaN, there is no maximum except as described in
        // the constructor description.
        [DataMember(Name = "maxOpenHeight")]
        public double maxOpenHeight
        {
            get { return _dimensions[(int)dimensions.maxOpenHeight]; }
            set { _dimensions[(int)dimensions.maxOpenHeight] = value; }
        }

        // width, _dimensions[(int)dimensions.width], is the current width.
        [DataMember(Name = "width")]
        public double width
        {
            get { return _dimensions[(int)dimensions.width]; }
            set { _dimensions[(int)dimensions.width] = value; }
        }

        // height, _dimensions[(int)dimensions.height], is the current height.
        [DataMember(Name = "height")]
        public double height
        {
            get { return _dimensions[(int)dimensions.height]; }
            set { _dimensions[(int)dimensions.height] = value; }
        }

        // left, _dimensions[(int)dimensions.left], is the current left bound or coordinate.
        [DataMember(Name = "left")]
        public double left
        {
            get { return _dimensions[(int)dimensions.left]; }
            set { _dimensions[(int)dimensions.left] = value; }
        }

        // top, _dimensions[(int)dimensions.top], is the current top bound or coordinate.
        [DataMember(Name = "top")]
        public double top
        {
            get { return _dimensions[(int)dimensions.top]; }
            set { _dimensions[(int)dimensions.top] = value; }
        }

        // right, _dimensions[(int)dimensions.right], is the current right bound or limit coordinate. Or offset from
        // the parent rect right limit, defaulting to the parent rect right limit.
        [DataMember(Name = "right")]
        public double right
        {
            get { return _dimensions[(int)dimensions.right]; }
            set { _dimensions[(int)dimensions.right] = value; }
        }

        // bottom, _dimensions[(int)dimensions.bottom], is the current bottom bound or limit coordinate. Or offset
        // from the parent rect bottom limit, defaulting to the parent rect bottom limit.
        [DataMember(Name = "bottom")]
        public double bottom
        {
            get { return _dimensions[(int)dimensions.bottom]; }
            set { _dimensions[(int)dimensions.bottom] = value; }
        }

        // maximized, is true if the window state is maximized, and false otherwise.
        [DataMember(Name = "maximized")]
        public bool maximized { get; set; }

        // scaled is null if screen scaling has never been applied.
        [DataMember(Name = "scaled", EmitDefaultValue = false)]
        public bool? scaled { get; set; }

        // canSavePosition is null if there is no setting in the PrefCache.
        [DataMember(Name = "canSavePosition", EmitDefaultValue = false)]
        public bool? canSavePosition { get; set; }

        public bool? canResize { get; set; }

        public bool IsAbleToSavePosition()
        {
            return canSavePosition.HasValue ? canSavePosition.Value : true;
        }

        // _isSavedPositionLoaded is true if this WindowPosition was set from a saved position.
        private bool _isSavedPositionLoaded = false;
        public bool isSavedPositionLoaded
        {
            get { return _isSavedPositionLoaded; }
            set { _isSavedPositionLoaded = value; }
        }

        // Extension used in name/id of position to save it. Can be used
        // to duplicate window type so there can be more than one of each type.
        public string NameExtension { get; set; }

        private bool _shouldCascade = false;
        public bool shouldCascade
        {
            get { return _shouldCascade; }
            set { _shouldCascade = value; }
        }

        private static NLog.Logger _logger = NLog.LogManager.GetLogger("WindowPosition");
        private static JavaScriptSerializer _serializer = null;

        private bool HorizontalAndVerticalAreSpecified()
        {
            return (!Double.IsNaN(width) || (!Double.IsNaN(left) && !Double.IsNaN(right))) &&
                   (!Double.IsNaN(height) || (!Double.IsNaN(top) && !Double.IsNaN(bottom)));
        }

        private bool SpecifiedDimensionsAreInBounds()
        {
            bool isValid = true;
            // Cycle through dimensions, break early when hits an invalid value.
            for (int d = 0; isValid && d < (int)dimensions.count; d++)
            {
                if (!Double.IsNaN(_dimensions[d]))
                {
                    isValid = (0.0 <= _dimensions[d] && _dimensions[d] <= 1.0) ||
                              (MaxScaleFactor < _dimensions[d] && !Double.IsInfinity(_dimensions[d]));
                }
            }
            return isValid;
        }

        public bool HasValidBound
        {
            get { return maximized || (HorizontalAndVerticalAreSpecified() && SpecifiedDimensionsAreInBounds()); }
        }

        private void InitDefaults()
        {
            maximized = false;
            for (int d = 0; d < (int)dimensions.count; d++)
            {
                _dimensions[d] = Double.NaN;
            }
        }

        public WindowPosition()
        {
            InitDefaults();
        }

        public WindowPosition(string inNameExtension)
        {
            InitDefaults();
            NameExtension = inNameExtension;
        }

        public WindowPosition(Rect inRect, Rect parentRect)
        {
            AdjustDimensions(inRect.Left, inRect.Top, inRect.Width, inRect.Height, parentRect);
        }

        public WindowPosition(double inLeft, double inTop, double inWidth, double inHeight, Rect parentRect)
        {
            AdjustDimensions(inLeft, inTop, inWidth, inHeight, parentRect);
        }

        private void AdjustDimensions(double inLeft, double inTop, double inWidth, double inHeight, Rect parentRect)
        {
            InitDefaults();
            left = inLeft - parentRect.Left;
            top = inTop - parentRect.Top;
            width = inWidth;
            height = inHeight;

            double rightOffset = parentRect.Width - (left + inWidth);
            double diff = left - rightOffset;
            if (diff >= -PixelsCloseToZero && diff <= PixelsCloseToZero)
            {
                // close to the middle.
                diff = rightOffset / parentRect.Width;
                double offsetLeft = left / parentRect.Width;
                if (offsetLeft >= -CloseTo0Percent && offsetLeft <= CloseTo0Percent &&
                    diff >= -CloseTo0Percent && diff <= CloseTo0Percent)
                {
                    // position has the left and right offsets set to 0, so set width to the percentage value.
                    width = 1.0;
                    left = right = Double.NaN;
                }
                else
                {
                    left = right = Double.NaN;
                }
            }
            else
            {
                // close to left or right side.
                right = (left + inWidth) / parentRect.Width;
                left = left / parentRect.Width;
                width = Double.NaN;
            }

            double bottomOffset = parentRect.Height - (top + inHeight);
            diff = top - bottomOffset;
            if (diff >= -PixelsCloseToZero && diff <= PixelsCloseToZero)
            {
                // close to the middle.
                diff = bottomOffset / parentRect.Height;
                double topOffset = top / parentRect.Height;
                if (topOffset >= -CloseTo0Percent && topOffset <= CloseTo0Percent &&
                    diff >= -CloseTo0Percent && diff <= CloseTo0Percent)
                {
                    // position has the top and bottom offsets set to 0, so set height to the percentage value.
                    height = 1.0;
                    top = bottom = Double.NaN;
                    return;
                }
                else
                {
                    top = bottom = Double.NaN;
                    return;
                }
            }

            // close to top or bottom.
            bottom = (top + inHeight) / parentRect.Height;
            top = top / parentRect.Height;
            height = Double.NaN;
        }

        public bool IsEmpty()
        {
            bool isEmpty = true;
            for (int d = 0; isEmpty && d < (int)dimensions.count; d++)
            {
                isEmpty = Double.IsNaN(_dimensions[d]);
            }
            return isEmpty;
        }

        public Rect DimensionsToRect(double areaWidth, double areaHeight, double currentWidth = Double.NaN, double currentHeight = Double.NaN)
        {
            double[] saveDimensions = new double[(int)dimensions.count];
            // Pin down all dimensions.
            for (int d = 0; d < (int)dimensions.count; d++)
            {
                saveDimensions[d] = _dimensions[d];
                if (!Double.IsNaN(_dimensions[d]) && -MaxScaleFactor <= _dimensions[d] && _dimensions[d] <= MaxScaleFactor)
                {
                    if ((d & 1) == 0)
                    {
                        // Set left and right in pixels.
                        _dimensions[d] *= areaWidth;
                    }
                    else
                    {
                        // Set top and bottom.
                        _dimensions[d] *= areaHeight;
                    }
                }
                else if (d == (int)dimensions.right || d == (int)dimensions.bottom)
                {
                    if ((d & 1) == 0)
                    {
                        // right
                        _dimensions[d] = areaWidth - _dimensions[d];
                    }
                    else
                    {
                        //bottom
                        _dimensions[d] = areaHeight - _dimensions[d];
                    }
                }
            }

            // Figure out width.
            double rWidth = width;
            if (Double.IsNaN(width))
            {
                if ((Double.IsNaN(left) || Double.IsNaN(right)))
                {
                    rWidth = currentWidth;
                }
            }

            if (!Double.IsNaN(rWidth))
            {
                if (rWidth > maxOpenWidth)
                {
                    rWidth = maxOpenWidth;
                }
                if (rWidth > areaWidth)
                {
                    rWidth = areaWidth;
                }
                if (rWidth < minOpenWidth)
                {
                    rWidth = minOpenWidth;
                }
                if (Double.IsNaN(left) && Double.IsNaN(right))
                {
                    left = (areaWidth - rWidth) / 2.0;
                }
                else if (Double.IsNaN(left))
                {
                    if (rWidth > right)
                    {
                        rWidth = right;
                    }
                    left = right - rWidth;
                }
                else if (rWidth > areaWidth - left)
                {
                    rWidth = areaWidth - left;
                    if (rWidth < minOpenWidth)
                    {
                        rWidth = minOpenWidth;
                    }
                }
            }

            // Figure out height.
            double rHeight = height;
            if (Double.IsNaN(height))
            {
                if ((Double.IsNaN(top) || Double.IsNaN(bottom)))
                {
                    rHeight = currentHeight;
                }
            }

            if (!Double.IsNaN(rHeight))
            {
                if (rHeight > maxOpenHeight)
                {
                    rHeight = maxOpenHeight;
                }
                if (rHeight > areaHeight)
                {
                    rHeight = areaHeight;
                }
                if (rHeight < minOpenHeight)
                {
                    rHeight = minOpenHeight;
                }
                if (Double.IsNaN(top) && Double.IsNaN(bottom))
                {
                    top = (areaHeight - rHeight) / 2.0;
                }
                else if (Double.IsNaN(top))
                {
                    if (rHeight > bottom)
                    {
                        rHeight = bottom;
                    }
                    top = bottom - rHeight;
                }
                else if (rHeight > areaHeight - top)
                {
                    rHeight = areaHeight - top;
                    if (rHeight < minOpenHeight)
                    {
                        rHeight = minOpenHeight;
                    }
                }
            }

            if (Double.IsNaN(rWidth) && !Double.IsNaN(right))
            {
                rWidth = right;
                if (rWidth > maxOpenWidth)
                {
                    rWidth = maxOpenWidth;
                }
                if (rWidth < minOpenWidth)
                {
                    rWidth = minOpenWidth;
                }
                if (!Double.IsNaN(left))
                {
                    rWidth -= left;
                }
                else
                {
                    left = 0.0;
                }
            }
            if (Double.IsNaN(rHeight) && !Double.IsNaN(bottom))
            {
                rHeight = bottom;
                if (rHeight > maxOpenHeight)
                {
                    rHeight = maxOpenHeight;
                }
                if (rHeight < minOpenHeight)
                {
                    rHeight = minOpenHeight;
                }
                if (!Double.IsNaN(top))
                {
                    rHeight -= top;
                }
                else
                {
                    top = 0.0;
                }
            }

            for (int d = 0; d < (int)dimensions.count; d++)
            {
                if (Double.IsNaN(_dimensions[d]))
                {
                    _dimensions[d] = 0.0;
                }
            }
            if (Double.IsNaN(rHeight) || rHeight < MinDimension)
            {
                rHeight = MinDimension;
            }
            if (Double.IsNaN(rWidth) || rWidth < MinDimension)
            {
                rWidth = MinDimension;
            }

            // Construct a Rect.
            Rect r = new Rect(left, top, rWidth, rHeight);
            for (int d = 0; d < (int)dimensions.count; d++)
            {
                _dimensions[d] = saveDimensions[d];
            }
            return r;
        }

        public Rect DimensionsToRect(Rect parentRect)
        {
            Rect theRect = DimensionsToRect(parentRect.Width, parentRect.Height);
            if (0.0 != parentRect.Left || 0.0 != parentRect.Top)
            {
                theRect.Offset(parentRect.Left, parentRect.Top);
            }
            return theRect;
        }

        public WindowPosition CopyPosition(WindowPosition other, bool includeOpeningMinAndMax = true)
        {
            for (int d = includeOpeningMinAndMax ? 0 : (int)dimensions.width; d < (int)dimensions.count; d++)
            {
                _dimensions[d] = other._dimensions[d];
            }
            maximized = other.maximized;
            shouldCascade = other._shouldCascade;

            return this;
        }

        public void ApplyScaling(Window win)
        {
            if (false != scaled)
            {
                try
                {
                    System.Windows.Media.Matrix m = PresentationSource.FromVisual(win).CompositionTarget.TransformToDevice;
                    for (int d = 0; d < (int)dimensions.count; d++)
                    {
                        if (!Double.IsNaN(_dimensions[d]) && PixelsCloseToZero <= _dimensions[d])
                        {
                            _dimensions[d] *= ((d & 1) == 0 ? m.M11 : m.M22);
                            if (PixelsCloseToZero > _dimensions[d])
                            {
                                _dimensions[d] = PixelsCloseToZero;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception WindowPosition.ApplyScaling.");
                }
                scaled = false;
            } 
        }

        public static bool PositionIsGlobal (string name)
        {
            return (@"QuavaVex.Views.SignOn QuavaVex.Views.Welcome QuavaVex.Views.MainWindow".Contains(name) ||
                    (!UserAccount.Active.IsSignedIn && @"QuavaVex.Views.BrowserWindow QuavaVex.Views.MainWindow".Contains(name)));
        }

        public static bool PositionIsGlobal (Object windowObject)
        {
            return PositionIsGlobal(windowObject.GetType().FullName);
        }

        /*
         * Load a save window position into memory using a window type name (full name
         * of type, such as QuavaVex.Views.MainWindow), making its attributes available.
         * 
         * If loaded, the window has a width and height given in pixels, or if not given,
         * there should be hard-coded fallback values.
         * 
         * If loaded, the window has a left and top position given in coordinate doubles, or if not given,
         * the window should be centered in its parent area; the parent area is given, of course.
         * 
         * Returns true if position is loaded.
         */
        public bool LoadWindowPosition(string name)
        {
            string id = String.IsNullOrEmpty(NameExtension) ? name : name + "." + NameExtension;
            string sPosition = PrefCache.Instance.GetPref(String.Format("PositionV2.{0}", id), "", PositionIsGlobal(id));
            if (!String.IsNullOrEmpty(sPosition))
            {
                try
                {
                    if (null == _serializer)
                    {
                        _serializer = new JavaScriptSerializer();
                    }
                    WindowPosition p = _serializer.SafeDeserialize<WindowPosition>(sPosition);
                    if (p != null)
                    {
                        CopyPosition(p, false);
                        isSavedPositionLoaded = true;
                    }
                }
                catch(Exception e)
                {
                    _logger.Info(e, "While loading a window position.");
                }
            }
       
            return isSavedPositionLoaded;
        }
        public bool LoadWindowPosition(Object windowObject)
        {
            return LoadWindowPosition(windowObject.GetType().FullName);
        }

        public bool SaveWindowPosition(string name, bool isMaximized = false)
        {
            bool ret = false;
            try
            {
                string id = (String.IsNullOrEmpty(NameExtension)) ? name : name + "." + NameExtension;
                if (name != "QuavaVex.Views.MainWindow")
                {
                    // Save this if it is not the MainWindow, which has no
                    // maximized state (CPP does that).
                    // Note that this is the same boolean at this time,
                    // Window.WindowState = Maximized.
                    maximized = isMaximized;

                    // I think that width and height of a maximized window must be 1.
                    if (isMaximized)
                    {
                        maximized = true;
                        for (int d = 0; d < (int)dimensions.count; d++)
                        {
                            _dimensions[d] = Double.NaN;
                        }
                        _dimensions[(int)dimensions.width] = 1.0;
                        _dimensions[(int)dimensions.height] = 1.0;
                    }
                }
                string jsonPosition = this.ToJson(false);
                PrefCache.Instance.SetPref(String.Format("PositionV2.{0}", id), jsonPosition, PositionIsGlobal(id));
                ret = true;
            }
            catch (Exception e)
            {
                _logger.Info(e, "While saving a window position.");
            }
            return ret;
        }

        public bool SaveWindowPosition(Object windowObject)
        {
            bool bMax = false;
            Window win = windowObject as Window;
            if (win != null)
            {
                bMax = (WindowState.Maximized == win.WindowState);
            }
            return SaveWindowPosition(windowObject.GetType().FullName, bMax);
        }

        public WindowPosition CopNonEmpytPositions(WindowPosition other)
        {
            for (int d = 0; d < (int)dimensions.count; d++)
            {
                if (!Double.IsNaN(other._dimensions[d]))
                {
                    _dimensions[d] = other._dimensions[d];
                }
            }
            return this;
        }
    }
}
