/*
 * Gives the personalization settings view one command that forwards each button's string parameter
 * to the shared CommandHandler, with null as the second argument.
 */
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class PersonalizationSettingsControlViewModel : BindableBase
    {
        public PersonalizationSettingsControlViewModel()
        {
            this.OnButtonCommand = new DelegateCommand<string>((string commandParam) =>  {
                CommandHandler.Instance.HandleCommand(commandParam, null); });
        }
        public ICommand OnButtonCommand { get; private set; }
    }
}
