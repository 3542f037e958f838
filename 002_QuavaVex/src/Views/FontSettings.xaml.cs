/*
 * Code-behind for the mail font settings view. It only loads its XAML, so all of the view's
 * behavior lives in the markup and in whatever it binds to.
 */
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Controls;
using QuavaVex.Events;
using QuavaVex.Models;
using Microsoft.ApplicationInsights;
using InkCanvas = System.Windows.Controls.InkCanvas;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using QuavaVex.ViewModels;
using QuavaVex.ExtensionMethods;
using System.Windows.Input;

namespace QuavaVex.Views
{
    public partial class FontSettings
    {

        public FontSettings()
        {
            InitializeComponent();
        }
    }
   
}
