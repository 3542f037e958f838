/*
 * Wraps one database session per object. The constructor takes a process-wide lock through
 * Database.SingleTranscationLock, opens either the global or a per-user DataContext, and normally
 * begins a transaction. Commit, Rollback and StartTransaction manage that transaction, and Dispose
 * closes the context and releases the lock. LinqLogger and the static SqlLoggerHook route the SQL
 * text that LINQ to SQL writes into the shared logger and any registered callbacks.
 * SqlExecuteSupport reads column attributes on mapped types by reflection to build cached INSERT
 * and DELETE templates, then runs them against a wrapper one object at a time or through a reused
 * SQLiteCommand for bulk inserts.
 */
using System.Linq;
using QuavaVex.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using static System.Environment;
using static System.IO.Path;

namespace QuavaVex.Util
{
  public class SqlTransactionWrapper : IDisposable
    {
        /// <summary>
        /// Static, so every wrapper and every LinqLogger writes through this same logger.
        /// </summary>
        private static LimitedLogger _logger = new LimitedLogger("Database");
        /// <summary>
        /// Static flag set when a constructor opens a context and cleared in DisposeComponents; a
        /// constructor whose context fails to open leaves it unchanged.
        /// </summary>
        public static bool SqlTransactionWrapperHasLock { get; private set; } = false;

        /// <summary>
        /// Callback shape for CommitUserSqlStatements: the caller's statements run against the
        /// wrapper that method creates and commits.
        /// </summary>
        public delegate void SqlStatements(SqlTransactionWrapper wrapper);

    /// <summary>
    /// TextWriter set as DataContext.Log when a wrapper is given a loggerCallback; each Write
    /// overload sends its text, prefixed with "LINQ - " and the category, to the shared logger and
    /// then to SqlLoggerHook when any handler is attached.
    /// </summary>
    public class LinqLogger : TextWriter
    {
            // Fields
            private bool isOpen;
            /// <summary>
            /// Static and created on the first read of Encoding, so all instances share one
            /// UnicodeEncoding(false, false): UTF-16 little-endian with no byte order mark.
            /// </summary>
            private static System.Text.UnicodeEncoding encoding;
            private readonly int level;
            private readonly string category;

            // Constructors
            public LinqLogger() : this(0, "Default")
            {
            }

            /// <summary>
            /// Formats with the current culture; the parameterless constructor chains here with
            /// level 0 and category "Default", which is the form the wrapper uses.
            /// </summary>
            public LinqLogger(int level, string category) : this(level, category, CultureInfo.CurrentCulture)
            {
            }

            public LinqLogger(int level, string category, IFormatProvider formatProvider):base(formatProvider)
            {
                this.level = level;
                this.category = category;
                // Only Dispose clears this, and every Write overload checks it before logging.
                this.isOpen = true;
            }

            protected override void Dispose(bool disposing)
            {
                // After this, any Write call throws ObjectDisposedException instead of logging.
                this.isOpen = false;
                base.Dispose(disposing);
            }

            /// <summary>
            /// Each character becomes its own log entry and its own hook call, so text written one
            /// char at a time is logged piecewise.
            /// </summary>
            public override void Write(char value)
            {
                if (!this.isOpen)
                {
                    throw new ObjectDisposedException(null);
                }
                SqlTransactionWrapper._logger.BaseLogger.Info("LINQ - {0}: {1}", this.category, value.ToString());
                if (SqlTransactionWrapper.SqlLoggerHook != null)
                {
                    SqlTransactionWrapper.SqlLoggerHook($"LINQ - {this.category}: {value.ToString()}");
                }
            }

            public override void Write(string value)
            {
                if (!this.isOpen)
                {
                    throw new ObjectDisposedException(null);
                }
                // A null string is ignored: nothing is logged and the hook is not called.
                if (value != null)
                {
                    SqlTransactionWrapper._logger.BaseLogger.Info("LINQ - {0}: {1}", this.category, value);
                    if (SqlTransactionWrapper.SqlLoggerHook != null)
                    {
                       SqlTransactionWrapper.SqlLoggerHook($"LINQ - {this.category}: {value}");
                    }
                }
            }

      

      /// <summary>
      /// Logs count characters starting at index as one entry; for example buffer "SELECT 1" with
      /// index 7 and count 1 logs "1".
      /// </summary>
      public override void Write(char[] buffer, int index, int count)
      {
        if ( !this.isOpen )
        {
          throw new ObjectDisposedException( null );
        }
        // Invalid arguments go to the base TextWriter.Write, which throws the matching argument
        // exception, so the string below is only built from a valid range.
        if ( ( buffer == null ) || ( ( ( index < 0 ) || ( count < 0 ) ) || ( ( buffer.Length - index ) < count ) ) )
        {
          base.Write( buffer, index, count );
        }
        string str = new string( buffer, index, count );
        _logger.BaseLogger.Info( "LINQ - {0}: {1}", category, str );
        if( SqlTransactionWrapper.SqlLoggerHook != null )
        {
          SqlTransactionWrapper.SqlLoggerHook( $"LINQ - {category}: {str}" );
        }
      }

            // Properties
            public override Encoding Encoding
            {
                get
                {
                    if (encoding == null)
                    {
                        encoding = new UnicodeEncoding(false, false);
                    }
                    return encoding;
                }
            }

            public int Level
            {
                get
                {
                    return this.level;
                }
            }

            public string Category
            {
                get
                {
                    return this.category;
                }
            }
        }

  /// <summary>
  /// Static multicast callback shared by all wrappers: a constructor given a loggerCallback adds
  /// it, DisposeComponents removes that same delegate, and every attached callback receives every
  /// LinqLogger line and commit-error message while it stays attached.
  /// </summary>
  public static Action<string> SqlLoggerHook { get; set; }



    /// <summary>
    /// Created lazily by Command; disposed and cleared by RemoveTansaction.
    /// </summary>
    private SQLiteCommand _cmd;
        public DataContext Context { get; private set; }
        /// <summary>
        /// One cached command per wrapper: the first read creates it from the context's connection
        /// (null if that is not a SQLiteConnection), and every later read clears its parameters, so
        /// reading Command again wipes the parameters PrepareBulkInsertCommand added.
        /// </summary>
        public SQLiteCommand Command
        {
            get
            {
                if (null == _cmd)
                {
                    var cnn = Context.Connection as SQLiteConnection;
                    if (null != cnn)
                    {
                        _cmd = cnn.CreateCommand();
                    }
                }
                else
                {
                    _cmd.Parameters.Clear();
                    
                }
                return _cmd;
            }
        }

        /// <summary>
        /// Stays empty unless a context opens, then holds the resolved user name.
        /// </summary>
        public string UserName { get; private set; } = "";

        private Action<string> _loggerCallback;
        /// <summary>
        /// Resolves the user and opens the matching context; when commit is true it also readies
        /// the connection and begins a transaction, while with commit false no transaction exists
        /// until StartTransaction, Commit or Rollback begins one. The lock taken first is released
        /// by Dispose, so the wrapper belongs in a using block.
        /// </summary>
        public SqlTransactionWrapper(string inUserName = null, bool commit = true, Action<string> loggerCallback = null)
        {
            // Taken before anything else and held for the wrapper's lifetime; released below at
            // once if no context opens, otherwise in DisposeComponents.
            Database.SingleTranscationLock.AcquireLock(this);

            PrefCache.Instance.ExtendFlushTimer();

            // Null or empty names fall back to the active screen name.
            if (string.IsNullOrEmpty(inUserName))
            {
                inUserName = UserAccount.ActiveScreenname;
            }

            // The common user name selects the shared global database; any other name opens that
            // user's own context.
            if (Database.COMMON_USER_NAME == inUserName)
            {
                Context = Database.Instance.OpenGlobalContext();
            }
            else
            {
                Context = Database.Instance.OpenUserContext(inUserName);
            }

            if (null != Context)
            {
                SqlTransactionWrapperHasLock = true;
                UserName = inUserName;
                if (commit)
                {
                    // The checks run in order: a broken connection is closed first so the next
                    // check reopens it, a failed open is only logged, and a still-connecting state
                    // only warns before BeginTransaction is tried.
                    if (!Context.Connection.State.HasFlag(System.Data.ConnectionState.Open))
                    {
                        _logger.LogOnce(NLog.LogLevel.Error, "Connection is not open.  Current state is {0}.", Context.Connection.State.ToString());
                    }
                    if(Context.Connection.State.HasFlag(System.Data.ConnectionState.Broken))
                    {
                        _logger.LogOnce(NLog.LogLevel.Error, "The DB connection was broken.  Close it down before starting a transaction.");
                        Context.Connection.Close();
                    }
                    if (!Context.Connection.State.HasFlag(System.Data.ConnectionState.Open))
                    {
                        _logger.LogOnce(NLog.LogLevel.Error, "DB connection isn't open.  Open the connection before starting a transaction");
                        try
                        {
                            Context.Connection.Open();
                        }
                        catch (Exception e)
                        {
                            _logger.BaseLogger.Error(e, "Failed to open the DB connection.");
                        }
                    }
                    if(Context.Connection.State.HasFlag(System.Data.ConnectionState.Connecting))
                    {
                        _logger.LogOnce(NLog.LogLevel.Warn, "DB connection is connecting while starting a transaction");
                    }
                    try
                    {
                        // If BeginTransaction throws, the error is logged and Context.Transaction
                        // stays null; StartTransaction, or Commit or Rollback with
                        // startNewTransaction, can begin one later.
                        Context.Transaction = Context.Connection.BeginTransaction();
                    }

                    catch (Exception e)
                    {
                        _logger.BaseLogger.Error(e, "Failed to begin transaction.");
                        Context.Transaction = null;
                    }

                }

                // Attaching the callback and setting a LinqLogger as Context.Log makes the
                // context's generated SQL reach the callback; without a callback the context's Log
                // is left as it was.
                if (null != loggerCallback)
                {
                    _loggerCallback = loggerCallback;
                    SqlLoggerHook += _loggerCallback;
                    Context.Log = new LinqLogger(); 
                }
            }
            else
            {
                // With no context there is nothing to tear down later, so the lock is given back
                // here; the object still exists with Context null.
                Database.SingleTranscationLock.Release(this);
            }
        }

        /// <summary>
        /// Begins a transaction only when a context exists and none is active; a failure is logged
        /// and leaves Transaction null.
        /// </summary>
        public void StartTransaction()
        {
            if (null != Context)
            {
                if (null == Context.Transaction)
                {
                    try
                    {
                        Context.Transaction = Context.Connection.BeginTransaction();
                    }

                    catch (Exception e)
                    {
                        _logger.BaseLogger.Error(e, "Failed to begin transaction");
                        Context.Transaction = null;
                    }
                }
            }
        }

        /// <summary>
        /// Commits, disposes the old transaction and, by default, begins a fresh one so the wrapper
        /// stays usable. Returns true when the commit call did not throw; with no context or no
        /// transaction the null-conditional calls do nothing and the result is still true.
        /// </summary>
        public bool Commit(bool startNewTransaction = true)
        {
            bool ret = false;
            try
            {
                 // ret is set right after Commit, so a later throw from Dispose or
                 // BeginTransaction still returns true while the catch below runs its rollback
                 // path.
                 Context?.Transaction?.Commit();
                 ret = true;
                 Context?.Transaction?.Dispose();
                 if(startNewTransaction && null != Context)
                 {
                     Context.Transaction = Context?.Connection?.BeginTransaction();
                 }
            }
            catch (Exception e)
            {
                // We can't access an open transaction if the db has been closed.
                if (!(e.Message.StartsWith("Cannot access a disposed object") && e.Message.Contains("SQLiteTransaction")))
                {
                    // For other errors the transaction is rolled back and, if asked, replaced with
                    // a new one; failures in that recovery are swallowed so the original error is
                    // what gets logged, sent to the hook and tracked as Db_Commit_failure. A
                    // disposed-SQLiteTransaction error skips all of this and returns false
                    // quietly.
                    try
                    {
                        if (null != Context)
                        {
                            Context.Transaction?.Rollback();
                            if (startNewTransaction)
                            {
                                Context.Transaction?.Dispose();
                                Context.Transaction = Context.Connection?.BeginTransaction();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                   _logger.LogOnce(NLog.LogLevel.Error, e, "Commit error");
                    SqlLoggerHook?.Invoke($"LINQ - Commit error: {e.Message}");
                    Metrics.Instance.TrackDiagnostic("Db_Commit_failure", new Dictionary<string, string>() { { "c_str1", e.Message } });
                }
            }
            return ret;
        }

        /// <summary>
        /// Rolls back and, by default, disposes the old transaction and begins a new one. Returns
        /// true once the rollback call returns; a null Transaction is skipped and still counts as
        /// success.
        /// </summary>
        public bool Rollback(bool startNewTransaction = true)
        {
            bool retVal = false;
            try
            {
                 Context.Transaction?.Rollback();
                 retVal = true;

                if (startNewTransaction)
                {
                    Context.Transaction?.Dispose();
                    Context.Transaction = Context.Connection.BeginTransaction();
                }

            }
            catch (Exception e)
            {
                // Errors are logged at Warn level and tracked as Db_Rollback_failure; the result
                // stays true if the throw came from Dispose or BeginTransaction after the rollback
                // itself succeeded.
                _logger.LogOnce(NLog.LogLevel.Warn, e, "Rollback error");
                Metrics.Instance.TrackDiagnostic("Db_Rollback_failure", new Dictionary<string, string>() { { "c_str1", e.Message } });
            }

            return retVal;
        }

        /// <summary>
        /// Drops the active transaction and the cached command without committing or rolling back,
        /// leaving the context open; returns false only when there is no context.
        /// </summary>
        public bool RemoveTansaction()
        {
            var retVal = (null != Context);
            if (retVal)
            {
                if (null != Context.Transaction)
                {
                    Context.Transaction.Dispose();
                    Context.Transaction = null;
                }
                if (null != _cmd)
                {
                    _cmd.Dispose();
                    _cmd = null;
                }

            }
            return retVal;
        }


        /// <summary>
        /// Does nothing unless the active account is signed in. Otherwise it opens a wrapper for
        /// the active screen name, runs the statements, commits without starting a new transaction,
        /// and the using block then closes the context and releases the lock. If the statements
        /// throw, Commit is skipped and the uncommitted transaction is disposed with the wrapper.
        /// </summary>
        public static void CommitUserSqlStatements(SqlStatements statements)
        {

            if (UserAccount.Active.IsSignedIn)
            {
                using (SqlTransactionWrapper wrapper = new SqlTransactionWrapper())
                {

                    statements(wrapper);


                    // Commit Transactions
                    wrapper.Commit( false);

                }
            }
        }


        /// <summary>
        /// Teardown order: dispose the transaction, close the context through Database.Instance,
        /// then unhook the logger callback; the finally block releases the lock and clears the
        /// static flag even if one of these throws.
        /// </summary>
        private void DisposeComponents()
        {
            try
            {
                if (null != Context)
                {
                    if (null != Context.Transaction)
                    {
                        Context.Transaction.Dispose();
                        Context.Transaction = null;
                    }
                    Database.Instance.Close(Context);
                }

                if (null != _loggerCallback)
                {
                    SqlLoggerHook -= _loggerCallback;
                    _loggerCallback = null;
                }
            }
            finally
            {

                Database.SingleTranscationLock.Release(this);
                SqlTransactionWrapperHasLock = false;
                
            }
        }
        /// <summary>
        /// Only the disposing path does work and there is no finalizer, so the lock is released
        /// only through Dispose, apart from the constructor's own release when no context opened.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeComponents();
            }
        }

        public void Dispose()
        {
            Dispose(true);


        }
    }

    



    /// <summary>
    /// Holds per-type SQL templates for mapped classes and executes them through a
    /// SqlTransactionWrapper; each template is built on first use for its type and query kind.
    /// </summary>
    public class SqlExecuteSupport
    {
        /// <summary>
        /// Per mapped type: the table name, the insert verb and, for each SqlStrings value, a
        /// cached SQL template plus the properties whose values fill its numbered placeholders, in
        /// order.
        /// </summary>
        private class SqlStatements
        {
            /// <summary>
            /// Must equal the number of SqlStrings members, since both arrays are indexed by the
            /// enum value.
            /// </summary>
            private const int SqlStringCount = 2;
            public enum SqlStrings
            {
                Insert,
                DeleteString
            }

            public string TableName { get; private set; }
            public string BaseInsertString { get; private set; }
            private bool _overwrite;
            private const string InsertOrReplaceBase = "INSERT OR REPLACE INTO ";
            private const string InsertOrIgnoreBase = "INSERT OR IGNORE INTO ";
            public string[] ExecStrings { get; private set; }
            public List<PropertyInfo>[] SqlParameters { get; private set; }
            public SqlStatements(string inTableName, bool overrwite = true )
            {
                TableName = inTableName;
                _overwrite = overrwite;
                // overwrite true gives INSERT OR REPLACE, so a row with a conflicting key is
                // replaced; false gives INSERT OR IGNORE, so the existing row stays and the new
                // one is dropped.
                BaseInsertString = _overwrite ? InsertOrReplaceBase : InsertOrIgnoreBase;
                ExecStrings = new string[SqlStringCount];
                SqlParameters = new List<PropertyInfo>[SqlStringCount];
            }

            /// <summary>
            /// Example: properties Id [Column Name="id", IsPrimaryKey=true] and Title [Column
            /// Name="title"], table "Items", overwrite on. Insert gives "INSERT OR REPLACE INTO
            /// Items (id,title) VALUES ({0},{1});" with parameters [Id, Title], and DeleteString
            /// gives "DELETE FROM Items WHERE id={0};" with parameters [Id].
            /// </summary>
            public void MakeDbExecRequest(Type dbMppedObjectType, SqlStrings queryType)
            {
                // If this query type has all ready been made bail out
                if (!string.IsNullOrEmpty(ExecStrings[(int)queryType]))
                {
                    return;
                }

                var isInsertionStatement = queryType == SqlStrings.Insert;
                // The parameter list is rebuilt for this query type only; its Count serves both as
                // the next placeholder number and as the check for whether a comma or AND is
                // needed.
                SqlParameters[(int)queryType] = new List<PropertyInfo>();
                // This is going to be the insert statement
                var execCommandSb = new StringBuilder(isInsertionStatement ? BaseInsertString : "DELETE FROM ");
                execCommandSb.Append(TableName);
                if (isInsertionStatement)
                {
                    execCommandSb.Append(" (");
                }

                //This will be the values or the conditional statement for delete calls
                var valueOrConditional = new StringBuilder(isInsertionStatement ? " VALUES (" : " WHERE ");
             
                // Bookkeeping
                PropertyInfo[] methods = dbMppedObjectType.GetProperties();

                foreach (PropertyInfo method in methods)
                {
                    bool isPrimaryKey = false;
                    string columnName = null;

                    IEnumerable<CustomAttributeData> customDatas = method.CustomAttributes;
                    foreach(var attrib in customDatas)
                    {
                        // The attribute is matched by type name alone, and only its Name and
                        // IsPrimaryKey named arguments are read; a property without a Name is left
                        // out of both statements.
                        if(attrib.AttributeType.Name == "ColumnAttribute")
                        {
                            foreach(CustomAttributeNamedArgument namedArg in attrib.NamedArguments)
                            {
                                if(namedArg.MemberName == "Name")
                                {
                                    columnName = namedArg.TypedValue.Value.ToString();
                                }
                                if(namedArg.MemberName == "IsPrimaryKey")
                                {
                                    // A non-bool value yields null here and leaves isPrimaryKey
                                    // false.
                                    var val = namedArg.TypedValue.Value as bool?;
                                    isPrimaryKey = val == true;
                                }

                            }
                        }
                    }

                    // If we found a Column name...This is a LinqToSql mapped class field
                    if (!string.IsNullOrWhiteSpace(columnName))
                    {
                        if (isInsertionStatement)
                        {
                            if (0 < SqlParameters[(int)queryType].Count)
                            {
                                execCommandSb.Append(",");
                                valueOrConditional.Append(",");
                            }
                            execCommandSb.Append(columnName);
                            valueOrConditional.Append("{");
                        }
                        else if (isPrimaryKey)
                        {
                            // Delete statements match on primary-key columns only, joined with AND
                            // in property order; other named columns reach the continue below.
                            if (0 < SqlParameters[(int)SqlStrings.DeleteString].Count)
                            {
                                valueOrConditional.Append(" AND ");
                            }
                            // for delete statements we'll only use primary key parameters
                            valueOrConditional.Append(columnName);
                            valueOrConditional.Append("={");

                        }
                        else
                        {
                            continue;
                        }
                        // The placeholder number is the list count before the Add below, so
                        // placeholders run 0, 1, 2 in the same order as SqlParameters.
                        valueOrConditional.Append(SqlParameters[(int)queryType].Count.ToString()); // how many parameters already exist
                        valueOrConditional.Append("}");
                        SqlParameters[(int)queryType].Add(method);
                    }

                }
                if (isInsertionStatement)
                {
                    // close the column name 
                    execCommandSb.Append(")");
                }
                execCommandSb.Append(valueOrConditional);
                // Close the value list
                if (isInsertionStatement)
                {
                    execCommandSb.Append(")");
                }
                // Close the insert statement
                execCommandSb.Append(";");
               

                // Stored last, so an exception during the build leaves the slot empty and the next
                // call rebuilds it.
                ExecStrings[(int)queryType] = execCommandSb.ToString();
            }
        }

        /// <summary>
        /// Serialises template lookup and building in GetDbExecRequestStatement.
        /// </summary>
        object _sqlGenerateLock = new object();
        /// <summary>
        /// Keyed by the exact runtime type of the objects passed in, so a derived type needs its
        /// own AddSupport entry.
        /// </summary>
        Dictionary<Type, SqlStatements> _sqlStatementsByType = new Dictionary<Type, SqlStatements>();

        public SqlExecuteSupport(string inTableName, Type inMappedClassType, bool overwrite = true)
        {
            AddSupport(inTableName, inMappedClassType, overwrite);
        }

        /// <summary>
        /// Registers a type once; a second call for an already registered type keeps the first
        /// table name and overwrite setting.
        /// </summary>
        public void AddSupport(string inTableName, Type inMappedClassType, bool overwrite = true)
        {
            //Type dictionary uses a reference comparer, so there is no point in comparing if inMappedClassType is an existing key
            SqlStatements sqlStatements;
            if (!_sqlStatementsByType.TryGetValue(inMappedClassType, out sqlStatements))
            {
                _sqlStatementsByType[inMappedClassType] = new SqlStatements(inTableName, overwrite);
            }
        }

        /// <summary>
        /// Returns null for unregistered types, which makes the insert, bulk-insert and delete
        /// methods skip the object without error.
        /// </summary>
        private SqlStatements GetDbExecRequestStatement(Type dbMppedObjectType, SqlStatements.SqlStrings type)
        {
            lock (_sqlGenerateLock)
            {
                // Look for a match for the object
                SqlStatements sqlStatements = null;
                if (_sqlStatementsByType.TryGetValue(dbMppedObjectType, out sqlStatements))
                {
                    sqlStatements.MakeDbExecRequest(dbMppedObjectType, type);
                }
                return sqlStatements;
            }
        }

        /// <summary>
        /// Reads each property in template order into an array whose index matches the {n}
        /// placeholder. Nulls become "" for strings and arrays, an empty Binary for Binary, and 0
        /// for everything else.
        /// </summary>
        private object[] ObjectToQueryParameters(object obj, List<PropertyInfo> outParamters)
        {
            object[] execParameters = new object[outParamters.Count];
            int i = 0;
            foreach (var method in outParamters)
            {
                object result = method.GetGetMethod().Invoke(obj, null);
                // Sqlite query parameters do not accept null
                if (null == result)
                {
                    // we need to supply a non null
                    if (typeof(string) == method.PropertyType)
                    {
                        result = string.Empty;
                    }
                    else if (typeof(Binary) == method.PropertyType)
                    {
                        result = new Binary(new byte[] { });
                    }
                    else if (method.PropertyType.IsArray)
                    {
                        result = string.Empty;
                    }
                    else
                    {
                        result = 0;
                    }

                }
                execParameters[i++] = result;
            }
            return execParameters;
        }

        /// <summary>
        /// Does nothing for null objects or unregistered types; otherwise the insert template and
        /// its positional values go to Database.Instance.ExecuteWithTransactionWrapper with this
        /// wrapper.
        /// </summary>
        public void InsertExecCommand(SqlTransactionWrapper wrapper, object toInsert)
        {
            if (null != toInsert)
            {
                var dbSupport = GetDbExecRequestStatement(toInsert.GetType(), SqlStatements.SqlStrings.Insert);
                if (null != dbSupport)
                {
                    Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                        dbSupport.ExecStrings[(int)SqlStatements.SqlStrings.Insert],
                        ObjectToQueryParameters(toInsert, dbSupport.SqlParameters[(int)SqlStatements.SqlStrings.Insert]));
                }
            }
        }


        /// <summary>
        /// Writes getter results into the command's existing parameters by position, stopping when
        /// the parameters run out; nulls are replaced as in ObjectToQueryParameters.
        /// </summary>
        private SQLiteCommand ObjectToCmdParameters(SQLiteCommand cmd, object obj, List<Tuple<MethodInfo, Type>> methods)
        {
            int idx = 0;
            foreach (var method in methods)
            {
                if(idx >= cmd.Parameters.Count)
                {
                    break;
                }
                object result = method.Item1.Invoke(obj, null);
                // Sqlite query parameters do not accept null
                if (null == result)
                {
                    // we need to supply a non null
                    if (typeof(string) == method.Item2)
                    {
                        result = string.Empty;
                    }
                    else if (typeof(Binary) == method.Item2)
                    {
                        result = new Binary(new byte[] { });
                    }
                    else if (method.Item2.IsArray)
                    {
                        result = string.Empty;
                    }
                    else
                    {
                        result = 0;
                    }

                }

                cmd.Parameters[idx++].Value =  result;
            }
            return cmd;
        }
        /// <summary>
        /// Used when performing many insertions. This allows reuse of the command object improving performance. Pair with BulkInsertExecCommand.
        /// </summary>
        public Tuple<SQLiteCommand, List<Tuple<MethodInfo, Type>>> PrepareBulkInsertCommand(SqlTransactionWrapper wrapper, object toInsert)
        {
            // Uses the wrapper's cached command, so the prepared parameters last only until
            // something reads wrapper.Command again. The getters returned belong to toInsert's
            // type, so every object later passed to BulkInsertExecCommand must be of that type.
            var cmd = wrapper.Command;
            List<Tuple<MethodInfo, Type>> parameterMethods = null;
            if (null != cmd)
            {
                var dbSupport = GetDbExecRequestStatement(toInsert.GetType(), SqlStatements.SqlStrings.Insert);
                if (null != dbSupport)
                {
                    // Turns the {n} placeholders into named parameters: "VALUES ({0},{1})" becomes
                    // "VALUES (@p0,@p1)", matching the @p0 to @pN-1 parameters created below.
                    string exec = dbSupport.ExecStrings[(int)SqlStatements.SqlStrings.Insert].Replace("{","@p").Replace("}","");
                    cmd.CommandText = exec;
                    cmd.Parameters.Clear();

                    List<PropertyInfo> sqlParameters = dbSupport.SqlParameters[(int)SqlStatements.SqlStrings.Insert];

                    var typeList = sqlParameters.Select(prop => prop.PropertyType).ToList();

                    parameterMethods = new List<Tuple<MethodInfo, Type>>(sqlParameters.Count);

                    foreach (var param in sqlParameters)
                    {
                        parameterMethods.Add(new Tuple<MethodInfo, Type>(param.GetGetMethod(), param.PropertyType));
                    }
                    int size = sqlParameters.Count;
                    for (int i = 0; i < size; i++)
                    {
                        var param = cmd.CreateParameter();
                        param.ParameterName = "@p" + i.ToString();
                        cmd.Parameters.Add(param);
                    }
                    

                }
            }
            // If the command or the type's template is missing, the tuple holds a null command or
            // a null getter list, and BulkInsertExecCommand then does nothing.
            return new Tuple<SQLiteCommand, List<Tuple<MethodInfo, Type>>>(cmd, parameterMethods);
        }
        /// <summary>
        /// Execute a bulk insert command object, retreived from PrepareBulkInsertCommand().
        /// </summary>
        public void BulkInsertExecCommand(Tuple<SQLiteCommand, List<Tuple<MethodInfo, Type>>> commandAndProperties, object toInsert)
        {
            // Skips the call if the command, the getter list or the object is null; otherwise it
            // refills the parameters and runs the insert at once.
            if (null != commandAndProperties?.Item1 && null != commandAndProperties.Item2 && null != toInsert)
            {
                this.ObjectToCmdParameters(commandAndProperties.Item1, toInsert, commandAndProperties.Item2);
                commandAndProperties.Item1.ExecuteNonQuery();                

            }
        }

        /// <summary>
        /// The delete template's values come only from key properties, so two objects with equal
        /// keys delete the same row.
        /// </summary>
        public void DeleteObject(SqlTransactionWrapper wrapper, object toDelete)
        {
            if (null != toDelete)
            {
                var dbSupport = GetDbExecRequestStatement(toDelete.GetType(), SqlStatements.SqlStrings.DeleteString);
                if (null != dbSupport)
                {
                    Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                        dbSupport.ExecStrings[(int)SqlStatements.SqlStrings.DeleteString],
                        ObjectToQueryParameters(toDelete, dbSupport.SqlParameters[(int)SqlStatements.SqlStrings.DeleteString]));
                }
            }
        }
    }
}
