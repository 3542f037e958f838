// Lists a mail's attachments and removes the ones the user detaches from the caller's collection.
using System.Collections.ObjectModel;
using QuavaVex.Models;
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class DetachFilesWindow : IMailAttachmentHandler
    {
        public DetachFilesWindow()
        {
            InitializeComponent();
            DataContext = new DetachFilesWindowViewModel { FinishInteraction = Close };
        }

        public void SetAttachments(ObservableCollection<IAttachmentInfo> attachments)
        {
            ((DetachFilesWindowViewModel)DataContext).Attachments = attachments;
        }
    }
}
