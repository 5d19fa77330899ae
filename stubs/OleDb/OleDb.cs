// Stand-in for System.Data.OleDb with the Jet/ACE provider, which cannot be had here: each Access
// database is a SQLite file at the same path, opened through Mono.Data.Sqlite. Only the classes and
// members the code calls are here. The connection string's DATA SOURCE is used; Provider, password
// and Mode are ignored. Jet's SQL is turned into SQLite's (TOP n, 'text' + column, @@IDENTITY, LEFT),
// ? parameters bind by position (a null value is refused, as Jet does), date text is bound as a date,
// and columns keep Jet's names and types.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        /// <summary>
        /// Jet lets connections of one process to one file work beside a connection's open
        /// transaction; here the connections that one thread opens to one file share a SQLite
        /// connection, so they do not lock each other out.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, KeyValuePair<SqliteConnection, int>> shared;

        internal SqliteConnection Inner;
        private readonly string dataSource;

        public OleDbConnection(string connectionString)
        {
            Match m = Regex.Match(connectionString, @"DATA SOURCE=([^;]*)", RegexOptions.IgnoreCase);
            dataSource = m.Success ? Path.GetFullPath(m.Groups[1].Value.Trim()) : "";
        }

        public void Open()
        {
            if (shared == null)
                shared = new Dictionary<string, KeyValuePair<SqliteConnection, int>>();
            KeyValuePair<SqliteConnection, int> entry;
            if (!shared.TryGetValue(dataSource, out entry))
            {
                entry = new KeyValuePair<SqliteConnection, int>(new SqliteConnection("Data Source=" + dataSource + ";FailIfMissing=True"), 0);
                entry.Key.Open();
            }
            shared[dataSource] = new KeyValuePair<SqliteConnection, int>(entry.Key, entry.Value + 1);
            Inner = entry.Key;
        }

        public OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(this, Inner.BeginTransaction());
        }

        public void Dispose()
        {
            if (Inner == null)
                return;
            KeyValuePair<SqliteConnection, int> entry = shared[dataSource];
            if (entry.Value > 1)
                shared[dataSource] = new KeyValuePair<SqliteConnection, int>(entry.Key, entry.Value - 1);
            else
            {
                shared.Remove(dataSource);
                Inner.Dispose();
            }
            Inner = null;
        }
    }

    public class OleDbTransaction
    {
        internal SqliteTransaction Inner;

        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner)
        {
            Connection = connection;
            Inner = inner;
        }

        /// <summary>Null once the transaction is committed or rolled back, as with Jet.</summary>
        public OleDbConnection Connection { get; private set; }

        public void Commit()
        {
            Inner.Commit();
            Connection = null;
        }

        public void Rollback()
        {
            Inner.Rollback();
            Connection = null;
        }
    }

    public class OleDbParameter
    {
        public object Value { get; set; }
    }

    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter parameter = new OleDbParameter { Value = value };
            Add(parameter);
            return parameter;
        }
    }

    public class OleDbCommand : IDisposable
    {
        private static readonly Regex DateText = new Regex(@"^(\d{1,2}/\d{1,2}/\d{4}( \d{1,2}:\d{2}(:\d{2})?( [AP]M)?)?|\d{1,2}:\d{2}:\d{2} [AP]M)$");

        public OleDbCommand(string commandText) : this(commandText, null, null) { }
        public OleDbCommand(string commandText, OleDbConnection connection) : this(commandText, connection, null) { }

        public OleDbCommand(string commandText, OleDbConnection connection, OleDbTransaction transaction)
        {
            CommandText = commandText;
            Connection = connection;
            Transaction = transaction;
            CommandType = CommandType.Text;
            Parameters = new OleDbParameterCollection();
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        public OleDbDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            string sql = CommandType == CommandType.TableDirect ? "SELECT * FROM [" + CommandText + "]" : CommandText;
            return new OleDbDataReader(Build(sql).ExecuteReader(behavior), sql);
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Build(CommandText))
                return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (OleDbDataReader reader = ExecuteReader())
                return reader.Read() ? reader[0] : null;
        }

        private SqliteCommand Build(string sql)
        {
            if (Connection == null || Connection.Inner == null)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            SqliteCommand command = new SqliteCommand(ToSqlite(sql), Connection.Inner);
            if (Transaction != null)
                command.Transaction = Transaction.Inner;
            for (int i = 0; i < Parameters.Count; i++)
            {
                // Jet takes DBNull.Value for NULL; a null value counts as a parameter left unset.
                if (Parameters[i].Value == null)
                    throw new InvalidOperationException("Parameter ?_" + (i + 1) + " has no default value.");
                command.Parameters.Add(new SqliteParameter { Value = ToSqliteValue(Parameters[i].Value) });
            }
            return command;
        }

        /// <summary>Jet's dialect as SQLite takes it: TOP n becomes LIMIT n, text + text becomes ||, @@IDENTITY
        /// becomes the connection's last inserted row id, LEFT becomes substr.</summary>
        internal static string ToSqlite(string sql)
        {
            sql = sql.Trim().TrimEnd(';');
            Match top = Regex.Match(sql, @"^SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            sql = Regex.Replace(sql, @"('[^']*')\s*\+", "$1 ||");
            sql = Regex.Replace(sql, @"\+\s*('[^']*')", "|| $1");
            sql = Regex.Replace(sql, @"@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bLEFT\s*\(([^,()]+),", "substr($1,1,", RegexOptions.IgnoreCase);
        }

        private static object ToSqliteValue(object value)
        {
            string text = value as string;
            DateTime date;
            if (text != null && DateText.IsMatch(text.Trim()))
            {
                if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out date)
                    || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out date))
                    return date.Year == 1 ? new DateTime(1899, 12, 30) + date.TimeOfDay : date;
            }
            return value;
        }

        public void Dispose() { }
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly SqliteDataReader inner;
        private readonly string[] names;

        internal OleDbDataReader(SqliteDataReader inner, string sql)
        {
            this.inner = inner;
            string[] plain = Enumerable.Range(0, inner.FieldCount).Select(i => inner.GetName(i)).ToArray();
            string[] selected = SelectList(sql);
            names = (string[])plain.Clone();
            for (int i = 0; i < names.Length; i++)
            {
                // Jet names a column "alias.Column" where two selected columns share a name and
                // the select list gives it no name of its own.
                if (plain.Count(n => string.Equals(n, plain[i], StringComparison.OrdinalIgnoreCase)) > 1 && selected != null
                    && i < selected.Length && Regex.IsMatch(selected[i], @"^\w+\.\w+$"))
                    names[i] = selected[i];
            }
        }

        private static string[] SelectList(string sql)
        {
            Match m = Regex.Match(sql, @"^\s*SELECT\s+(TOP\s+\d+\s+)?(.*?)\s+FROM\s", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                return null;
            return m.Groups[2].Value.Split(',').Select(s => s.Trim()).ToArray();
        }

        public int FieldCount
        {
            get { return names.Length; }
        }

        public string GetName(int i)
        {
            return names[i];
        }

        public bool Read()
        {
            return inner.Read();
        }

        public object this[int i]
        {
            get
            {
                object value = inner.GetValue(i);
                if (value is long && (long)value <= int.MaxValue && (long)value >= int.MinValue)
                    return (int)(long)value;
                return value;
            }
        }

        public object this[string name]
        {
            get
            {
                int i = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                    throw new IndexOutOfRangeException(name);
                return this[i];
            }
        }

        public DataTable GetSchemaTable()
        {
            return inner.GetSchemaTable();
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
}
