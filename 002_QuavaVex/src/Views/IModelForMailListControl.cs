/*
 * Model contract for the mail list control. It exposes the messages as an ICollectionView, along
 * with the current folder, folder list, selected rows and commands for creating folders and for
 * moving and saving messages. The view passes in its navigation and locate-message delegates
 * through the two Set methods. It raises PropertyChanged for binding, and because it is
 * IDisposable, owners should dispose it when the control goes away.
 */
using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using QuavaVex.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace QuavaVex.Views
{
  public interface IModelForMailListControl : IDisposable
  {
    void SetNavigateListAction(MailListViewModel.NavigateListActionDelegate action);
    void SetLocateMessageInViewAction(MailListViewModel.LocateMessageInViewDelegate action);
    /// <summary>
    /// Takes the number of messages about to be deleted and returns a bool answer.
    /// </summary>
    bool ConfirmDeleteMail(int deleteMailCount);
    /// <summary>
    /// Deletes the given rows; ConfirmDeleteMail is the separate confirmation step.
    /// </summary>
    void DeleteMail(IEnumerable<IMailInfo> deletedRows);
    void LaunchItem(object row);
    void RefreshMessagesIndexes();
    event PropertyChangedEventHandler PropertyChanged;
    MailboxActionType Mode { get; }
    System.ComponentModel.ICollectionView MailList { get; }
    double IconWidth { get; }
    MailFolderBase CurrentFolder { get; }
    bool ShowHeaderAd { get; }
    Util.ObservableCollectionWithAppend<MailFolderBase> MailFolders { get; }
    ICommand CreateFolderCommand { get; }
    ICommand CreateFolderContextCommand { get; }
    ICommand MoveMessagesCommand { get; }
    ICommand MoveToNewFolderCommand { get; }
    ICommand SaveMessageOnLanravexCommand { get; }
    ICommand SaveMessagesLocalCommand { get; }
    IList<IMailInfo> SelectedRows { get; set; }
    DateTime DataChangeTimeout { get; set; }
  }
}
