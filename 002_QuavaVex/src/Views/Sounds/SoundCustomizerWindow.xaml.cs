/*
 * Hosts the sound customiser, creating its own view model as the data context and keeping the
 * asset list in step with the chosen category.
 */
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO.Compression;
using QuavaVex.Models;
using System.Web;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Views.Sounds
{
    /// <summary>
    /// Interaction logic for SoundCustomizerWindow.xaml
    /// </summary>
    public partial class SoundCustomizerWindow : WindowWithPosition
    {
        public SoundCustomizerWindow()
        {
            InitializeComponent();
            DataContext = new SoundCustomizerViewModel();
        }

        /// <summary>
        /// When the category changes, scrolls the asset list to the first sound in that category;
        /// if no sound matches, the list stays where it is.
        /// </summary>
        private void CategoryChanged(object sender, SelectionChangedEventArgs e)
        {
            var soundData = ViewModel.Sounds.FirstOrDefault(s => s.Category == ViewModel.SelectedCategory);
            if (soundData != null)
                soundAssetList.ScrollIntoView(soundData);
        }

        private SoundCustomizerViewModel ViewModel => DataContext as SoundCustomizerViewModel;
    }
}
