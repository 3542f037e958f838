/*
 * Adds drag-and-drop to any UIElement, in place of a separate drag handle, by hooking the
 * element's tunneling mouse events. A left-button press records the start point in window
 * coordinates, and a later move past the system drag threshold asks the IDragDataSource for data
 * and starts a blocking DoDragDrop with the Link effect. During the drag, a custom cursor built
 * from a resource replaces the default cursors, and the optional image is the drag source when it
 * is given. When the drag ends, the hidden element is shown again and DragContinueFinished is
 * raised.
 */
namespace QuavaVex.Util
{
    using System;
    using System.IO;
    using System.Windows;
    using QueryContinueDragAction = System.Windows.DragAction;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Cursors = System.Windows.Input.Cursors;

    /// <summary>
    /// Provides support for data object dragging that can target any UIElement without requiring a Drag handle
    /// </summary>
    public class DragSupport
    {
        #region Fields

        private const double NOT_A_POINT = Double.NaN;

        /// <summary>
        /// Set while DoDragDrop runs, so that mouse moves raised during the drag do not start a
        /// second drag.
        /// </summary>
        private bool _mouseIsDraging;
        private IDragDataSource _favoriteDrag;
        /// <summary>
        /// Holds NaN coordinates when no valid press was recorded; DragMouseMove then ignores every
        /// move until the next left press.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// Built on first use from the FavoriteCursor resource bytes and reused for every later
        /// drag.
        /// </summary>
        private Cursor _allOpsCursor;
        private string _id;
        private UIElement _uiElement;
        private bool _hideElementOnDrag;
        private Image _image;
        #endregion
        #region ctor
        /// <summary>
        /// Constructs the DragSupport object and subscribes to events of the target UIElement 
        /// <para>The target element must set AllowDrop to true and have a Background set to a visible brush (can be transparent).</para>
        /// </summary>
        /// <param name="dragSource">The datasourse that provides the data to drag</param>
        /// <param name="element">The element that raises the drag event</param>
        /// <param name="image">Optional image to use as "movable" element</param>
        /// <param name="hideElementOnDrag">true if element UIElement should hide during a DragDrop operation</param>
        /// <param name="Id">A string to pass back to the provider on a provide drag data request</param>
        public DragSupport(IDragDataSource dragSource, UIElement element, Image image = null, bool hideElementOnDrag = false, string Id ="")
        {
            this._favoriteDrag = dragSource;
            this._id = Id;
            this._uiElement = element;
            this._hideElementOnDrag = hideElementOnDrag;
            this._image = image;

            // Preview (tunneling) events reach this handler before child controls can mark the
            // mouse events as handled.
            this._uiElement.PreviewMouseDown += new MouseButtonEventHandler(this.DragMouseDown);
            this._uiElement.PreviewMouseMove += new MouseEventHandler(this.DragMouseMove);
            (this._image ?? this._uiElement).GiveFeedback += this.DragGiveFeedback;
        }

        /// <summary>
        /// Detaches every handler from the image or element and drops the references to them.
        /// </summary>
        ~DragSupport()
        {
            (this._image ?? this._uiElement).GiveFeedback -= this.DragGiveFeedback;
            this._image = null;
            this._uiElement.PreviewMouseMove -= new MouseEventHandler(this.DragMouseMove);
            this._uiElement.PreviewMouseDown -= new MouseButtonEventHandler(this.DragMouseDown);
            this._uiElement = null;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Do not drag when mouse is over scrollbar otherwise can not scroll on Windows 10.
        /// I think there is some sort of unique behavior with Win 10's horizontal scrollbars. 
        /// </summary>
        private bool IsMouseOverScrollbar(object sender, DependencyObject clickedItem)
        {
            bool ret = false;

            // Walks up the visual tree from the clicked item and stops at the first ScrollBar, at
            // null, or on reaching the sender; the sender itself is never tested.
            while (!ret && clickedItem != null && sender != clickedItem)
            {
                ret = clickedItem is System.Windows.Controls.Primitives.ScrollBar;
                try
                {
                    // VisualTreeHelper.GetParent throws for objects that are not visuals, such as
                    // text content elements; the catch ends the walk and keeps the current result.
                    clickedItem = VisualTreeHelper.GetParent(clickedItem);
                }
                catch (Exception)
                {
                    clickedItem = null;
                }
            }

            return ret;
        }

        /// <summary>
        /// Done continuing the drag
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">the continue drag event args</param>
        private void DragContinueHandler(object sender, QueryContinueDragEventArgs e)
        {
            QueryContinueDragAction action = e.Action;

            // Runs when the key state is anything other than the left button alone, including
            // release or a modifier key pressed together with it.
            if (action == QueryContinueDragAction.Continue && e.KeyStates != DragDropKeyStates.LeftMouseButton)
            {
                if (this._hideElementOnDrag)
                {
                    this._uiElement.Visibility = Visibility.Visible;
                }

                if (this.DragContinueFinished != null)
                {
                    this.DragContinueFinished();
                }
            }
        }

        /// <summary>
        /// Handles the MouseDown event for the element that drag's start in.  Stores the position of the start
        /// for later use during dragging.
        /// </summary>
        /// <param name="sender">
        /// dependency object that raised the event
        /// </param>
        /// <param name="e">
        /// event args for the mouse down event
        /// </param>
        public void DragMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a scrollbar, or with any button other than the left, clears the start
            // point so that no drag can begin from it.
            if (IsMouseOverScrollbar(sender, e.OriginalSource as DependencyObject) == false)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Position relative to the window root, which is the same reference
                    // DragMouseMove uses to measure the distance.
                    this._startPoint = e.GetPosition(null);
                    return;
                }
            }

            this._startPoint.X = Double.NaN;
            this._startPoint.Y = Double.NaN;
        }

        /// <summary>
        /// Handles the MouseMove event for the element that drags start in.  If the element is not dragging
        /// this code checks to see if that start point from the mouse down also included this mouse move.
        /// If it did not then this code just leaves.  If it did, then it retrieves data from the data source and
        /// initiates a DragDrop.DoDragDrop to allow dragables of that type/format/whatever to work.
        /// </summary>
        /// <param name="sender">
        /// dependency object that raised the event
        /// </param>
        /// <param name="e">
        /// event args for the mouse move event
        /// </param>
        public void DragMouseMove(object sender, MouseEventArgs e)
        {
            if (IsMouseOverScrollbar(sender, e.OriginalSource as DependencyObject))
            {
                this._startPoint.X = Double.NaN;
                this._startPoint.Y = Double.NaN;
            }

            if (Double.IsNaN(this._startPoint.X))
            {
                return;
            }

            Point mousePos = e.GetPosition(null);
            Vector diff = this._startPoint - mousePos;

            if (!this._mouseIsDraging)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // A drag starts only when either axis moves beyond the system minimum. For
                    // example, with a horizontal minimum of 4, a move of 5 pixels to the left
                    // starts it and a move of 3 does not.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        this._mouseIsDraging = true;

                        // The id given to the constructor is passed back so the source can decide
                        // what to drag; a null result cancels the drag without hiding anything.
                        DataObject data = this._favoriteDrag.GetDragData(this._id);

                        if (data != null)
                        {
                            if (this._hideElementOnDrag)
                            {
                                this._uiElement.Visibility = Visibility.Hidden;
                            }

                            // The continue handler and DoDragDrop use the same object as the
                            // element given for feedback in the constructor.
                            DragDrop.AddQueryContinueDragHandler(this._image ?? this._uiElement, this.DragContinueHandler);

                            DragDrop.DoDragDrop(this._image ?? this._uiElement, data, DragDropEffects.Link);
                            DragDrop.RemoveQueryContinueDragHandler(this._image ?? this._uiElement, this.DragContinueHandler);
                        }

                        // DoDragDrop blocks until the drop completes, so the flag is cleared only
                        // after the whole operation has finished.
                        this._mouseIsDraging = false;
                    }
                }
            }
        }

        /// <summary>
        /// Provides cursors (well I think it does anyway)
        /// </summary>
        /// <param name="sender">GiveFeedback sender</param>
        /// <param name="e">args for GiveFeedback event</param>
        public void DragGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Only a single effect flag uses the custom cursor; None and combined flags such as
            // Copy|Move return to the default cursors.
            switch (e.Effects)
            {
                case DragDropEffects.Copy:
                case DragDropEffects.Move:
                case DragDropEffects.Scroll:
                case DragDropEffects.Link:

                    if (this._allOpsCursor == null)
                    {
                        // Convert the Bitmap to a stream for the Cursor constructor.
                        using (var ms = new MemoryStream(Properties.Resources.FavoriteCursor))
                        {
                            // The cursor reads the stream while it is being constructed, so the
                            // stream can be disposed right afterwards.
                            this._allOpsCursor = new Cursor(ms);
                        }
                    }

                    Mouse.SetCursor(this._allOpsCursor);
                    e.UseDefaultCursors = false;
                    e.Handled = true;
                    break;
                default:
                    e.UseDefaultCursors = true;
                    e.Handled = false;
                    break;
            }
        }

        #region Properties
        /// <summary>
        /// Gets or sets the drag continue finished action
        /// </summary>
        public Action DragContinueFinished { get; set; }
        #endregion
        #endregion
    }
}
