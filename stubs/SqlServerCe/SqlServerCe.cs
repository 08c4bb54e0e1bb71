// Stand-in for SQL Server CE (assembly System.Data.SqlServerCe), with only the members the programs
// call, over SQLite through Mono.Data.Sqlite. Connection strings keep the device's form
// "Data Source='...'; Password='...';": backslashes in the path are the device's separators, the
// password is accepted and not used, and a missing file is an error, never created here.
// Failures come as SqlCeException with SQL CE's native error numbers: 25016 a unique key
// violated, 25046 the database file not found, 25017 not a valid database.
// SQL CE's "DELETE table" (without FROM) is taken as SQLite's "DELETE FROM table".
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : Exception
    {
        public const int UniqueKeyViolated = 25016;
        public const int FileNotFound = 25046;
        public const int NotADatabase = 25017;

        private readonly int nativeError;

        public SqlCeException(string message, int nativeError, Exception inner) : base(message, inner)
        {
            this.nativeError = nativeError;
        }

        public int NativeError
        {
            get { return nativeError; }
        }

        internal static SqlCeException From(SqliteException e)
        {
            switch ((int)e.ErrorCode)
            {
                case 19: return new SqlCeException("A duplicate value cannot be inserted into a unique index.", UniqueKeyViolated, e);
                case 26: return new SqlCeException("The database file is not a valid database.", NotADatabase, e);
                case 14: return new SqlCeException("The database file cannot be found.", FileNotFound, e);
            }
            return new SqlCeException(e.Message, 0, e);
        }
    }

    public class SqlCeConnection : IDisposable
    {
        private static readonly Regex DataSource = new Regex(@"Data Source\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);

        internal SqliteConnection Inner;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        public void Open()
        {
            Match m = DataSource.Match(ConnectionString ?? string.Empty);
            string file = m.Success ? m.Groups[1].Value.Replace('\\', '/') : string.Empty;
            if (file == string.Empty || !File.Exists(file))
            {
                throw new SqlCeException("The database file cannot be found. Check the path to the database. [ File name = " + file + " ]", SqlCeException.FileNotFound, null);
            }
            byte[] header = new byte[16];
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Read(header, 0, 16) < 16 || System.Text.Encoding.ASCII.GetString(header, 0, 15) != "SQLite format 3")
                {
                    throw new SqlCeException("The database file is not a valid database. [ File name = " + file + " ]", SqlCeException.NotADatabase, null);
                }
            }
            Inner = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True;Default Timeout=10");
            try
            {
                Inner.Open();
            }
            catch (SqliteException e)
            {
                Inner = null;
                throw SqlCeException.From(e);
            }
        }

        public void Close()
        {
            if (Inner != null)
            {
                Inner.Dispose();
                Inner = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public SqlCeTransaction BeginTransaction()
        {
            // With the connection not open, Inner is null here and this throws
            // NullReferenceException, unlike SQL CE, which throws InvalidOperationException.
            return new SqlCeTransaction(Inner.BeginTransaction());
        }
    }

    public class SqlCeTransaction : IDisposable
    {
        private readonly SqliteTransaction inner;

        internal SqlCeTransaction(SqliteTransaction inner)
        {
            this.inner = inner;
        }

        public void Commit()
        {
            inner.Commit();
        }

        public void Rollback()
        {
            inner.Rollback();
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    public class SqlCeParameter
    {
        public SqlCeParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public class SqlCeParameterCollection
    {
        private readonly ArrayList items = new ArrayList();

        public SqlCeParameter Add(string name, object value)
        {
            SqlCeParameter p = new SqlCeParameter(name, value);
            items.Add(p);
            return p;
        }

        /// <summary>
        /// The type is ignored and the parameter only starts as DBNull, unlike SQL CE, which
        /// records the SqlDbType on the parameter.
        /// </summary>
        public SqlCeParameter Add(string name, SqlDbType type)
        {
            return Add(name, (object)DBNull.Value);
        }

        public SqlCeParameter this[string name]
        {
            get
            {
                foreach (SqlCeParameter p in items)
                {
                    if (p.ParameterName == name) return p;
                }
                throw new IndexOutOfRangeException("No parameter named " + name + ".");
            }
        }

        public void Clear()
        {
            items.Clear();
        }

        internal IEnumerable Items
        {
            get { return items; }
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private static readonly Regex DeleteWithoutFrom = new Regex(@"^(\s*DELETE)\s+(?!FROM\b)", RegexOptions.IgnoreCase);

        private readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : this(commandText, connection, null)
        {
        }

        /// <summary>
        /// The transaction argument is dropped and Transaction stays null, unlike SQL CE, whose
        /// constructor sets Transaction to it.
        /// </summary>
        public SqlCeCommand(string commandText, SqlCeConnection connection, SqlCeTransaction transaction)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public SqlCeConnection Connection { get; set; }

        /// <summary>SQLite runs every command of a connection in its open transaction, so this is only kept.</summary>
        public SqlCeTransaction Transaction { get; set; }

        public SqlCeParameterCollection Parameters
        {
            get { return parameters; }
        }

        public int ExecuteNonQuery()
        {
            return Execute(cmd => cmd.ExecuteNonQuery());
        }

        public object ExecuteScalar()
        {
            return Execute(cmd => cmd.ExecuteScalar());
        }

        private T Execute<T>(Func<SqliteCommand, T> run)
        {
            using (SqliteCommand cmd = Prepare())
            {
                try
                {
                    return run(cmd);
                }
                catch (SqliteException e)
                {
                    throw SqlCeException.From(e);
                }
            }
        }

        internal SqliteCommand Prepare()
        {
            if (Connection == null || Connection.Inner == null)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            SqliteCommand cmd = Connection.Inner.CreateCommand();
            cmd.CommandText = DeleteWithoutFrom.Replace(CommandText, "$1 FROM ");
            foreach (SqlCeParameter p in parameters.Items)
            {
                cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value ?? DBNull.Value));
            }
            return cmd;
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeDataAdapter : IDisposable
    {
        public SqlCeDataAdapter()
        {
        }

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection connection)
        {
            SelectCommand = new SqlCeCommand(selectCommandText, connection);
        }

        public SqlCeCommand SelectCommand { get; set; }

        /// <summary>
        /// Opens the connection for the query when it is closed and closes it again afterwards.
        /// </summary>
        public int Fill(DataTable table)
        {
            SqlCeConnection conn = SelectCommand.Connection;
            bool opened = conn.State != ConnectionState.Open;
            if (opened)
            {
                conn.Open();
            }
            try
            {
                using (SqliteCommand cmd = SelectCommand.Prepare())
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    int before = table.Rows.Count;
                    table.Load(reader);
                    return table.Rows.Count - before;
                }
            }
            catch (SqliteException e)
            {
                throw SqlCeException.From(e);
            }
            finally
            {
                if (opened)
                {
                    conn.Close();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
