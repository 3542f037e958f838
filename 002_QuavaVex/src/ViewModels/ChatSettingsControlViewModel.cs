/*
 * View model that exposes ChatSettings.Instance for binding. Its constructor calls GetSettings on
 * that instance before any view reads it.
 */
using System.Security.Cryptography.X509Certificates;
using System.Media;
using System.Runtime.CompilerServices;
using System.Windows;

using System.Security;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Properties;
using Microsoft.Practices.Prism.Mvvm;

using QuavaVex.Models;
using QuavaVex.Util;

using Image = System.Drawing.Image;

namespace QuavaVex.ViewModels
{
    public class ChatSettingsControlViewModel : BindableBase
    {
        public ChatSettingsControlViewModel()
        {
            Settings.GetSettings();
        }

        public ChatSettings Settings
        {
            // Reads ChatSettings.Instance on each access rather than keeping a reference of its
            // own.
            get { return ChatSettings.Instance; }
        }
    }
}
