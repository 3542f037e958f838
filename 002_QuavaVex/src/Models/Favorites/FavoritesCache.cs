/*
 * Persists favorites locally through LINQ to SQL tables opened on the active user's context.
 * FavoritesCache holds one etag-tagged JSON snapshot that is compressed in its table and in binary
 * export files but decompressed in memory; Load, Save and GetEtag read or replace that row, and
 * Import and Export move it through BinaryFormatter files. FavoriteCacheRow and FavoriteFolder
 * hold individual favorites and their folders, merged by timestamp in UpdateTableIfNewer, and
 * OpenFavoriteFolder keeps a set of folder ids. Methods that open their own context dispose it
 * before returning.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using NLog;
using QuavaVex.ExtensionMethods;
using System.Collections.Generic;
using System.Security.Permissions;

namespace QuavaVex.Models.Favorites
{
	/// <summary>
	/// Implements ISerializable so that only the etag and a compressed copy of JsonData go into
	/// binary files; the mapping attributes bind it to the favorites table with Etag as the key.
	/// </summary>
	[Serializable]
	[System.Data.Linq.Mapping.Table(Name = "favorites")]
	public class FavoritesCache : ISerializable
	{
		private static Logger logger = LogManager.GetLogger("favoritesCache");

		public FavoritesCache() { }

		/// <summary>
		/// Deserialization constructor paired with GetObjectData: the stored data string is
		/// decompressed back into JsonData, and a null or blank one becomes an empty string.
		/// </summary>
		protected FavoritesCache(SerializationInfo info, StreamingContext context)
		{
			Etag = info.GetString("etag");
			string data = info.GetString("data");
			if (!string.IsNullOrWhiteSpace(data))
			{
				JsonData = data.Decompress();
			}
			else
			{
				JsonData = string.Empty;
			}
		}

		[System.Data.Linq.Mapping.Column(IsPrimaryKey = true, Name = "etag")]
		public string Etag { get; set; }

		[System.Data.Linq.Mapping.Column(Name = "jsonData")]
		public string JsonData { get; set; }

		/// <summary>
		/// Returns the first row in descending Etag order, or null when the query yields no rows;
		/// the loop returns on its first element.
		/// </summary>
		private static FavoritesCache GetLast(IQueryable<FavoritesCache> list)
		{
			// there should only ever be one row in the cache table at any given time. However, on binary import at app load time it is possible to get more than one. 
			// so this is just being defensive and grabbing the row with the latest etag. Realistically, if there is more than one row it is
			// not uncommon for the row to be corrupt (ie. malformed etag). So safegaurding from that here.
			foreach (FavoritesCache item in list.OrderByDescending(f => f.Etag))
			{
				return item;
			}

			return null;
		}

		/// <summary>
		/// Returns null when the table cannot be obtained or holds no row. The row is fetched
		/// inside the using block, and its JsonData, stored compressed by Save, is decompressed
		/// afterwards so callers get plain JSON.
		/// </summary>
		public static FavoritesCache Load()
		{
			FavoritesCache result = null;
			using (var ctx = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
			{
				var favoritesTable = Database.Instance.GetTable<FavoritesCache>(ctx);
				if (favoritesTable != null)
				{
					result = GetLast(favoritesTable);
				}
			}

			if (result != null && result.JsonData != null)
			{
				result.JsonData = result.JsonData.Decompress();
			}

			return result;
		}

		/// <summary>
		/// Replaces the whole table with one row: existing rows are queued for deletion, the new
		/// compressed row is queued for insert, and one Submit call sends both. Nothing is written
		/// when the table cannot be obtained.
		/// </summary>
		public static void Save(string etag, string jsonData)
		{
			using (var ctx = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
			{
				var favoritesTable = Database.Instance.GetTable<FavoritesCache>(ctx);
				if (favoritesTable != null)
				{
					if (favoritesTable.Any())
					{
						favoritesTable.DeleteAllOnSubmit(favoritesTable);
					}

					// need to store compressed JSON so that it can be decompressed when reloaded from the DB
					favoritesTable.InsertOnSubmit(new FavoritesCache() { Etag = etag, JsonData = jsonData.Compress() });
					Database.Instance.Submit(ctx);
				}
			}
		}

		/// <summary>
		/// Yields an empty string when the table is missing, holds no rows, or the query throws;
		/// that exception is swallowed.
		/// </summary>
		public static string GetEtag()
		{
			string etag = string.Empty;
			using (var ctx = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
			{
				var favoritesTable = Database.Instance.GetTable<FavoritesCache>(ctx);
				if (favoritesTable != null)
				{
					// there should only ever be one row in the cache table at any given time. However, on binary import at app load time it is possible to get more than one. 
					// so this is just being defensive and grabbing the row with the latest etag. Realistically, if there is more than one row it is
					// not uncommon for the row to be corrupt (ie. malformed etag). So safegaurding from that here.
					try
					{
						FavoritesCache latest = GetLast(favoritesTable);
						if (latest != null)
							etag = latest.Etag;
					}
					catch { }
				}
			}

			return etag;
		}

		/// <summary>
		/// Returns the deserialized cache, whose JsonData the deserialization constructor has
		/// already decompressed, or null on any failure.
		/// </summary>
		public static FavoritesCache Import(string filePath)
		{
			FavoritesCache importedData = null;
			FileStream reader = null;
			try
			{
				reader = new FileStream(filePath, FileMode.Open, FileAccess.Read);
				BinaryFormatter serializer = new BinaryFormatter();
				// The binder resolves only the FavoritesCache type from the stream, so a file that
				// names any other type throws and ends in the catch.
				serializer.Binder = new FavoritesCacheBinder();
				importedData = serializer.Deserialize(reader) as FavoritesCache;
			}
			catch (Exception e)
			{
				// only log the error when loading a .fav file
				if (string.Equals(System.IO.Path.GetExtension(filePath), ".fav", StringComparison.OrdinalIgnoreCase))
					logger.Error(e, "Error importing data into favs cache.");
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}

			return importedData;
		}

		/// <summary>
		/// Writes data, or the currently stored row when data is null, to a binary file. Returns
		/// true only when an object was serialized without an exception. The file is created or
		/// truncated before the data is resolved.
		/// </summary>
		public static bool Export(string filePath, FavoritesCache data = null)
		{
			bool result = false;
			FileStream writer = null;
			try
			{
				writer = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
				BinaryFormatter serializer = new BinaryFormatter();
				if (data == null)
				{
					data = Load();
				}

				if (data != null)
				{
					serializer.Serialize(writer, data);
					result = true;
				}
				else
				{
					logger.Error("Cannot export favs cache.");
				}
			}
			catch (Exception e)
			{
				logger.Error(e, "Error exporting data from favs cache.");
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
				}
			}

			return result;
		}

		/// <summary>
		/// Resolves a type by its full name alone, ignoring assemblyName; every other name throws
		/// SerializationException.
		/// </summary>
		private sealed class FavoritesCacheBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(FavoritesCache).FullName)
				{
					return typeof(FavoritesCache);
				}

				throw new SerializationException("Unexpected type in favorites file: " + typeName);
			}
		}

		#region ISerializable Members 
		/// <summary>
		/// Writes the pair the protected constructor reads back: the etag, and JsonData compressed,
		/// or an empty string when JsonData is null.
		/// </summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new System.ArgumentNullException("info cannot be null");
			}
			string data = string.Empty;
			if (JsonData != null)
			{
				data = JsonData.Compress();
			}

			info.AddValue("etag", Etag);
			info.AddValue("data", data);
		}
		#endregion
	}


	/// <summary>
	/// Carries a title and url with two callbacks, all fixed at construction.
	/// </summary>
	public class AddFavoriteParameters
	{
		public AddFavoriteParameters(string title, string url, Action addToToolbarHandler, Action insertInMailHandler)
		{
			Title = title;
			Url = url;
			AddToToolbarHandler = addToToolbarHandler;
			InsertInMailHandler = insertInMailHandler;
		}

		public string Title { get; private set; }
		public string Url { get; private set; }
		public Action AddToToolbarHandler { get; private set; }
		public Action InsertInMailHandler { get; private set; }
	}

	/// <summary>
	/// One favorite row, keyed on the Folder and Name pair.
	/// </summary>
	[System.Data.Linq.Mapping.Table(Name = "favoritesCache")]
	public class FavoriteCacheRow
	{
		private static NLog.Logger _logger = NLog.LogManager.GetLogger(nameof(FavoriteCacheRow));
		string _folder;
		long _timestamp;

		public FavoriteCacheRow() { }

		#region Columns

		[System.Data.Linq.Mapping.Column(IsPrimaryKey = true, Name = "folder")]
		public string Folder
		{
			get { return _folder; }
			// Null becomes empty, and CR LF or a lone CR becomes LF. FavoriteFolder.Name is
			// normalized the same way, so the equality lookups in UpdateTableIfNewer compare like
			// with like.
			set { _folder = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n'); }
		}

		[System.Data.Linq.Mapping.Column(IsPrimaryKey = true, Name = "displayName")]
		public string Name { get; set; }

		[System.Data.Linq.Mapping.Column(Name = "url")]
		public string Url { get; set; }

		[System.Data.Linq.Mapping.Column(Name = "onServer")]
		public bool OnServer { get; set; }

		[System.Data.Linq.Mapping.Column(Name = "favoriteIndex")]
		public long FavoriteIndex { get; set; }

		[System.Data.Linq.Mapping.Column(Name = "jsTimestamp")]
		public long Timestamp
		{
			get { return _timestamp; }
			set { _timestamp = value; }
		}
		#endregion
		#region Computed Properties
		/// <summary>
		/// True only when both Name and Url are null or blank.
		/// </summary>
		public bool IsInvalid
		{
			get { return System.String.IsNullOrWhiteSpace(this.Name) && System.String.IsNullOrWhiteSpace(this.Url); }
		}

		public bool HasUrlButBlankName
		{
			get { return System.String.IsNullOrWhiteSpace(this.Name) && !System.String.IsNullOrWhiteSpace(this.Url); }
		}
		#endregion
		#region Instance Methods
		/// <summary>
		/// Merges this row into the favorites and folders tables. Missing tables are fetched from a
		/// user context, which is opened here when none is passed. The folder's Index drops to this
		/// row's FavoriteIndex (a folder at 5 meeting a row at 3 becomes 3), or a new folder is
		/// inserted. A matching row is overwritten only when its Timestamp is older; with no match,
		/// this instance itself is inserted. Returns whether the favorite changed. Errors are
		/// logged and the flag reached so far is returned.
		/// </summary>
		public bool UpdateTableIfNewer(
				System.Data.Linq.Table<FavoriteCacheRow> tableToUpdate = null,
				System.Data.Linq.Table<FavoriteFolder> foldersToUpdate = null,
				System.Data.Linq.DataContext userContext = null,
				bool saveChanges = true)
		{
			bool favoriteUpdated = false;
			bool folderUpdated = false;
			var createdContext = userContext == null;
			try
			{
				if (tableToUpdate == null)
				{
					if (userContext == null)
					{
						userContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname);
					}
					tableToUpdate = Database.Instance.GetTable<FavoriteCacheRow>(userContext);
				}
				if (foldersToUpdate == null)
				{
					if (userContext == null)
					{
						userContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname);
					}
					foldersToUpdate = Database.Instance.GetTable<FavoriteFolder>(userContext);
				}

				FavoriteFolder existingFolder = foldersToUpdate.Where(existing => existing.Name == this.Folder).SingleOrDefault();
				if (existingFolder != null)
				{
					if (existingFolder.Index > this.FavoriteIndex)
					{
						existingFolder.Index = this.FavoriteIndex;
						folderUpdated = true;
					}
				}
				else
				{
					foldersToUpdate.InsertOnSubmit(new FavoriteFolder { Name = this.Folder, Index = this.FavoriteIndex });
					folderUpdated = true;
				}

				FavoriteCacheRow existingRow = tableToUpdate.Where(existing => existing.Folder == this.Folder && existing.Name == this.Name).SingleOrDefault();
				if (existingRow != null)
				{
					if (existingRow.Timestamp < this.Timestamp)
					{
						existingRow.Url = this.Url;
						existingRow.OnServer = this.OnServer;
						existingRow.FavoriteIndex = this.FavoriteIndex;
						existingRow.Timestamp = this.Timestamp;
						favoriteUpdated = true;
					}
				}
				else
				{
					tableToUpdate.InsertOnSubmit(this);
					favoriteUpdated = true;
				}

				// A folder change always submits. A favorite change submits only when saveChanges
				// is true; otherwise it stays queued on the context.
				if (folderUpdated || (favoriteUpdated && saveChanges))
				{
					if (userContext == null)
					{
						userContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname);
					}
					Database.Instance.Submit(userContext);
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error updating favorites table. UserContext was NULL: " + createdContext.ToString());
			}
			finally
			{
				// Only a context opened by this call is disposed; one passed in stays with the
				// caller.
				if (createdContext && userContext != null)
				{
					userContext.Dispose();
				}
			}

			return favoriteUpdated;
		}
		#endregion
		#region Static Methods (only)
		/// <summary>
		/// Returns rows with OnServer false. When this method opens its own context, the results
		/// are copied into a list before finally disposes the context. With a table passed in, or
		/// taken from the caller's context, the query stays deferred. An unavailable table logs an
		/// error and gives an empty sequence.
		/// </summary>
		public static IQueryable<FavoriteCacheRow> GetUnsavedFavorites(
				System.Data.Linq.Table<FavoriteCacheRow> favoritesTable = null,
				System.Data.Linq.DataContext userContext = null)
		{
			var createdContext = userContext == null;
			if (favoritesTable == null)
			{
				try
				{
					if (userContext == null)
					{
						userContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname);
					}
					favoritesTable = Database.Instance.GetTable<FavoriteCacheRow>(userContext);
					if (createdContext && favoritesTable != null)
					{
						return favoritesTable.Where(fav => !fav.OnServer).ToList().AsQueryable();
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error reading favorites table. UserContext was NULL: " + createdContext.ToString());
				}
				finally
				{
					if (createdContext && userContext != null)
					{
						userContext.Dispose();
					}
				}
			}
			if (favoritesTable != null)
			{
				return favoritesTable.Where(fav => !fav.OnServer);
			}
			else
			{
				_logger.Error("GetUnsavedFavorites failed because favoritesTable is NULL. UserContext was NULL: " + createdContext.ToString());
				return new List<FavoriteCacheRow>().AsQueryable();
			}
		}
		#endregion
	}


	/// <summary>
	/// Holds each folder name with the smallest FavoriteIndex that UpdateTableIfNewer has seen for
	/// it; the name setter normalizes line endings like FavoriteCacheRow.Folder.
	/// </summary>
	[System.Data.Linq.Mapping.Table(Name = "favoritesFolders")]
	public class FavoriteFolder
	{
		string _name;
		private static NLog.Logger _logger = NLog.LogManager.GetLogger(nameof(FavoriteFolder));

		#region Columns
		[System.Data.Linq.Mapping.Column(IsPrimaryKey = true, Name = "name")]
		public string Name
		{
			get { return _name; }
			set { _name = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n'); }
		}

		[System.Data.Linq.Mapping.Column(Name = "folderIndex")]
		public long Index { get; set; }
		#endregion
	}

	/// <summary>
	/// Stores a set of folder ids, one row per id; AddToDB skips an id already present and
	/// DeleteFromDB skips one that is absent.
	/// </summary>
	[System.Data.Linq.Mapping.Table(Name = "openFavoriteFolder")]
	public class OpenFavoriteFolder
	{
		#region Properties
		[System.Data.Linq.Mapping.Column(Name = "id", IsPrimaryKey = true)]
		public string Id { get; set; }

		/// <summary>
		/// Reads through the shared Database.Instance.UserContext instead of opening a context, and
		/// yields an empty sequence when the table is unavailable.
		/// </summary>
		public static System.Linq.IQueryable<OpenFavoriteFolder> All
		{
			get
			{ 
				var table = Database.Instance.GetTable<OpenFavoriteFolder>(Database.Instance.UserContext);
				if (table != null)
					return table.Select(item => item);
				else
					return new OpenFavoriteFolder[0].AsQueryable();
			}
		}
		#endregion
		#region DB Methods

		public static void AddToDB(string id, System.Data.Linq.DataContext inContext = null)
		{
			Database.Instance.WithUserContext(
				(context) =>
				{
					Database instance = Database.Instance;
					System.Data.Linq.Table<OpenFavoriteFolder> items = instance.GetTable<OpenFavoriteFolder>(context);
					if (items != null)
					{
						var row = items.Where(x => x.Id == id).SingleOrDefault();
						if (row == null)
						{
							instance.Submit(instance.InsertNew(new OpenFavoriteFolder { Id = id }, context));
						}
					}
				},
				inContext);
		}

		public static void DeleteFromDB(string id, System.Data.Linq.DataContext inContext = null)
		{
			Database.Instance.WithUserContext(
				(context) =>
				{
					Database instance = Database.Instance;
					System.Data.Linq.Table<OpenFavoriteFolder> items = instance.GetTable<OpenFavoriteFolder>(context);
					if (items != null)
					{
						var row = items.Where(x => x.Id == id).SingleOrDefault();
						if (row != null)
						{
							items.DeleteOnSubmit(row);
							instance.Submit(context);
						}
					}
				},
				inContext);
		}
		#endregion
	}
}
