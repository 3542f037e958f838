/*
 * Attaches a hover preview popup to a WPF control through attached properties, opens it after a
 * configured delay and closes it when the pointer leaves. Assigning the QAP property wires the
 * control's enter, leave and left-button-down events, and the popup's leave event, to the shared
 * handlers below. A click sets a per-popup IgnoreQap flag that cancels a pending delayed open. The
 * leave handler clears that flag once the pointer has been off the control for half a second. A
 * popup that hosts a BrowserControl is closed by that browser's mouse-over notification instead,
 * and one static field remembers the most recently opened popup for all controls.
 */
using QuavaVex.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace QuavaVex.Views
{
    public class QAPUtility
    {
        /// <summary>
        /// Set on the Popup, not on its owner: true after a click on the owner, so the delayed open
        /// in the enter handler is skipped.
        /// </summary>
        private static readonly DependencyProperty IgnoreQapProperty =
            DependencyProperty.RegisterAttached("IgnoreQap", typeof(bool), typeof(QAPUtility), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to true, so a popup opens only for a signed-in user unless the owner sets this
        /// to false.
        /// </summary>
        public static readonly DependencyProperty RequiresSignInProperty =
            DependencyProperty.RegisterAttached("RequiresSignIn", typeof(bool), typeof(QAPUtility), new PropertyMetadata(true));

        public static readonly DependencyProperty QAPProperty =
            DependencyProperty.RegisterAttached("QAP", typeof(Popup), typeof(QAPUtility), new PropertyMetadata(OnQAPChanged));
        /// <summary>
        /// Most recently opened popup across all owners. It is closed at once when a Popup raises
        /// MouseLeave.
        /// </summary>
        private static Popup lastOpenedQap;

        public static bool GetIgnoreQap(DependencyObject obj)
        {
            return (bool)obj.GetValue(IgnoreQapProperty);
        }

        public static void SetIgnoreQap(DependencyObject obj, bool value)
        {
            obj.SetValue(IgnoreQapProperty, value);
        }

        public static bool GetRequiresSignIn(DependencyObject obj)
        {
            return (bool)obj.GetValue(RequiresSignInProperty);
        }

        public static void SetRequiresSignIn(DependencyObject obj, bool value)
        {
            obj.SetValue(RequiresSignInProperty, value);
        }

        public static Popup GetQAP(DependencyObject obj)
        {
            return (Popup)obj.GetValue(QAPProperty);
        }

        public static void SetQAP(DependencyObject obj, Popup value)
        {
            obj.SetValue(QAPProperty, value);
        }

        private static void OnQAPChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Control control = d as Control;
            if (control != null)
            {
                // Removing the handlers first means a reassigned popup never has them attached
                // twice, and setting the property to null leaves them detached.
                control.MouseEnter -= OnMouseEnterParenControl;
                control.MouseLeave -= OnMouseLeaveQapOrParent;
                control.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDownParentControl;
                Popup qap = GetQAP(control);
                if (qap != null)
                {
                    control.MouseEnter += OnMouseEnterParenControl;
                    control.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDownParentControl;
                    control.MouseLeave += OnMouseLeaveQapOrParent;
                    // Removing and then adding keeps a single subscription when the same popup is
                    // assigned again.
                    qap.MouseLeave -= OnMouseLeaveQapOrParent;
                    qap.MouseLeave += OnMouseLeaveQapOrParent;

                    // An existing placement target is kept, and only an unset one defaults to the
                    // owning control.
                    if (qap.PlacementTarget == null)
                    {
                        qap.PlacementTarget = control;
                    }
                    // A newly assigned popup starts closed and not suppressed.
                    qap.IsOpen = false;
                    SetIgnoreQap(qap, false);
                }
            }
        }

        private static void OnPreviewMouseLeftButtonDownParentControl(object sender, MouseButtonEventArgs e)
        {
            Control parentControl = sender as Control;
            if (parentControl != null)
            {
                Popup qap = GetQAP(parentControl);
                if (qap != null)
                {
                    // This makes an open that is still waiting in OnMouseEnterParenControl's delay
                    // do nothing, and it hides the popup if it is already shown.
                    SetIgnoreQap(qap, true);
                    qap.IsOpen = false;
                }
            }
        }

        private async static void OnMouseLeaveQapOrParent(object sender, MouseEventArgs e)
        {
            Control parentControl = sender as Control;
            // A Popup is not a Control, so its MouseLeave lands here and closes the last opened
            // popup immediately.
            if (parentControl == null)
            {
                if (lastOpenedQap != null)
                {
                    lastOpenedQap.IsOpen = false;
                }

                return;
            }

            Popup qap = sender as Popup;
            if (qap == null)
            {
                qap = GetQAP(parentControl);
            }
            if (qap != null)
            {
                // The half-second wait lets the pointer cross from the control into the popup, and
                // both IsMouseOver values are read after it.
                await Task.Delay(500);
                if (!parentControl.IsMouseOver)
                {
                    SetIgnoreQap(qap, false);
                }

                if (qap.IsOpen)
                {
                    bool mouseOver = parentControl.IsMouseOver || qap.IsMouseOver;
                    BrowserControl qapBrowser;
                    // A popup that hosts a browser stays open here, because
                    // OnBrowserMouseOverBrowserChanged closes it.
                    if (!ContainsBrowser(qap, out qapBrowser) && !mouseOver)
                    {
                        qap.IsOpen = false;
                    }
                }
            }
        }

        private static void OnBrowserMouseOverBrowserChanged(object sender, bool isMouseOverBrowser)
        {
            BrowserControl browser = sender as BrowserControl;
            if (browser != null)
            {
                if (!isMouseOverBrowser)
                {
                    // Walks up from the browser to its hosting popup. If none is found, nothing is
                    // closed.
                    Popup qap = GetParentPopup(sender as DependencyObject) as Popup;
                    if (qap != null && !qap.IsFocused)
                    {
                        // The handler detaches itself before closing, and each new open subscribes
                        // again.
                        browser.IsMouseOverBrowserChanged -= OnBrowserMouseOverBrowserChanged;
                        qap.IsOpen = false;
                    }
                }
            }
        }

        private async static void OnMouseEnterParenControl(object sender, MouseEventArgs e)
        {
            // Settings, screen reader and sign-in are checked when the pointer enters, before the
            // delay starts.
            if (!QuavaVex.Models.ToolbarSettings.Instance.QapEnabled)
            {
                return;
            }

            if (Win32API.IsScreenReaderOn())
            {
                return;
            }

            Control parent = sender as Control;
            if (parent != null)
            {
                if (!GetRequiresSignIn(parent) || Models.UserAccount.Active.IsSignedIn)
                {
                    Popup qap = GetQAP(parent);
                    if (qap != null)
                    {                        
                        // QapSpeed is used as the delay in milliseconds. After it, the pointer
                        // must still be over the owner and no click may have set IgnoreQap.
                        await Task.Delay((int)QuavaVex.Models.ToolbarSettings.Instance.QapSpeed);

                        if (parent.IsMouseOver && !GetIgnoreQap(qap))
                        {
                            // Entering again while the popup is open closes it, so hovering
                            // toggles the popup.
                            if (qap.IsOpen)
                            {
                                qap.IsOpen = false;
                            }
                            else
                            {
                                qap.IsOpen = true;
                                lastOpenedQap = qap;
                                BrowserControl qapBrowser;
                                // Subscribed on every open and removed by
                                // OnBrowserMouseOverBrowserChanged when it closes the popup.
                                if (ContainsBrowser(qap, out qapBrowser))
                                {
                                    qapBrowser.IsMouseOverBrowserChanged -= OnBrowserMouseOverBrowserChanged;
                                    qapBrowser.IsMouseOverBrowserChanged += OnBrowserMouseOverBrowserChanged;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the nearest ancestor Popup, or null when the walk reaches the root. Testing
        /// starts at the element itself. Each visual ancestor's logical parent is also checked,
        /// because content inside a popup sits in a separate visual tree whose chain does not reach
        /// the Popup itself.
        /// </summary>
        private static DependencyObject GetParentPopup(DependencyObject element)
        {
            DependencyObject parent = element;

            while (parent != null)
            {
                if (parent is Popup)
                    break;

                DependencyObject logicalParent = LogicalTreeHelper.GetParent(parent);
                if (logicalParent is Popup)
                {
                    parent = logicalParent;
                    break;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent;
        }

        /// <summary>
        /// Checks the direct Child first, then searches its visual descendants and takes the first
        /// BrowserControl found.
        /// </summary>
        private static bool ContainsBrowser(Popup qap, out BrowserControl browser)
        {
            browser = qap.Child as BrowserControl;
            if (browser == null)
            {
                browser = qap.Child.FindVisualChildren<BrowserControl>().FirstOrDefault();
            }
            return browser != null;
        }
    }
}
