using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace QuavaVex.Models
{
    /// <summary>
    /// Read-only access to a legacy client database file (main.idx, Toolbar.lst). Entries are
    /// rows of entries(kind, seq, key, value): a list is the values of a kind, a table its
    /// key/value pairs flattened, and a value the first value of a kind.
    /// </summary>
    public class LegacyDatabase : IDisposable
    {
        private readonly string _path;
        private SQLiteConnection _connection;

        public LegacyDatabase(string path)
        {
            _path = path;
        }

        public static string GetMainDBPath(string appDataPath)
        {
            return String.Format("{0}\\{1}", appDataPath.TrimEnd('\\'), @"idb\main.idx");
        }

        public void Open()
        {
            _connection = new SQLiteConnection(String.Format("Data Source={0};Version=3;Read Only=True;FailIfMissing=True;", _path));
            _connection.Open();
        }

        public List<String> GetList(uint kind)
        {
            var rows = Read(kind);
            return rows.Count == 0 ? null : rows.ConvertAll(r => AsString(r.Value));
        }

        public List<String> GetTable(uint kind)
        {
            var rows = Read(kind);
            if (rows.Count == 0)
                return null;
            var result = new List<String>();
            foreach (var row in rows)
            {
                result.Add(row.Key);
                result.Add(AsString(row.Value));
            }
            return result;
        }

        public byte[] GetValue(uint kind)
        {
            var rows = Read(kind);
            if (rows.Count == 0)
                return null;
            return rows[0].Value as byte[] ?? (rows[0].Value == null ? null : System.Text.Encoding.UTF8.GetBytes(rows[0].Value.ToString()));
        }

        private List<KeyValuePair<string, object>> Read(uint kind)
        {
            var rows = new List<KeyValuePair<string, object>>();
            using (var command = new SQLiteCommand("SELECT key, value FROM entries WHERE kind = @kind ORDER BY seq", _connection))
            {
                command.Parameters.AddWithValue("@kind", (long)kind);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(new KeyValuePair<string, object>(reader.IsDBNull(0) ? null : reader.GetValue(0).ToString(), reader.IsDBNull(1) ? null : reader.GetValue(1)));
                }
            }
            return rows;
        }

        private static string AsString(object value)
        {
            return value is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : value?.ToString();
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }
    }
}
