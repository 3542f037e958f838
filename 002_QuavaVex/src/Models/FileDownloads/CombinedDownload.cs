/*
 * Tracks one file download or attachment import as a row of the combinedDownloads table, mapped
 * through LINQ to SQL attributes. A caller creates it and opens SaveStream to write a file to
 * disk, or leaves SaveStream null to store the data as a blob. It then feeds data through the
 * DownloadProgress overloads and ends with DownloadComplete or DownloadError. With a stream,
 * EndFileDownload hashes the written file and moves it to its final name; without one,
 * EndAttachmentImport hashes the data and inserts a FileBlobData row. Writes go through DbContext
 * or through the SqlExecute/ConnectionWrapper pair, under one static lock shared by every
 * instance.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Properties;
using QuavaVex.Util;
using static QuavaVex.Models.Database;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace QuavaVex.Models.FileDownloads
{
	/// <summary>
	/// Id, NameOrPath, SourceUrl and DownloadTime are all marked as primary key, so only the four
	/// together identify a row; FindRowToUpdate and Remove match on the same set.
	/// </summary>
	[Table(Name = "combinedDownloads")]
	public class CombinedDownload : BindableBase, IDataRow, IDisposable
	{
		#region Persisted properties
		/// <summary>
		/// The Guid/UUID of the entry
		/// </summary>
		[Column(IsPrimaryKey = true, Name = "id")]
		public string Id { get; set; }

		[Column(Name = "hash")]
		public string Hash { get; set; }

		private string nameOrPath;
		[Column(IsPrimaryKey = true, Name = "origionalNameOrDownloadPath")]
		public string NameOrPath
		{
			get
			{
				return nameOrPath;
			}
			set
			{
				// SetProperty returns true only when the value really differs, so assigning the
				// same path neither flags nameOrPathChanged nor raises a FileName notification.
				if (SetProperty(ref nameOrPath, value))
				{
					nameOrPathChanged = true;
					OnPropertyChanged(() => FileName);
				}
			}
		}

		[Column(Name = "originalFileName")]
		public string OriginalFileName { get; set; }

		[Column(Name = "totalSize")]
		public long TotalSize { get; set; }

		private string _sourceUrl;
		[Column(IsPrimaryKey = true, Name = "sourceUrl")]
		public string SourceUrl
		{
			get
			{
				return _sourceUrl;
			}
			set
			{
				_sourceUrl = value;
				// Writes the trimmed backing field directly so TrimmedSourceUrl always follows the
				// latest SourceUrl.
				_trimmedSourceUrl = value.TrimJwsURl();
			}
		}

		public void UpdateTrimmedSourceUrl()
		{
			// Recomputes the trimmed column from SourceUrl through the TrimmedSourceUrl setter,
			// which applies TrimJwsURl.
			TrimmedSourceUrl = SourceUrl;
		}

		private string _trimmedSourceUrl;
		[Column(Name = "trimmedSourceUrl")]
		public string TrimmedSourceUrl
		{
			get
			{
				return _trimmedSourceUrl;
			}
			set
			{
				// Every assigned value, including one loaded from the database, is trimmed, so
				// AttachmentDownload can compare it with a trimmed attachment path.
				_trimmedSourceUrl = value.TrimJwsURl();
			}
		}

		[Column(IsPrimaryKey = true, Name = "downloadTime")]
		public long DownloadTime { get; set; }

		public DateTime Date
		{
			get
			{
				return DateUtil.ToDateTime(DownloadTime);
			}
			set
			{
				long newDownloadTime = DateUtil.ToJavaTime(value);
				// Any negative result from DateUtil.ToJavaTime is clamped to 0, so this setter
				// never stores a negative DownloadTime.
				if (newDownloadTime < 0)
				{
					newDownloadTime = 0;
				}
				DownloadTime = newDownloadTime;
			}
		}

		/// <summary>
		/// The absolute path of the file save
		/// </summary>
		public string FullPath
		{
			get
			{
				FileInfo info = null;
				try
				{
					// The FileInfo constructor throws on a null, empty or malformed path, which
					// yields an empty string below; the file's existence is not checked.
					info = new FileInfo(NameOrPath);
				}
				catch (Exception)
				{
				}
				if (info != null)
				{
					return NameOrPath;
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// The File Name of saved element
		/// </summary>
		public string FileName
		{
			get
			{
				string filePath = FullPath;
				if (!string.IsNullOrWhiteSpace(filePath))
				{
					// Only the name part is passed to CorrectFileName; FileExtension below passes
					// the whole path before taking the extension.
					return TextFilter.Instance.CorrectFileName(Path.GetFileName(filePath));
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// The File Extension of saved element
		/// </summary>
		public string FileExtension
		{
			get
			{
				string filePath = FullPath;
				if (!string.IsNullOrWhiteSpace(filePath))
				{
					return Path.GetExtension(TextFilter.Instance.CorrectFileName(filePath));
				}
				return string.Empty;
			}
		}

		private long sizeDownloaded;
		[Column(Name = "sizeDownloaded")]
		public long SizeDownloaded
		{
			get
			{
				return sizeDownloaded;
			}
			set
			{
				SetProperty(ref sizeDownloaded, value);
			}
		}
		//0=not started 1=downloading 2=complete 3=end with error


		[Column(Name = "status")]
		public int Status { get; set; }

		[Column(Name = "error")]
		public int Error { get; set; }

		[Column(Name = "retryable")]
		public bool Retryable { get; set; }

		[Column(Name = "isAttachment")]
		public bool IsAttachment { get; set; }

		public bool NoProgressSubmit
		{
			get
			{
				// When _progressSubmit is false, Save skips committing and InsertOrReplace skips
				// the DbContext submit.
				return !_progressSubmit;
			}
			set
			{
				_progressSubmit = !value;
			}
		}

		/// <summary>
		/// Shared by all instances: when true, EndFileDownload puts the computed hash into the
		/// final file name.
		/// </summary>
		private static bool _useHashInFileName = false;
		public static bool UseHashInFileName
		{
			get
			{
				return _useHashInFileName;
			}
			set
			{
				_useHashInFileName = value;
			}
		}

		public bool IsWebDownload
		{
			get
			{
				return !IsAttachment && !string.IsNullOrEmpty(SourceUrl);
			}
		}

		private bool _progressSubmit = true;
		#endregion

		private IMailInfo _mailHeader = null;
		/// <summary>
		/// Get the (cached) email header of the email that was downloaded
		/// </summary>
		/// <returns></returns>
		public IMailInfo GetEmailRow(System.Data.Linq.DataContext userContext = null)
		{
			// The lookup runs only when nothing is cached yet, this is an attachment, Id is set
			// and the user is signed in; Id is used as the mail uid. The source is the Jws message
			// cache or the EmailRow table, depending on JwsSupport.UseJwsApi.
			if (_mailHeader == null && IsAttachment && !string.IsNullOrEmpty(Id))
			{
				if (UserAccount.Active.IsSignedIn)
				{
					if (JwsSupport.UseJwsApi())
					{
						IMailInfo cached = JwsSupport.Instance.MessageCache.FindCachedMessage(Id);
						if (cached != null)
						{
							_mailHeader = new JwsMessageData();
							_mailHeader.ShallowCopy(cached);
						}
					}
					else
					{
						Database.Instance.WithUserContext((context) =>
						{
							var emailRow = context.GetTable<EmailRow>().Where(row => row.uid == Id).SingleOrDefault();
							if (emailRow != null)
							{
								_mailHeader = new EmailRow();
								_mailHeader.ShallowCopy(emailRow);
							}
						}, userContext);
					}
				}
			}
			if (_mailHeader != null)
			{
				// Subject and sender are filled only when still null, while the timestamp is
				// overwritten on every call that finds a header.
				if (_subject == null)
				{
					_subject = _mailHeader.subject;
				}
				if (_sender == null)
				{
					_sender = _mailHeader.senderEmail;
				}
				emailTimestamp = _mailHeader.emailTimestamp;
			}
			else
			{
				// Also reached when the user is not signed in or the row is not an attachment;
				// since _mailHeader stays null, later calls repeat the lookup.
				MailIsUnavailable = true;
			}
			return _mailHeader;
		}

		private string _subject = null;
		public string Subject
		{
			get
			{
				// Lazy: the first read triggers GetEmailRow; if no header is found the value stays
				// null and each read looks again.
				if (_subject == null)
				{
					GetEmailRow();
				}
				return _subject;
			}
		}

		private string _sender = null;
		public string Sender
		{
			get
			{
				if (_sender == null)
				{
					GetEmailRow();
				}
				return _sender;
			}
		}

		private DateTime emailTimestamp = DateTime.MinValue;
		public DateTime EmailTimestamp
		{
			get
			{
				// DateTime.MinValue is the not-yet-loaded marker, so a missing header means a
				// lookup on every read.
				if (emailTimestamp == DateTime.MinValue)
				{
					GetEmailRow();
				}
				return emailTimestamp;
			}
		}

		#region Transient state properties
		/// <summary>
		/// Transient values that are not mapped to columns; whether SaveStream is null decides
		/// between the file path and the blob path in every Download method.
		/// </summary>
		public long SizeSaved { get; set; }
		public FileStream SaveStream { get; set; }
		public string BaseType { get; set; }
		public string SubType { get; set; }
		#endregion

		private bool mailIsUnavailable = false;
		#region	Derived state properties
		public string DownloadContext
		{
			get
			{
				if (IsAttachment)
				{
					// MailIsUnavailable is only set by GetEmailRow, so on a first read it may
					// still be false; the format branch then runs and its EmailTimestamp read
					// triggers the lookup.
					if (MailIsUnavailable)
					{
						return Resources.DownloadManagerMailNoLongerAvailable;
					}
					else
					{
						return string.Format(Resources.DownloadManagerEmailHeaderFormat, EmailTimestamp.ToShortDateString(), Sender, Subject).Trim();
					}
				}
				return SourceUrl;
			}
		}

		public bool MailIsUnavailable
		{
			get
			{
				return mailIsUnavailable;
			}
			private set
			{
				SetProperty(ref mailIsUnavailable, value);
			}
		}
		#endregion

		#region	State transitions

		private static NLog.Logger _logger = LogManager.GetLogger("CombinedDownload");

		/// <summary>
		/// Static, so saves and blob inserts of all downloads are serialized with each other.
		/// </summary>
		private static object _saveLock = new object();

		/// <summary>
		/// The download status
		/// </summary>
		public enum States
		{
			/// <summary>
			/// These values are the ints stored in the status column.
			/// </summary>
			NotStarted = 0,
			Downloading = 1,
			Complete = 2,
			ErrorEnd = 3,
		}

		/// <summary>
		/// Set by the NameOrPath setter and reset nowhere in this class; FindRowToUpdate uses it to
		/// stop matching on the old path.
		/// </summary>
		private bool nameOrPathChanged;

		/// <summary>
		/// Constructor for a Downlaod with out a calculatedHash
		/// </summary>
		/// <param name="sourceUrl">the Url from which the File is downloaded</param>
		/// <param name="totalSize">the expected size of the File in bytes</param>
		/// <param name="nameOrDownloadPath">the name or save path of the File</param>
		public CombinedDownload(string sourceUrl, long totalSize = 0, string nameOrDownloadPath = null)
		{
			Id = Guid.NewGuid().ToString();
			SourceUrl = sourceUrl;
			TotalSize = totalSize;
			NameOrPath = nameOrDownloadPath;
			if (IsUrlLike())
			{
				Retryable = true;
			}

			Status = (int)States.NotStarted;
			Error = 0;
			SizeSaved = SizeDownloaded = 0;
			// Starts as NotStarted with zero sizes, stamped with the current time in the same long
			// format DownloadTime stores.
			DownloadTime = DateUtil.JavaTimeNow();
		}

		private bool IsUrlLike()
		{
			return SourceUrl.Contains(':') || SourceUrl.Contains('.');
		}

		/// <summary>
		/// Leaves every property at its default; _progressSubmit still starts true from its field
		/// initializer.
		/// </summary>
		public CombinedDownload()
		{

		}

		/// <summary>
		/// Records progress only; nothing is written or saved.
		/// </summary>
		public void DownloadProgress(long amtReadSoFar)
		{
			Status = (int)States.Downloading;
			SizeDownloaded = amtReadSoFar;
		}

		public async Task DownloadProgress(Stream downloadData, long amtReadSoFar)
		{
			Status = (int)States.Downloading;
			if (SaveStream != null)
			{
				// The rest of downloadData is appended to the file, and both counters are set to
				// amtReadSoFar.
				Task task = downloadData.CopyToAsync(SaveStream);
				await task;
				SizeSaved = amtReadSoFar;
				SizeDownloaded = amtReadSoFar;
				// With TotalSize 1000, a call at 400 only commits progress and a call at 1000
				// finishes the file; with TotalSize 0 this method never finishes, so
				// DownloadComplete must be called.
				if (TotalSize != 0 && amtReadSoFar >= TotalSize)
				{
					if (task != null)
					{
						task.Wait();
					}
					await SaveStream.FlushAsync();
					SaveStream.Seek(0, SeekOrigin.Begin);
					await EndFileDownload();
				}
				else
				{
					Save();
				}
			}
			else
			{
				// Nothing is buffered here, so on this path the stream passed when the total is
				// reached is the data that gets hashed and stored.
				SizeDownloaded = amtReadSoFar;
				if (TotalSize != 0 && amtReadSoFar >= TotalSize)
				{
					EndAttachmentImport(downloadData);
				}
			}
		}

		public async Task DownloadProgress(byte[] downloadData, long amtReadSoFar, long offset = 0)
		{
			Status = (int)States.Downloading;
			if (SaveStream != null)
			{
				// Writes from index SizeSaved+offset a count of amtReadSoFar-SizeDownloaded bytes,
				// so the buffer must hold everything received so far: with offset 0, SizeSaved 400
				// and amtReadSoFar 700, bytes 400 to 699 are written.
				Task task = SaveStream.WriteAsync(downloadData, (int)(SizeSaved + offset), (int)(amtReadSoFar - SizeDownloaded));
				await task;
				SizeSaved = amtReadSoFar;
				SizeDownloaded = amtReadSoFar;
				if ((TotalSize != 0) && (amtReadSoFar >= TotalSize))
				{
					if (task != null)
					{
						task.Wait();
					}
					await this.SaveStream.FlushAsync();
					await EndFileDownload();
				}
				else
				{
					Save();
				}
			}
			else
			{
				SizeDownloaded = amtReadSoFar;
				if (((TotalSize != 0) && (amtReadSoFar >= TotalSize)))
				{
					// The whole buffer and its offset are passed on; EndAttachmentImport cuts out
					// the TotalSize bytes.
					EndAttachmentImport(downloadData, offset);
				}
			}
		}

		public async Task DownloadComplete(Stream downloadData, long amtReadSoFar)
		{
			if (SaveStream != null)
			{
				await downloadData.CopyToAsync(SaveStream);
				// SizeDownloaded is set to TotalSize, not amtReadSoFar; EndFileDownload rewinds
				// the stream itself before hashing.
				SizeDownloaded = TotalSize;
				await SaveStream.FlushAsync();
				await EndFileDownload();
			}
			else
			{
				SizeDownloaded = TotalSize;
				EndAttachmentImport(downloadData);
			}
		}

		public async Task DownloadComplete(byte[] downloadData, long amtReadSoFar, long offset = 0)
		{
			if (SaveStream != null)
			{
				// Same index arithmetic as the byte-array DownloadProgress overload.
				await SaveStream.WriteAsync(downloadData, (int)(SizeSaved + offset), (int)(amtReadSoFar - SizeDownloaded));
				SizeSaved = amtReadSoFar;
				SizeDownloaded = amtReadSoFar;
				await SaveStream.FlushAsync();
				SaveStream.Seek(0, SeekOrigin.Begin);
				await EndFileDownload();
			}
			else
			{
				SizeDownloaded = TotalSize;
				EndAttachmentImport(downloadData, offset);
			}
		}

		public async Task DownloadError(int error, long amtReadBeforeError)
		{
			if (SaveStream != null)
			{
				Error = error;
				SizeDownloaded = amtReadBeforeError;
				await SaveStream.FlushAsync();
				// EndFileDownload still hashes and moves the partial file and may set Complete;
				// Status is then forced to ErrorEnd below.
				await EndFileDownload();
			}
			else
			{
				SizeDownloaded = amtReadBeforeError;
				// The null argument takes EndAttachmentImport's error branch, which records Error
				// 1 rather than the error code passed in.
				EndAttachmentImport(null);
			}
			Status = (int)States.ErrorEnd;
			Save();
		}

		private async Task EndFileDownload()
		{
			if (SaveStream != null)
			{
				// The whole written file is read back from the start into memory to compute the
				// hash with BaseType.
				SaveStream.Seek(0, SeekOrigin.Begin);
				using (MemoryStream ms = new MemoryStream())
				{
					await SaveStream.CopyToAsync(ms);
					Hash = HashData.HashStream(ms, BaseType);
				}
				string oldSaveFile = SaveStream.Name;

				// The stream is closed before the move, since the file is renamed next.
				SaveStream.Close();

				string newFileName = MakeFileName(UseHashInFileName ? Hash : null);
				try
				{
					// File.Delete does nothing if the target is absent; an existing file at the
					// target is replaced by the move.
					File.Delete(newFileName);
					File.Move(oldSaveFile, newFileName);
					NameOrPath = newFileName;
					Status = (int)States.Complete;
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Failed to move from: {0} to: {1}", oldSaveFile, newFileName);
					// A failed delete or move is logged and the row ends as ErrorEnd, with
					// NameOrPath kept unchanged.
					Status = (int)States.ErrorEnd;
				}
				Save();
			}
			else
			{
				// Without a stream there is no file to finish, so the row ends as ErrorEnd with
				// Error 1.
				Status = (int)States.ErrorEnd;
				Error = 1;
				Save();
			}
		}

		public string MakeFileName(string UuidOrHash)
		{
			string ret;
			// With NameOrPath "C:\d\report.pdf" and "ab12", the result is "C:\d\report.ab12.pdf";
			// with no extension Path.GetExtension returns "" and "C:\d\report" becomes
			// "C:\d\report.ab12". A null or blank argument returns NameOrPath as is.
			if (!string.IsNullOrWhiteSpace(UuidOrHash))
			{
				var origExt = Path.GetExtension(NameOrPath);
				if (origExt != null)
				{
					ret = Path.ChangeExtension(NameOrPath, UuidOrHash + origExt);
				}
				else
				{
					ret = Path.ChangeExtension(NameOrPath, UuidOrHash);
				}
			}
			else
			{
				ret = NameOrPath;
			}
			return ret; //doesn't accounting for SaveStream.Name
		}

		#region save protocol
		//either SqlExecute & ConnectionWrapper are set or DbContext is
		public System.Data.Linq.DataContext DbContext { get; set; }

		/// <summary>
		/// The alternative to DbContext; both must be set for inserts, while Save needs only
		/// ConnectionWrapper.
		/// </summary>
		public QuavaVex.Util.SqlExecuteSupport SqlExecute { get; set; }
		public QuavaVex.Util.SqlTransactionWrapper ConnectionWrapper { get; set; }

		// InsertOrReplace assumes the caller passed in their own DataContext
		public CombinedDownload InsertOrReplace()
		{
			CombinedDownload ret = null;
			lock (_saveLock)
			{
				// The SQL path always commits and returns this, whatever NoProgressSubmit says; if
				// neither path is configured the result is null.
				if (SqlExecute != null && ConnectionWrapper != null)
				{
					SqlExecute.InsertExecCommand(ConnectionWrapper, this);
					ConnectionWrapper.Commit(true);
					return this;
				}
				else if (DbContext != null)
				{
					// Returns whatever Database.InsertOrReplace gives back as a CombinedDownload,
					// which may be a different instance than this.
					ret = Database.Instance.InsertOrReplace<CombinedDownload>(this, DbContext) as CombinedDownload;

					if (_progressSubmit)
					{
						Database.Instance.Submit(DbContext);
					}
				}
			}
			return ret;

		}

		public void Save()
		{
			lock (_saveLock)
			{
				// Does nothing when NoProgressSubmit is true or neither ConnectionWrapper nor
				// DbContext is set.
				if (_progressSubmit)
				{
					if (ConnectionWrapper != null)
					{
						ConnectionWrapper.Commit(true);
					}
					else if (DbContext != null)
					{
						Database.Instance.Submit(DbContext);
					}
				}
			}
		}

		#endregion

		private void EndAttachmentImport(Stream downloadData = null)
		{
			if (downloadData != null)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					// Copies from the stream's current position, so a caller must have rewound it
					// if the whole content is wanted.
					downloadData.CopyTo(ms);
					this.Hash = HashData.HashStream(ms, BaseType);
					if (this.DbContext != null)
					{
						var blobTable = Database.Instance.GetTable<FileBlobData>(this.DbContext);
						// A blob with the same hash and original name is reused rather than
						// inserted again; the SQL path below inserts without this check.
						var hashMatch = blobTable.Where(row => row.Hash == this.Hash && row.OrigionalName == this.NameOrPath).SingleOrDefault();
						if (hashMatch == null)
						{
							lock (_saveLock)
							{
								// Only queued; the row is written when Save submits the DbContext.
								blobTable.InsertOnSubmit(new FileBlobData(ms, this.Hash, this.NameOrPath, this.BaseType, this.SubType));
							}
						}
					}
					else if (this.SqlExecute != null && this.ConnectionWrapper != null)
					{
						SqlExecute.InsertExecCommand(ConnectionWrapper, new FileBlobData(ms, this.Hash, this.NameOrPath, this.BaseType, this.SubType));
					}
				}
				// Marked Complete even when no DbContext or SQL path is configured to store the
				// blob.
				this.Status = (int)States.Complete;
			}
			else
			{
				this.Status = (int)States.ErrorEnd;
				this.Error = 1;
			}
			this.Save();
		}

		private void EndAttachmentImport(byte[] downloadData, long offset = 0)
		{
			if (downloadData != null)
			{
				this.Hash = HashData.HashBuffer(downloadData, BaseType, TotalSize, offset);
				if (this.DbContext != null)
				{
					var blobTable = Database.Instance.GetTable<FileBlobData>(this.DbContext);
					var hashMatch = blobTable.Where(row => row.Hash == this.Hash && row.OrigionalName == this.NameOrPath).SingleOrDefault();
					if (hashMatch == null)
					{
						lock (_saveLock)
						{
							var data = downloadData;
							// For a 1024-byte buffer, offset 24 and TotalSize 1000, bytes 24 to
							// 1023 are copied; an exact-size buffer at offset 0 is stored as is.
							if ((offset != 0) || (TotalSize != downloadData.LongCount()))
							{
								data = downloadData.Skip((int)offset).Take((int)TotalSize).ToArray<byte>();
							}
							blobTable.InsertOnSubmit(new FileBlobData(data, this.Hash, this.NameOrPath, this.BaseType, this.SubType));
						}
					}
				}
				else if (this.SqlExecute != null && this.ConnectionWrapper != null)
				{
					var data = downloadData;
					if ((offset != 0) || (TotalSize != downloadData.LongCount()))
					{
						data = downloadData.Skip((int)offset).Take((int)TotalSize).ToArray<byte>();
					}

					SqlExecute.InsertExecCommand(ConnectionWrapper, new FileBlobData(data, this.Hash, this.NameOrPath, this.BaseType, this.SubType));
				}
				this.Status = (int)States.Complete;
			}
			else
			{
				this.Status = (int)States.ErrorEnd;
				this.Error = 1;
			}
			this.Save();
		}

		/// <summary>
		/// Must call Database.Instance.Submit if the user doesn't care if save happens now or on the next comit
		///	a self contained thread may or may not be submited
		/// </summary>
		/// <param name="context">The DataContext to use for the removal, usualy null</param>
		public bool Remove(System.Data.Linq.DataContext context = null)
		{
			bool removed = false;
			// GetRowToModify supplies a context (the given one, or one it obtains) and is disposed
			// when removal ends.
			using (var vault = Database.Instance.GetRowToModify(this, context))
			{
				var table = Database.Instance.GetTable<CombinedDownload>(vault.DbContext);
				if (table != null)
				{
					bool deleteBlob = false;
					if ((int)States.Complete == Status)
					{
						var matchingHash = table.Where(row => row.Hash == this.Hash && row.NameOrPath == NameOrPath);
						// The blob is deleted only when at most one download row refers to this
						// hash and path, so a blob shared by other records is kept.
						deleteBlob = 1 >= matchingHash.Count();
					}
					if (deleteBlob)
					{
						Models.FileDownloads.FileBlobData.DeleteMatchingBlob(Hash, NameOrPath, vault.DbContext);
					}
					lock (_saveLock)
					{
						// Matches on all four primary key columns; a missing row is skipped, and
						// the method still reports true.
						var matchingRow = table.Where(row => row.Id == this.Id && row.NameOrPath == NameOrPath && row.DownloadTime == DownloadTime && row.SourceUrl == SourceUrl).SingleOrDefault();
						if (matchingRow != null)
						{
							table.DeleteOnSubmit(matchingRow);
							Database.Instance.Submit(vault.DbContext);
						}
					}
					removed = true;
				}
			}
			return removed;
		}

		public void SetMimeType(String mimeType)
		{
			if (!String.IsNullOrWhiteSpace(mimeType))
			{
				// "text/html; charset=utf-8" splits into "text", "html" and " charset=utf-8",
				// giving BaseType text and SubType html; "image" alone gives SubType "*".
				var types = mimeType.Split(new char[] { '/', ';' }, StringSplitOptions.RemoveEmptyEntries);
				SubType = "*";
				if (types.Length > 1)
				{
					SubType = types[1];
				}
				BaseType = types[0];
			}
			else
			{
				// A null or blank MIME type falls back to application/octet-stream.
				BaseType = "application";
				SubType = "octet-stream";
			}
		}

		public String MakeUrl()
		{
			// Only the name is URI-encoded; Hash is appended as it is.
			return "waol-db://filebyhash/?name=" + QuavaVex.Util.TextFilter.Instance.EncodeUriComponent(NameOrPath) + "&hash=" + Hash;
		}
		#endregion

		#region Filters
		/// <summary>
		/// Filter the Element on its file name, source url, subject or sender
		/// </summary>
		/// <param name="filter">text to be filtered to</param>
		/// <returns>If this element matches the given text</returns>
		public bool IsMatch(string filter)
		{
			//find case insenstive location of filter in the FileName string
			filter = filter.ToLower();
			// Matching is case-insensitive by lowering both sides; for attachments, reading
			// Subject or Sender may start the mail lookup.
			if (!string.IsNullOrWhiteSpace(FileName) && FileName.ToLower().Contains(filter))
			{
				return true;
			}
			if (IsWebDownload && !string.IsNullOrWhiteSpace(SourceUrl) && SourceUrl.ToLower().Contains(filter))
			{
				return true;
			}
			if (!IsWebDownload && ((!string.IsNullOrWhiteSpace(Subject) && Subject.ToLower().Contains(filter)) ||
						(!string.IsNullOrWhiteSpace(Sender) && Sender.ToLower().Contains(filter))))
			{
				return true;
			}
			return false;
		}

		public static CombinedDownload AttachmentDownload(IAttachmentInfo attachment, string mailId = null)
		{
			CombinedDownload matchedDownload = null;
			Database.Instance.WithUserContext((context) =>
			{
				var table = context.GetTable<CombinedDownload>();
				var attachmentUrl = attachment.Path.TrimJwsURl();
				// With a mail id, the record must have that Id and trimmed URL; otherwise the
				// original file name and trimmed URL must match. The first match is returned, or
				// null.
				var query = mailId != null ?
						table.Where(row => row.Id == mailId && row.TrimmedSourceUrl == attachmentUrl) :
						table.Where(row => row.OriginalFileName == attachment.Name && row.TrimmedSourceUrl == attachmentUrl);

				if (true == query?.Any())
				{
					matchedDownload = query.ToList().First();
				}
			});
			return matchedDownload;
		}
		#endregion

		public Database.IDataRow FindRowToUpdate(System.Data.Linq.ITable lookupTable)
		{
			var downloadTable = lookupTable as System.Data.Linq.Table<CombinedDownload>;
			if (downloadTable != null)
			{
				// Once NameOrPath has changed on this instance, the stored row still holds the old
				// path, so the path is left out of the match.
				return downloadTable.Where(x => x.Id == this.Id 
					&& (this.nameOrPathChanged || x.NameOrPath == this.NameOrPath) 
					&& x.SourceUrl == this.SourceUrl 
					&& x.DownloadTime == this.DownloadTime).SingleOrDefault();
			}

			// Any table other than a CombinedDownload table gives null.
			return null;
		}

		public void Dispose()
		{
			this.Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Only drops the references to the persistence objects; closing them, and
				// SaveStream, stays with whoever supplied them.
				DbContext = null;
				SqlExecute = null;
				ConnectionWrapper = null;
			}
		}

		/// <summary>
		/// Checks if the 2 items are considered this same download, but created in a different location
		/// </summary>
		/// <param name="other"></param>
		/// <param name="targetPath"></param>
		/// <returns></returns>
		public bool IsEquivalent(CombinedDownload other, string targetPath)
		{
			// NameOrPath is compared with targetPath, not with other.NameOrPath, so a copy saved
			// at targetPath counts as the same download; Hash and Status are not compared.
			return other != null && Id == other.Id && SourceUrl == other.SourceUrl && NameOrPath == targetPath
				 && DownloadTime == other.DownloadTime && OriginalFileName == other.OriginalFileName && TotalSize == other.TotalSize
				 && IsAttachment == other.IsAttachment;
		}
	}
}
