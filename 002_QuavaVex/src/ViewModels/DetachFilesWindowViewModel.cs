/*
 * Lets the user remove attachments from a bound list after confirming. DetachCommand takes the
 * view's selected items and picks a confirmation text for all or some files. On Yes it removes
 * each chosen item from Attachments. CloseCommand only invokes FinishInteraction, so the owner
 * must assign that action first or the call throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.ViewModels
{
	public class DetachFilesWindowViewModel : BindableBase
	{
		public DetachFilesWindowViewModel()
		{
			CloseCommand = new DelegateCommand(() =>
			{
				FinishInteraction();
			});
			DetachCommand = new DelegateCommand<IList>(selectedItems =>
			{
				if (selectedItems != null)
				{
					// Equal counts pick the all-files message, e.g. 3 selected of 3 attachments; 2
					// of 3 picks the selected-files message.
					string text = (selectedItems.Count == Attachments.Count) ? Properties.Resources.DetachAllFilesConfimrationMessage : Properties.Resources.DetachSelectedFilesConfirmationMessage;
					if (DialogHandler.ShowMessage(Properties.Resources.DetachFileWindowTitle, text, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk) == System.Windows.MessageBoxResult.Yes)
					{
						// Copies the selection before removing, since a selection tied to
						// Attachments can shrink while it is being enumerated.
						foreach (IAttachmentInfo attachmentInfo in new List<IAttachmentInfo>(selectedItems.Cast<IAttachmentInfo>()))
						{
							Attachments.Remove(attachmentInfo);
						}
					}
				}
			});
		}
		public ObservableCollection<IAttachmentInfo> Attachments
		{
			get
			{
				return attachments;
			}
			set
			{
				SetProperty<ObservableCollection<IAttachmentInfo>>(ref attachments, value, "Attachments");
			}
		}
		public Action FinishInteraction
		{
			get;
			set;
		}
		public System.Windows.Input.ICommand CloseCommand
		{
			get;
			set;
		}
		public System.Windows.Input.ICommand DetachCommand
		{
			get;
			set;
		}
		private ObservableCollection<IAttachmentInfo> attachments;
	}
}
