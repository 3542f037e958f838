/*
 * Prompts for one line of text. The full constructor builds an OK command that passes the typed
 * text to the callback and then closes the window. The parameterless constructor wires no command,
 * so its OK button does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Controls;
using QuavaVex.Models;
using QuavaVex.ViewModels;
using MahApps.Metro;
using MahApps.Metro.Controls;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for InputBox.xaml
    /// </summary>
    public partial class InputBox : System.Windows.Window, IView
    {
        public System.Windows.Input.ICommand OKCommand;
        
        public delegate void InputBoxCommand(String userInput);
        private InputBoxCommand OKCallback;

        public InputBox() 
        {
            InitializeComponent();
        }

        public InputBox(string promptMessage, InputBoxCommand callback, String Title = null, String OkButtonText = null, String disclaimerText = "")
        {
            this.OKCallback = callback;
            // Built before InitializeComponent and assigned to the button afterwards; closing the
            // window any other way never calls the callback, and a null callback just closes it.
            this.OKCommand = new DelegateCommand(() =>
            {
                if (this.OKCallback != null)
                {
                    this.OKCallback.Invoke(this.Edit.Text);
                }

                this.Close();
            });

            InitializeComponent();

            if (!String.IsNullOrWhiteSpace(Title))
                this.Title = Title;

            if (!String.IsNullOrWhiteSpace(OkButtonText))
                this.btnOK.Content = OkButtonText;

            this.Prompt.Content = promptMessage;
            btnOK.Command = OKCommand;

            // Unlike the title and button text, a whitespace-only disclaimer is still shown, since
            // only null or empty text skips it.
            if (!String.IsNullOrEmpty(disclaimerText))
            {
                Disclaimer.Text = disclaimerText;
                Disclaimer.Visibility = Visibility.Visible;
            }
        }
    }
}
