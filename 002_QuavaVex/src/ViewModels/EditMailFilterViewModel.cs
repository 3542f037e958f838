/*
 * Backs the dialog that creates or edits a mail filter, in which up to six rows each pair a field
 * (from, to, cc, bcc, subject, body) with text, and a target folder receives matching mail.
 * SetContext loads an existing SavedSearch into those rows, and CanSave tells the view when enough
 * is filled in. OnSaveCommand turns the rows into a query string and sends it through JwsSupport
 * as a new filter, a re-created old-style filter or an update. Afterwards it publishes
 * FiltersEventUpdated and closes the dialog on the UI thread, while the add callback appends the
 * server's result to the MailSettings filter list.
 */
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
  public class EditMailFilterViewModel : BindableBase, IObjectContextContainer
  {
    private static Logger _logger = LogManager.GetLogger(nameof (EditMailFilterViewModel));
    private string _filterName;
    private ObservableCollection<EditMailFilterViewModel.filterOnSource> _filterOnSource;
    private ObservableCollection<MailFolderBase> _targetFolders;
    private EditMailFilterViewModel.filterOnSource _filter1Source;
    /// <summary>
    /// Row 1 text starts empty while the other rows start null; CanSave and the query builder treat
    /// both the same.
    /// </summary>
    private string _filter1Text = string.Empty;
    private EditMailFilterViewModel.filterOnSource _filter2Source;
    private string _filter2Text;
    private EditMailFilterViewModel.filterOnSource _filter3Source;
    private string _filter3Text;
    private EditMailFilterViewModel.filterOnSource _filter4Source;
    private string _filter4Text;
    private EditMailFilterViewModel.filterOnSource _filter5Source;
    private string _filter5Text;
    private EditMailFilterViewModel.filterOnSource _filter6Source;
    private string _filter6Text;
    private MailFolderBase _targetFolder;

    public EditMailFilterViewModel()
    {
      this.SaveCommand = new DelegateCommand<string>(new Action<string>(this.OnSaveCommand));
      // Labels come from resources; only the enum value, not the label, goes into the query.
      this.FilterOnSources = new ObservableCollection<EditMailFilterViewModel.filterOnSource>()
      {
        new EditMailFilterViewModel.filterOnSource(EditMailFilterViewModel.filterOnSourcesEnum.from, Properties.Resources.From),
        new EditMailFilterViewModel.filterOnSource(EditMailFilterViewModel.filterOnSourcesEnum.to, Properties.Resources.ToLabel),
        new EditMailFilterViewModel.filterOnSource(EditMailFilterViewModel.filterOnSourcesEnum.cc, Properties.Resources.CcLabel),
        new EditMailFilterViewModel.filterOnSource(EditMailFilterViewModel.filterOnSourcesEnum.bcc, Properties.Resources.BccLabel),
        new EditMailFilterViewModel.filterOnSource(EditMailFilterViewModel.filterOnSourcesEnum.subject, Properties.Resources.Subject),
        new EditMailFilterViewModel.filterOnSource(EditMailFilterViewModel.filterOnSourcesEnum.body, Properties.Resources.MessageLabel)
      };
      this.TargetFolders = new ObservableCollection<MailFolderBase>();
      // Takes a snapshot of the folder list at construction; later changes in MailSettings show up
      // only if BuildFolderList runs again.
      this.BuildFolderList();
    }

    public ICommand SaveCommand { get; private set; }

    public Action CloseAction { get; set; }

    /// <summary>
    /// Set by SetContext when the loaded filter is old-style; OnSaveCommand then adds it anew
    /// instead of updating it.
    /// </summary>
    public bool OldTypeFilter { get; set; }

    /// <summary>
    /// Stays true until SetContext loads an existing filter, and decides whether saving adds or
    /// updates.
    /// </summary>
    public bool NewFilter { get; set; } = true;

    /// <summary>
    /// Copied from the loaded filter and sent back unchanged on update; -1 and the empty FilterId
    /// remain when nothing was loaded.
    /// </summary>
    public long FilterPriority { get; set; } = -1;

    public string FilterId { get; set; } = string.Empty;

    public string FilterName
    {
      get => this._filterName;
      set
      {
        this._filterName = value;
        this.OnPropertyChanged<string>(() => this.FilterName);
        // The name is one of CanSave's inputs, so its change is raised as well.
        this.OnPropertyChanged("CanSave");
      }
    }

    public ObservableCollection<EditMailFilterViewModel.filterOnSource> FilterOnSources
    {
      get => this._filterOnSource;
      set => this._filterOnSource = value;
    }

    public ObservableCollection<MailFolderBase> TargetFolders
    {
      get => this._targetFolders;
      set => this._targetFolders = value;
    }

    public EditMailFilterViewModel.filterOnSource Filter1Source
    {
      get => this._filter1Source;
      set
      {
        this._filter1Source = value;
        this.OnPropertyChanged<EditMailFilterViewModel.filterOnSource>(() => this.Filter1Source);
      }
    }

    public string Filter1Text
    {
      get => this._filter1Text;
      set
      {
        this._filter1Text = value;
        this.OnPropertyChanged<string>(() => this.Filter1Text);
        this.OnPropertyChanged("CanSave");
      }
    }

    /// <summary>
    /// The setters for rows 2 to 6 also make SaveCommand re-query whether it can execute; row 1's
    /// setters only raise property changes.
    /// </summary>
    public EditMailFilterViewModel.filterOnSource Filter2Source
    {
      get => this._filter2Source;
      set
      {
        this._filter2Source = value;
        this.OnPropertyChanged("Filter2Source");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public string Filter2Text
    {
      get => this._filter2Text;
      set
      {
        this._filter2Text = value;
        this.OnPropertyChanged("Filter2Text");
        this.OnPropertyChanged("CanSave");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public EditMailFilterViewModel.filterOnSource Filter3Source
    {
      get => this._filter3Source;
      set
      {
        this._filter3Source = value;
        this.OnPropertyChanged("Filter3Source");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public string Filter3Text
    {
      get => this._filter3Text;
      set
      {
        this._filter3Text = value;
        this.OnPropertyChanged("Filter3Text");
        this.OnPropertyChanged("CanSave");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public EditMailFilterViewModel.filterOnSource Filter4Source
    {
      get => this._filter4Source;
      set
      {
        this._filter4Source = value;
        this.OnPropertyChanged("Filter4Source");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public string Filter4Text
    {
      get => this._filter4Text;
      set
      {
        this._filter4Text = value;
        this.OnPropertyChanged("Filter4Text");
        this.OnPropertyChanged("CanSave");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public EditMailFilterViewModel.filterOnSource Filter5Source
    {
      get => this._filter5Source;
      set
      {
        this._filter5Source = value;
        this.OnPropertyChanged("Filter5Source");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public string Filter5Text
    {
      get => this._filter5Text;
      set
      {
        this._filter5Text = value;
        this.OnPropertyChanged("Filter5Text");
        this.OnPropertyChanged("CanSave");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public EditMailFilterViewModel.filterOnSource Filter6Source
    {
      get => this._filter6Source;
      set
      {
        this._filter6Source = value;
        this.OnPropertyChanged("Filter6Source");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public string Filter6Text
    {
      get => this._filter6Text;
      set
      {
        this._filter6Text = value;
        this.OnPropertyChanged("Filter6Text");
        this.OnPropertyChanged("CanSave");
        ((DelegateCommandBase) this.SaveCommand).RaiseCanExecuteChanged();
      }
    }

    public MailFolderBase TargetFolder
    {
      get => this._targetFolder;
      set
      {
        this._targetFolder = value;
        this.OnPropertyChanged<MailFolderBase>(() => this.TargetFolder);
        this.OnPropertyChanged("CanSave");
      }
    }

    /// <summary>
    /// True only when the name has non-whitespace text, a target folder is chosen and at least one
    /// row has non-empty text. For example, name "Work", a folder and Filter3Text "x" give true. A
    /// text of only spaces counts here, though OnSaveCommand leaves it out of the query.
    /// </summary>
    public bool CanSave
    {
      get
      {
        if (string.IsNullOrWhiteSpace(this.FilterName) || this.TargetFolder == null)
          return false;
        return !string.IsNullOrEmpty(this.Filter1Text) || !string.IsNullOrEmpty(this.Filter2Text) || !string.IsNullOrEmpty(this.Filter3Text) || !string.IsNullOrEmpty(this.Filter4Text) || !string.IsNullOrEmpty(this.Filter5Text) || !string.IsNullOrEmpty(this.Filter6Text);
      }
    }

    /// <summary>
    /// Ignores contexts that are not a SavedSearch. Loading one marks the dialog as editing and
    /// copies name, priority and id before filling the rows.
    /// </summary>
    public void SetContext(object context)
    {
      SavedSearch savedSearch = context as SavedSearch;
      if (savedSearch == null)
        return;
      this.NewFilter = false;
      if (savedSearch.OldStyleFilter)
        this.OldTypeFilter = true;
      this.FilterName = savedSearch.name;
      this.FilterPriority = savedSearch.priority;
      this.FilterId = savedSearch.id;
      savedSearch.ParseRawQuery();
      // Non-empty fields are collected in the fixed order to, from, cc, bcc, subject, body and
      // fill rows from the top. A search with from and subject sets row 1 to from and row 2 to
      // subject, leaving rows 3 to 6 untouched.
      TupleList<EditMailFilterViewModel.filterOnSourcesEnum, string> filters = new TupleList<EditMailFilterViewModel.filterOnSourcesEnum, string>();
      if (!string.IsNullOrEmpty(savedSearch.to))
        filters.Add(EditMailFilterViewModel.filterOnSourcesEnum.to, savedSearch.to);
      if (!string.IsNullOrEmpty(savedSearch.from))
        filters.Add(EditMailFilterViewModel.filterOnSourcesEnum.from, savedSearch.from);
      if (!string.IsNullOrEmpty(savedSearch.cc))
        filters.Add(EditMailFilterViewModel.filterOnSourcesEnum.cc, savedSearch.cc);
      if (!string.IsNullOrEmpty(savedSearch.bcc))
        filters.Add(EditMailFilterViewModel.filterOnSourcesEnum.bcc, savedSearch.bcc);
      if (!string.IsNullOrEmpty(savedSearch.subject))
        filters.Add(EditMailFilterViewModel.filterOnSourcesEnum.subject, savedSearch.subject);
      if (!string.IsNullOrEmpty(savedSearch.body))
        filters.Add(EditMailFilterViewModel.filterOnSourcesEnum.body, savedSearch.body);
      try
      {
        if (filters.Count >= 1)
        {
          // First throws if FilterOnSources has no entry for the field; the catch below logs that
          // and skips the remaining assignments.
          this.Filter1Source = this.FilterOnSources.First(s => s.FilterOnSource == filters[0].Item1);
          this.Filter1Text = filters[0].Item2;
        }
        if (filters.Count >= 2)
        {
          this.Filter2Source = this.FilterOnSources.First(s => s.FilterOnSource == filters[1].Item1);
          this.Filter2Text = filters[1].Item2;
        }
        if (filters.Count >= 3)
        {
          this.Filter3Source = this.FilterOnSources.First(s => s.FilterOnSource == filters[2].Item1);
          this.Filter3Text = filters[2].Item2;
        }
        if (filters.Count >= 4)
        {
          this.Filter4Source = this.FilterOnSources.First(s => s.FilterOnSource == filters[3].Item1);
          this.Filter4Text = filters[3].Item2;
        }
        if (filters.Count >= 5)
        {
          this.Filter5Source = this.FilterOnSources.First(s => s.FilterOnSource == filters[4].Item1);
          this.Filter5Text = filters[4].Item2;
        }
        if (filters.Count >= 6)
        {
          this.Filter6Source = this.FilterOnSources.First(s => s.FilterOnSource == filters[5].Item1);
          this.Filter6Text = filters[5].Item2;
        }
        // The stored folder id carries an F prefix, and Replace removes every F, so "F12" becomes
        // "12" before it is matched against folder ids. An empty decorations list throws here,
        // leaving TargetFolder unset.
        string targetFolderId = savedSearch.decorations[0].id.Replace("F", "");
        this.TargetFolder = this.TargetFolders.FirstOrDefault<MailFolderBase>(f => f.Id == targetFolderId);
      }
      catch (Exception)
      {
        // Values assigned before the failure stay in place.
        _logger.Error("Exception while setting context");
      }
    }

    /// <summary>
    /// Builds the query from rows whose text is not whitespace, in row order. Each row adds its
    /// field name, a colon, the text wrapped in backslash-escaped quotes, and a space. Rows
    /// from/alice and subject/report give from:\"alice\" subject:\"report\" followed by a trailing
    /// space.
    /// </summary>
    public void OnSaveCommand(string cmd)
    {
      string response;
      string query = string.Empty;
      if (!string.IsNullOrWhiteSpace(this.Filter1Text))
        query = query + this.Filter1Source.FilterOnSource.ToString() + ":\\\"" + this.Filter1Text + "\\\" ";
      if (!string.IsNullOrWhiteSpace(this.Filter2Text))
        query = query + this.Filter2Source.FilterOnSource.ToString() + ":\\\"" + this.Filter2Text + "\\\" ";
      if (!string.IsNullOrWhiteSpace(this.Filter3Text))
        query = query + this.Filter3Source.FilterOnSource.ToString() + ":\\\"" + this.Filter3Text + "\\\" ";
      if (!string.IsNullOrWhiteSpace(this.Filter4Text))
        query = query + this.Filter4Source.FilterOnSource.ToString() + ":\\\"" + this.Filter4Text + "\\\" ";
      if (!string.IsNullOrWhiteSpace(this.Filter5Text))
        query = query + this.Filter5Source.FilterOnSource.ToString() + ":\\\"" + this.Filter5Text + "\\\" ";
      if (!string.IsNullOrWhiteSpace(this.Filter6Text))
        query = query + this.Filter6Source.FilterOnSource.ToString() + ":\\\"" + this.Filter6Text + "\\\" ";
      if (this.NewFilter)
      {
        // A new filter goes after the last one in the list, taking its priority plus one but never
        // above 1999. A last priority of 5 gives 6, 1999 stays 1999, and an empty list gives 1.
        long priority = MailSettings.Instance.MailFiltersList.LastOrDefault<SavedSearch>()?.priority ?? 0L;
        if (priority < 1999L)
          ++priority;
        JwsSupport.Instance.AddMailFilter(out response, query, this.FilterName, null, this.TargetFolder.Id, null, priority, null, new WebRequestJsonReader(this.AddMailFiltersCallback));
      }
      else if (this.OldTypeFilter)
      {
        // An old-style filter is added anew at priority 1999. A locally built SavedSearch, parsed
        // from the same query and carrying the folder's display name, is then published to
        // listeners.
        JwsSupport.Instance.AddMailFilter(out response, query, this.FilterName, null, this.TargetFolder.Id, null, 1999L, null, new WebRequestJsonReader(this.AddMailFiltersCallback));
        SavedSearch savedSearch = new SavedSearch();
        savedSearch.name = this.FilterName;
        savedSearch.rawQuery = query;
        savedSearch.ParseRawQuery();
        savedSearch.DestinationFolderName = this.TargetFolder.DisplayName;
        GlobalEventHandler.Instance.GetEvent<FiltersEventUpdated>().Publish(savedSearch);
      }
      else
      {
        // The cached entry is edited in place so the list reflects the change, then the update is
        // sent with the original priority.
        SavedSearch savedSearch = MailSettings.Instance.MailFiltersList.FirstOrDefault<SavedSearch>(x => x.id == this.FilterId);
        if (savedSearch != null)
        {
          savedSearch.rawQuery = query;
          savedSearch.name = this.FilterName;
          // Restores the F prefix that SetContext strips; decorations needs at least one element.
          savedSearch.decorations[0].id = "F" + this.TargetFolder.Id;
          savedSearch.priority = this.FilterPriority;
        }
        JwsSupport.Instance.UpdateMailFilter(out response, null, this.FilterId, query, this.TargetFolder.Id, this.FilterName, null, null, this.FilterPriority);
        GlobalEventHandler.Instance.GetEvent<FiltersEventUpdated>().Publish(null);
      }
      // Published after every branch, so listeners refresh whichever path ran.
      GlobalEventHandler.Instance.GetEvent<FiltersEventUpdated>().Publish(null);
      // The host must set CloseAction before saving; it runs on the UI thread.
      this.StartOnUiThread(() => this.CloseAction(), false);
    }

    /// <summary>
    /// Handles the reply to AddMailFilter by turning the result object into a SavedSearch and
    /// appending it to the filter list only while an account is signed in. Failures are logged, and
    /// true is returned in every case.
    /// </summary>
    public bool AddMailFiltersCallback(JObject data, WebRequestState request)
    {
      try
      {
        SavedSearch savedSearch = data["result"].ToObject<SavedSearch>();
        if (savedSearch != null && UserAccount.Active.IsSignedIn)
          MailSettings.Instance.MailFiltersList.Add(savedSearch);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Exception fetching mail filters.");
      }
      return true;
    }

    public void BuildFolderList()
    {
      // Replaces TargetFolders with a new collection copied from MailSettings.FilterFolders; this
      // setter raises no property change.
      this.TargetFolders = new ObservableCollection<MailFolderBase>(MailSettings.Instance.FilterFolders);
    }

    /// <summary>
    /// Pairs a field value with its display label for the row pickers. SetContext matches on
    /// FilterOnSource, and the query writes it out.
    /// </summary>
    public class filterOnSource
    {
      public filterOnSource(EditMailFilterViewModel.filterOnSourcesEnum type, string description)
      {
        this.FilterOnSource = type;
        this.FilterOnName = description;
      }

      public EditMailFilterViewModel.filterOnSourcesEnum FilterOnSource { get; set; }

      public string FilterOnName { get; set; }
    }

    /// <summary>
    /// Member names are written into the query through ToString, so renaming one changes the text
    /// sent to the server.
    /// </summary>
    public enum filterOnSourcesEnum
    {
      from,
      to,
      cc,
      bcc,
      subject,
      body,
    }
  }
}
