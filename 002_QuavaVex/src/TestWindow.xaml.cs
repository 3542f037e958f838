/*
 * Implements IStringContextContainer and ICloseHandler. It keeps whatever string SetContext
 * receives in ConstructorParameter and exposes its menu bar and loadable toolbar grid.
 * CloseHandlerCalled records that OnWindowClosing has run. The click, load and resize handlers do
 * nothing, and TestMethod only logs.
 */
using System.Windows;
using System.Windows.Controls;

using QuavaVex.Util;
using QuavaVex.Models;

using NLog;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for TestWindow.xaml
    /// </summary>
    public partial class TestWindow : Window, IStringContextContainer, ICloseHandler
    {
        /// <summary>
        /// A static logger shared by every instance.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("TestWindow");

        public TestWindow()
        {
            InitializeComponent();
            // Starts false, and only OnWindowClosing sets it to true.
            this.CloseHandlerCalled = false;
        }

        public bool CloseHandlerCalled { get; set; }

        public void TestMethod()
        {
            _logger.Info("TestMethod");
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Toolbar_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Toolbar_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void theToolbarCarosel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        public System.Windows.Controls.Menu GetMenuBar() { return this.FullMenuBar; }
        public System.Windows.Controls.Grid GetLoadableToolBar() { return this.LoadableToolbar; }

        #region " IStringContextContainer Implementation "
        public string ConstructorParameter { get; set; }
        public void SetContext(string context) { this.ConstructorParameter = context; }
        #endregion

        /// <summary>
        /// The force argument is ignored, and the method returns true every time.
        /// </summary>
        public bool OnWindowClosing(bool force)
        {
            this.CloseHandlerCalled = true;
            return true;
        }

    }
}
