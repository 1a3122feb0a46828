// Stand-in for SQL Server's client (System.Data.SqlClient), which has no server to reach here.
// It holds only the members that DrabeRo.Service1 calls and hands the work to SQLite through
// Mono.Data.Sqlite: the connection string's database file (AttachDbFilename, or Initial Catalog)
// is opened as an SQLite database, and the two T-SQL forms that SQLite reads otherwise are
// carried over: text joined with + and select @@identity.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data
{
    public enum CommandType
    {
        Text = 1,
        StoredProcedure = 4,
        TableDirect = 512
    }
}

namespace System.Data.SqlClient
{
    public sealed class SqlConnection
    {
        internal SqliteConnection Sqlite;

        public string ConnectionString { get; set; }

        public void Open()
        {
            string file = "";
            foreach (string pair in (ConnectionString ?? "").Split(';'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                string name = parts[0].Trim().ToLowerInvariant();
                if (parts.Length == 2 && (name == "attachdbfilename" || name == "initial catalog"))
                {
                    file = parts[1].Trim();
                }
            }

            try
            {
                Sqlite = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
                Sqlite.Open();
            }
            catch (Exception exception)
            {
                throw new SqlException("Cannot open database \"" + file + "\": " + exception.Message, exception);
            }
        }

        public void Close()
        {
            if (Sqlite != null) Sqlite.Close();
        }
    }

    public sealed class SqlCommand
    {
        static readonly Regex TextJoin = new Regex(@"'(?:[^']|'')*'(?<plus>\s*\+)?|\+(?=\s*')");
        static readonly Regex Identity = new Regex(@"@@identity", RegexOptions.IgnoreCase);

        public SqlConnection Connection { get; set; }
        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader()
        {
            return Run(command => new SqlDataReader(command.ExecuteReader()));
        }

        public int ExecuteNonQuery()
        {
            return Run(command => command.ExecuteNonQuery());
        }

        T Run<T>(Func<SqliteCommand, T> execute)
        {
            SqliteCommand command = new SqliteCommand(Translate(CommandText), Connection.Sqlite);
            foreach (KeyValuePair<string, object> parameter in Parameters.Values)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }

            try
            {
                return execute(command);
            }
            catch (SqliteException exception)
            {
                throw new SqlException(exception.Message, exception);
            }
        }

        /// <summary>
        /// Turns a + beside a text literal into SQLite's ||, and @@identity into the last row id;
        /// the literals themselves are matched whole, so what they hold stays as it is.
        /// </summary>
        static string Translate(string sql)
        {
            sql = TextJoin.Replace(sql ?? "", match =>
                match.Value == "+" ? "||" : match.Groups["plus"].Success ? match.Value.Substring(0, match.Value.Length - 1) + "||" : match.Value);
            return Identity.Replace(sql, "last_insert_rowid()");
        }
    }

    public sealed class SqlParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }

    public sealed class SqlDataReader
    {
        readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows
        {
            get { return reader.HasRows; }
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public bool Read()
        {
            try
            {
                return reader.Read();
            }
            catch (SqliteException exception)
            {
                throw new SqlException(exception.Message, exception);
            }
        }
    }

    public sealed class SqlException : Exception
    {
        internal SqlException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
