/*
 * Wraps one Mono SQLite connection for callers that run SQL text built with String.Format
 * placeholders. The constructor reads the connection string from the connectionStrings
 * configuration. If the name is missing, it falls back to a database file under the web
 * application's ~/DB/File folder, and by default it opens the connection at once. Execute,
 * GetDataReader, GetDataSet and GetDataTable each build their command text through
 * ToSqliteCommandString. They touch the database only while m_IsOpen is set; otherwise they return
 * 0, null or an empty container. Close and Dispose release the connection object itself, so each
 * instance serves a single open and close cycle.
 */
using System;
using System.Web;
using System.Data;
using System.Configuration;
using System.Globalization;

using Mono.Data.Sqlite;

namespace CALRIBEX.DB.Access
{
    public sealed class SqliteServer : IDisposable
    {
        // Loading connectionstring from [connectionStrings] Web.Config
        string m_ConnectionString;
        /// <summary>
        /// Created unopened in the constructor; Close disposes it and sets it to null.
        /// </summary>
        SqliteConnection m_Connection;

        /// <summary>
        /// Set by the first Dispose(bool) call so that later calls do nothing.
        /// </summary>
        bool m_Disposed;
        /// <summary>
        /// True only after Open succeeds; every query method checks it and returns its empty
        /// default when it is false.
        /// </summary>
        bool m_IsOpen;

        public string ConnectionString
        {
            get { return m_ConnectionString; }
        }

        /// <summary>
        /// Opens the connection immediately, the same as passing true.
        /// </summary>
        public SqliteServer(string connectionName) : this(connectionName, true)
        {
        }

        public SqliteServer(string connectionName, bool openConnection)
        {
            // Initialize m_ConnectionString
            if (ConfigurationManager.ConnectionStrings[connectionName] == null)
            {
                // This fallback resolves the path through the current HTTP request, so it needs
                // HttpContext.Current to be non-null.
                m_ConnectionString = "data source=" + HttpContext.Current.Server.MapPath("~/DB/File/CALRIBEX.db");
            }
            else
            {
                m_ConnectionString = ConfigurationManager.ConnectionStrings[connectionName].ConnectionString;
            }

            // Initialize m_Connection to database
            m_Connection = new SqliteConnection();

            // With false, the caller must call Open before querying, or the query methods return
            // 0, null or empty results.
            if (openConnection)
            {
                this.Open();
            }
        }

        /// <summary>
        /// The finalizer passes false, so it never calls Close and only marks the instance
        /// disposed; releasing the connection depends on an explicit Dispose.
        /// </summary>
        ~SqliteServer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Open Connection to database provider
        /// </summary>
        public void Open()
        {
            // Calling Open while already open does nothing.
            if (!m_IsOpen)
            {
                try
                {
                    m_Connection.ConnectionString = m_ConnectionString;
                    m_Connection.Open();
                    m_IsOpen = true;
                }
                catch (Exception ex)
                {
                    // The flag stays false on failure so later queries are skipped, and the error
                    // goes back to the caller.
                    m_IsOpen = false;
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Close database connection
        /// </summary>
        public void Close()
        {
            if (m_Connection != null)
            {
                // Closes only a connection that is not already closed, then disposes and drops it
                // in every case.
                if (m_Connection.State != ConnectionState.Closed)
                {
                    m_Connection.Close();
                }

                m_Connection.Dispose();
                m_Connection = null;
            }

            m_IsOpen = false;
        }

        /// <summary>
        /// Execute a Sqlite statement against a connection object
        /// </summary>        
        public int Execute(string Sqlite, params object[] parameters)
        {
            // ExecuteScalar makes the result the first column of the first row, not a count of
            // affected rows. A plain INSERT yields null and so 0, while a SELECT COUNT(*)
            // returning 42 yields 42.
            Object Result = null;

            if (m_IsOpen)
            {
                using (SqliteCommand command = new SqliteCommand())
                {
                    try
                    {
                        command.CommandText = ToSqliteCommandString(Sqlite, parameters);
                        command.Connection = m_Connection;

                        Result = command.ExecuteScalar();
                    }
                    catch (SqliteException ex)
                    {     
                        throw ex;
                    }
                }
            }

            if (Result == null || Result == DBNull.Value)
            {
                return 0;
            }
            else
            {
                // The scalar is converted through its string form, so a value such as 3.5 or text
                // makes Int32.Parse throw a FormatException.
                return Int32.Parse(Result.ToString());
            }
        }

        /// <summary>
        /// Executes a Sqlite query against a connection object and populate a SqliteDataReader object
        /// </summary>
        public SqliteDataReader GetDataReader(string Sqlite, params object[] parameters)
        {
            return GetDataReader(Sqlite, CommandBehavior.Default, parameters);
        }

        /// <summary>
        /// Executes a Sqlite query against a connection object with option to close datareader object after retrieving data and populate a SqliteDataReader object
        /// </summary>
        public SqliteDataReader GetDataReader(string Sqlite, CommandBehavior behavior, params object[] parameters)
        {
            // Returns null when the connection is not open; otherwise the caller owns the returned
            // reader and must dispose it.
            SqliteDataReader reader = null;

            if (m_IsOpen)
            {
                using (SqliteCommand command = new SqliteCommand())
                {
                    try
                    {
                        command.CommandText = ToSqliteCommandString(Sqlite, parameters);
                        command.Connection = m_Connection;

                        reader = command.ExecuteReader(behavior);
                    }
                    catch (SqliteException ex)
                    {
                        throw ex;
                    }
                }
            }

            return reader;
        }

        /// <summary>
        /// Executes a Sqlite query and populate a DataSet object
        /// </summary>
        public DataSet GetDataSet(string Sqlite, params object[] parameters)
        {   
            DataSet dataSet = new DataSet();
            // Invariant culture fixes the locale that the filled tables use for string comparison
            // and sorting.
            dataSet.Locale = CultureInfo.InvariantCulture;

            SqliteDataAdapter da = null;

            if (m_IsOpen)
            {
                try
                {
                    // The adapter is given the already open connection, so Fill leaves it open;
                    // the adapter is disposed in finally whether or not Fill fails.
                    da = new SqliteDataAdapter(ToSqliteCommandString(Sqlite, parameters), m_Connection);
                    da.Fill(dataSet);
                }
                catch (SqliteException ex)
                {
                    throw ex;
                }
                finally
                {
                    if (da != null)
                    {
                        da.Dispose();
                        da = null;
                    }
                }
            }

            return dataSet;
        }

        /// <summary>
        /// Executes a Sqlite query and populate a DataTable object
        /// </summary> 
        public DataTable GetDataTable(string Sqlite, params object[] parameters)
        {
            DataTable dataTable = new DataTable();
            SqliteDataReader reader = null;

            if (m_IsOpen)
            {
                try
                {
                    // DataTable.Load reads every row before the reader is disposed in finally.
                    reader = GetDataReader(Sqlite, parameters);
                    dataTable.Load(reader);
                }
                catch (SqliteException ex)
                {
                    throw ex;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                        reader = null;
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// The bool argument is ignored; this overload only forwards to the two-argument form.
        /// </summary>
        public string ToSqliteCommandString(string Sqlite, bool ol, params object[] parameters)
        {
            return ToSqliteCommandString(Sqlite, parameters);
        }

        /// <summary>
        /// Normalises the arguments in place, so the caller's array is changed, then substitutes
        /// them into the {0}, {1} and further placeholders. For example, {null, true, "O'Neil"}
        /// becomes {"", 1, "O''Neil"}. The template c='{2}' then renders as c='O''Neil'.
        /// </summary>
        public string ToSqliteCommandString(string Sqlite, object[] values)
        {
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] == null)
                    {
                        values[i] = "";
                    }
                    else if (values[i] is bool)
                    {
                        values[i] = ((bool)values[i]) ? 1 : 0;
                    }
                    else if (values[i] is DateTime)
                    {
                        // DateTime.MinValue counts as "no date" and becomes empty text; other
                        // dates are left for String.Format to render in the current culture.
                        if ((DateTime)values[i] == DateTime.MinValue)
                        {
                            values[i] = "";
                        }
                    }
                    else if (values[i] is String)
                    {
                        // Doubling single quotes lets the value sit inside a quoted SQL literal
                        // written in the template.
                        values[i] = values[i].ToString().Replace("'", "''");
                    }
                }
            }

            // With no arguments the text is returned untouched, so braces in it are not read as
            // placeholders. With arguments, a literal brace must be written doubled.
            return (values == null || values.Length == 0) ? Sqlite : String.Format(Sqlite, values);
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After a full dispose the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        void Dispose(bool disposeManagedResources)
        {
            // Check for disposed
            if (!m_Disposed)
            {
                // If disposing equals true, dispose all managed
                if (disposeManagedResources)
                {
                    // Only the explicit Dispose path closes and releases the connection.
                    this.Close();
                }

                m_Disposed = true;
            }
        }

        #endregion
    }
}
