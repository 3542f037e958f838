namespace QuavaVex.MailInterfaces
{
    /// <summary>
    /// Callback Interface. Mail class that inherits from MailzillaMailPlusBase implements the 
    ///     NoitifyOfAChange method to match the IMailInfo being passed in and invoke the
    ///     NotifyPropertyChanged method for the matching property.
    /// </summary>
    public interface INotifyMailChanged
    {
        void NoitifyOfAChange(IMailInfo changedMail);
    }
}
