using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading.Tasks;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Views
{
    /// <summary>Interaction logic for OptimizationInProgress.xaml</summary>
    public partial class OptimizationInProgress : Window
    {
        private bool _firstRender = true;

        /// <summary>The action to perform during the optimization window.</summary>
        public Action OptimizationAction { get; set; }
        /// <summary>A task encapsulating the optimization task, if this ran async.</summary>
        public Task OptimizationTask { get; private set; }
        /// <summary>True if this optimization must block, false if this task can be run async.</summary>
        public bool MustBlock { get; set; }

        /// <summary>Creates a new instance of the <see cref="OptimizationInProgress"/> class.</summary>
        public OptimizationInProgress()
        {
            InitializeComponent();
        }

        public bool OptimizationComplete { get; set; }

        public void SetTitle(string inTitle)
        {
            this.Title = inTitle;
        }

        public void SetMessage(string inMessage)
        {
            this.Message.Text = inMessage;
        }

        public void OptimizationDone()
        {
            this.OptimizationComplete = true;
        }

        private void CloseDialog_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.OptimizationComplete;
        }

        private void CloseDialog_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>Call this when finishing across threads in order for the user to see an orderly closing.</summary>
        private void FinishAndClose()
        {
            try
            {
                OptimizationComplete = true;
                this.StartOnUiThread(() =>
                {
                    SystemCommands.CloseWindow(this);
                });
            }
            catch (Exception)
            {
            }
        }

        private void OptimizationInProgress_OnContentRendered(object sender, EventArgs e)
        {
            // Just in case...
            if (_firstRender)
            {
                _firstRender = false;
                try
                {
                    // Some tasks hate being threaded on startup so we have to block anyway
                    // or there's no task at all
                    if (MustBlock || OptimizationAction == null)
                    {
                        OptimizationAction?.Invoke();
                        FinishAndClose();
                    }
                    else
                    {
                        // Just do the deed
                        OptimizationTask = Task.Run(() =>
                        {
                            try
                            {
                                OptimizationAction.Invoke();
                            }
                            finally
                            {
                                FinishAndClose();
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    FinishAndClose();
                }
            }
        }
    }
}
