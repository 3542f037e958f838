/*
 * View model for a confirmation dialog about deleting contacts. SetContext receives the deletion
 * mode and sets IsCategory and IsGroup so the view can adapt to it. DeleteCommand publishes
 * ContactDeleteConfirmed with the chosen mode, and both commands close the dialog through
 * CloseViewAction.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
  public class DeleteContactsConfirmationViewModel : BindableBase, IObjectContextContainer
  {
    private bool isCategory;
    private bool isGroup;

    public DeleteContactsConfirmationViewModel()
    {
      this.DeleteCommand = new DelegateCommand<ContactDeletionMode?>(new Action<ContactDeletionMode?>(this.DeleteContact));
      this.CancelCommand = new DelegateCommand(new Action(this.DiscardChanges));
    }

    public bool IsCategory
    {
      get => this.isCategory;
      set => this.SetProperty<bool>(ref this.isCategory, value, nameof (IsCategory));
    }

    public bool IsGroup
    {
      get => this.isGroup;
      set => this.SetProperty<bool>(ref this.isGroup, value, nameof (IsGroup));
    }

    public Action CloseViewAction { get; set; }

    public ICommand DeleteCommand { get; private set; }

    public ICommand CancelCommand { get; private set; }

    private void CloseView()
    {
      // The host may leave CloseViewAction unset, in which case closing does nothing.
      if (this.CloseViewAction == null)
        return;
      this.CloseViewAction();
    }

    private void DiscardChanges() => this.CloseView();

    private void DeleteContact(ContactDeletionMode? mode)
    {
      // A null mode publishes nothing but still closes the dialog.
      if (mode.HasValue)
        GlobalEventHandler.Instance.GetEvent<ContactDeleteConfirmed>().Publish(mode.Value);
      this.CloseView();
    }

    public void SetContext(object deleteMode)
    {
      // Contexts that are not a ContactDeletionMode are ignored. Each case leaves at most one flag
      // true, and a mode outside the three cases leaves both flags as they were.
      if (!(deleteMode is ContactDeletionMode))
        return;
      switch ((ContactDeletionMode) deleteMode)
      {
        case ContactDeletionMode.Category:
          this.IsCategory = true;
          this.IsGroup = false;
          break;
        case ContactDeletionMode.Group:
          this.IsGroup = true;
          this.IsCategory = false;
          break;
        case ContactDeletionMode.AddressBook:
          this.IsGroup = false;
          this.IsCategory = false;
          break;
      }
    }
  }
}
