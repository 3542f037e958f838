/*
 * Code-behind for the mail signature editor, a browser-hosted editor whose script calls back into
 * .NET. The constructor registers a TinyMceInteractionHandler under clrCallbacks, and after each
 * frame load a script binds that name in the page. When the editor reports new content, the
 * handler writes it to the view model's SignatureContent on the UI thread.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using QuavaVex.Controls;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.ViewModels;
using System.Windows;
using System;
using CefSharp;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for SignatureSettings.xaml
    /// </summary>
    public partial class SignatureSettings : IView
    {
        private IDictionary<string, object> javaScriptCallbacks;

        public SignatureSettings()
        {
            InitializeComponent();

            // This handler is where the JS code from the editor calls back to .Net/the application.
            TinyMceInteractionHandler handler = new TinyMceInteractionHandler(Model);
            // The handler keeps whatever view model DataContext holds at this moment; later
            // DataContext changes don't reach it.
            signatureEditor.Browser.JavascriptObjectRepository.Register("clrCallbacks", handler);
            Model.SetEditor(signatureEditor);
            BuildEditorContextMenu();
        }

        #region Private Members

        private SignatureSettingsViewModel Model
        {
            get { return this.DataContext as SignatureSettingsViewModel; }
        }

        public IDictionary<string, object> JavaScriptCallbacks
        {
            get
            {
                // Built on first read, with its own handler instance separate from the one
                // registered in the constructor.
                return javaScriptCallbacks ?? (javaScriptCallbacks = new Dictionary<string, object>
                {
                    {"clrCallbacks", new TinyMceInteractionHandler(Model)}
                });
            }
        }

        private void BuildEditorContextMenu()
        {
            signatureEditor.ContextMenuExtension = new BrowserContextMenuList
            {
                {"-", null},
                {Properties.Resources.InsertImage, Model.InsertImagesCommand}
            };
        }

        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps repeated Loaded events from attaching it
            // twice.
            signatureEditor.Browser.FrameLoadEnd -= OnFrameLoadEnded;
            signatureEditor.Browser.FrameLoadEnd += OnFrameLoadEnded;

            // Loaded can run while the page is hidden, so the view model is told only when the
            // page is shown.
            if (IsVisible)
            {
                Model.OnParentTabSelected();
            }
        }

        private void OnFrameLoadEnded(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // Runs after every frame load because a newly loaded page doesn't keep the binding;
            // the script call isn't awaited.
            signatureEditor.Browser.GetMainFrame().ExecuteJavaScriptAsync("(async function (){await CefSharp.BindObjectAsync(\"clrCallbacks\", \"clrCallbacks\"); })();");
        }
        #region TinyMce Callback Handler

        public class TinyMceInteractionHandler : ITinyMceInteractionHandler
        {
            public TinyMceInteractionHandler(SignatureSettingsViewModel model)
            {
                Model = model;
            }

            protected SignatureSettingsViewModel Model { get; private set; }

            public void ContentChanged(string content)
            {
                // CefSharp calls bound objects off the UI thread, so the write is marshalled.
                // Invoke blocks until the write finishes, and nothing happens when there is no
                // Application.
                Application.Current?.Dispatcher?.Invoke(() => Model.SignatureContent = content);
            }

            public string BrowseImages()
            {
                return string.Empty;
            }

            public void AddToEmbeddedImages(string fileName)
            {
            }

            public string LoadTextFile()
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
