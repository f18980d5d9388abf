/*
 * Wraps one SQLite connection whose connection string comes from the application configuration or
 * from a default database file under the web root. Callers construct it, open it (directly or
 * through the constructor flag), then run SQL through Execute, GetDataReader, GetDataSet or
 * GetDataTable. Each query expands its SQL template with ToSQLiteCommandString and returns a
 * default or empty result when the connection is not open. The m_IsOpen flag is the shared state
 * that gates every query method, and Close or Dispose releases the connection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Security.Permissions;
using System.Web;

namespace CALRIBEX.DB.Access
{
    /// <summary>
    /// 安全访问sqlite数据服务
    /// </summary>
    public sealed class SQLiteServer : IDisposable
    {
        /// <summary>
        /// Holds either the configured string or the default data source built in the constructor;
        /// Open assigns it to the connection.
        /// </summary>
        private string m_ConnectionString;
        private SQLiteConnection m_Connection = null;
        private bool m_Disposed = false;
        /// <summary>
        /// Set only after a successful Open and cleared by Close; the query methods check this flag
        /// instead of the connection's State.
        /// </summary>
        private bool m_IsOpen = false;

        public string ConnectionString
        {
            get { return m_ConnectionString; }
        }

        /// <summary> 安全访问sqlite数据服务
        /// </summary>
        /// <param name="openConnection">是否立即连接 </param>
        /// <param name="connectionName">连接字符串key</param>
        /// <exception cref="SQLiteException">连接失败</exception>
        public SQLiteServer(string connectionName, bool openConnection)
        {
            // A missing configuration entry selects the default file; that fallback calls
            // HttpContext.Current, so it needs an active ASP.NET request.
            if (ConfigurationManager.ConnectionStrings[connectionName] == null)
            {
                m_ConnectionString = "data source="+System.Web.HttpContext.Current.Server.MapPath("~/db/file/CALRIBEX.db");
            }
            else
            {
                m_ConnectionString = ConfigurationManager.ConnectionStrings[connectionName].ConnectionString;
            }
            
            // The connection string is assigned later in Open, so constructing with openConnection
            // false does not touch the database.
            m_Connection = new SQLiteConnection();

            if (openConnection)
            {
                Open();
            }
        }

        ~SQLiteServer()
        {
            // Reached only when Dispose was not called; passing false skips Close and just marks
            // the instance disposed.
            Dispose(false);
        }

        public void Open()
        {
            // Repeated calls do nothing while the flag is set.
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
                    // Keeps the flag false on failure so the query methods keep returning default
                    // results; the exception still reaches the caller.
                    m_IsOpen = false;
                    throw ex;
                }
            }
        }

        public void Close()
        {
            if (m_Connection != null)
            {
                if (m_Connection.State != ConnectionState.Closed)
                {
                    m_Connection.Close();
                }

                // After this the connection field is null, which releases the instance's only
                // connection.
                m_Connection.Dispose();
                m_Connection = null;
            }

            m_IsOpen = false;
        }

        /// <summary>
        /// 执行SQL语句，返回首行首列的整数值
        /// </summary>
        /// <param name="SQLite">SQL语句</param>
        /// <param name="parameters">SQL语句对应输入参数</param>
        /// <returns>首行首列的值，无结果时为0</returns>
        /// <exception cref="SQLiteException">执行失败</exception>
        public int Execute(string SQLite, params object[] parameters)
        {
            object retval = null;

            // When not open, no command runs and the method returns 0.
            if (m_IsOpen)
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    cmd.CommandText = ToSQLiteCommandString(SQLite, parameters);
                    cmd.Connection = m_Connection;
                    retval = cmd.ExecuteScalar();
                }
                catch (SQLiteException e)
                {
                    throw e;
                }
                finally
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }

            // Null and DBNull both map to 0; otherwise the scalar's text is parsed, e.g. a COUNT
            // of 5 returns 5, while a value such as 2.5 makes int.Parse throw FormatException.
            return 
                retval == null || retval == DBNull.Value ? 0:int.Parse(retval.ToString());
        }

        public SQLiteDataReader GetDataReader(string SQLite, params object[] parameters)
        {
            // Uses the default behavior; the caller must dispose the returned reader, which is
            // null when not open.
            return GetDataReader(SQLite, CommandBehavior.Default, parameters);
        }

        /// <summary>
        /// 创建DataReader，需要关闭
        /// </summary>
        /// <param name="SQLite">SQL语句</param>
        /// <param name="behavior">读取方式</param>
        /// <param name="parameters">SQL语句参数</param>
        /// <returns>DataReader，未连接时为null</returns>
        /// <exception cref="SQLiteException">执行失败</exception>
        public SQLiteDataReader GetDataReader(string SQLite, CommandBehavior behavior, params object[] parameters)
        {
            SQLiteDataReader retval = null;

            if (m_IsOpen)
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    cmd.CommandText = ToSQLiteCommandString(SQLite, parameters);
                    cmd.Connection = m_Connection;

                    // The reader stays bound to the shared connection; with
                    // CommandBehavior.CloseConnection, closing the reader would close that
                    // connection without clearing m_IsOpen.
                    retval = cmd.ExecuteReader(behavior);
                }
                catch (SQLiteException e)
                {
                    throw e;
                }
                finally
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }

            return retval;
        }

        public DataSet GetDataSet(string SQLite, params object[] parameters)
        {
            DataSet ds = new DataSet();
            // Use the invariant culture by default
            ds.Locale = CultureInfo.InvariantCulture;
            SQLiteDataAdapter da = null;
            if (m_IsOpen)
            {
                try
                {
                    // The adapter runs the expanded SQL on the already open connection, and Fill
                    // adds one table per result set.
                    da = new SQLiteDataAdapter(ToSQLiteCommandString(SQLite, parameters), m_Connection);
                    da.Fill(ds);
                }
                catch (SQLiteException e)
                {
                    throw e;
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
            return ds;
        }

        public DataTable GetDataTable(string SQLite, params object[] parameters)
        {
            DataTable retval = new DataTable();
            SQLiteDataReader reader = null;

            if (m_IsOpen)
            {
                try
                {
                    // This line is only reached when open, so the reader is not null; Load
                    // consumes it fully and the finally block disposes it.
                    reader = GetDataReader(SQLite, parameters);
                    // Create datatable with the dataReader object
                    retval.Load(reader);
                }
                catch (SQLiteException e)
                {
                    throw e;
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

            return retval;
        }

        /// <summary>
        /// 生成SQL语句
        /// </summary>
        /// <param name="SQLite">SQL语句</param>
        /// <param name="ol">未使用</param>
        /// <param name="parameters">SQL语句参数</param>
        /// <returns>填入参数后的SQL语句</returns>
        public string ToSQLiteCommandString(
            string SQLite,bool ol, params object[] parameters)
        {
            return ToSQLiteCommandString(SQLite, parameters);
        }

        /// <summary>
        /// Fills composite-format placeholders such as {0} with the values, rewriting the caller's
        /// array in place before formatting.
        /// </summary>
        public string ToSQLiteCommandString(string SQLite, object[] values)
        {
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                   if(values[i] == null)
                   {
                      // Null becomes an empty string, so '{0}' yields ''.
                      values[i]="";
                   }
                   else if (values[i] is bool)
                   {
                       // Booleans are stored as 1 or 0, e.g. true formats as 1.
                       values[i] = (bool)values[i] ? 1 : 0;
                   }
                   else if (values[i] is DateTime)
                    {
                        // Only DateTime.MinValue is blanked; other dates stay DateTime values and
                        // string.Format writes them with the current culture.
                        if ((DateTime) values[i] == DateTime.MinValue)
                        {
                            values[i] = "";
                        }
                    }
                   else if (values[i] is string)
                   {
                       // Single quotes are doubled, so O'Neil becomes O''Neil inside a quoted
                       // literal; numbers and other types are formatted unchanged.
                       values[i] =values[i].ToString().Replace("'", "''");
                   }
                }
            }

            return string.Format(SQLite, values);
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is no longer needed because Close has already released the connection.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposeManagedResources)
        {
            // The flag makes a second Dispose do nothing.
            if (!m_Disposed)
            {
                if (disposeManagedResources)
                {
                    Close();
                }

                m_Disposed = true;
            }
        }
    }
}
