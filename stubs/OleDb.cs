// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0), which exists only on Windows.
// It holds only the members that the program calls and hands the work on to SQLite through
// Mono.Data.Sqlite. As under OLE DB, each marker in the SQL, ? or @name, takes the next
// parameter in order, whatever that parameter's name.
namespace System.Data.OleDb
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public enum OleDbType
    {
        VarChar
    }

    public class OleDbConnection
    {
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // The file is resolved against the current directory; a missing file fails to open.
            string file = Path.GetFullPath((string)builder["Data Source"]);
            this.Sqlite = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
        }

        public void Open()
        {
            this.Sqlite.Open();
        }

        public void Close()
        {
            this.Sqlite.Close();
        }
    }

    public class OleDbParameter
    {
        public object Value { get; set; }
    }

    public class OleDbParameterCollection
    {
        private readonly List<OleDbParameter> parameters = new List<OleDbParameter>();

        public OleDbParameter Add(string parameterName, OleDbType oleDbType)
        {
            OleDbParameter parameter = new OleDbParameter();
            this.parameters.Add(parameter);
            return parameter;
        }

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter parameter = this.Add(parameterName, OleDbType.VarChar);
            parameter.Value = value;
            return parameter;
        }

        internal IEnumerable<OleDbParameter> InOrder
        {
            get { return this.parameters; }
        }
    }

    public class OleDbCommand
    {
        public string CommandText { get; set; }

        public OleDbConnection Connection { get; set; }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = this.ToSqlite())
            {
                return command.ExecuteNonQuery();
            }
        }

        internal SqliteCommand ToSqlite()
        {
            SqliteCommand command = new SqliteCommand(Regex.Replace(this.CommandText, @"@\w+", "?"), this.Connection.Sqlite);
            foreach (OleDbParameter parameter in this.Parameters.InOrder)
            {
                command.Parameters.Add(new SqliteParameter { Value = parameter.Value });
            }
            return command;
        }
    }

    public class OleDbDataAdapter
    {
        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
        {
            this.SelectCommand = new OleDbCommand
            {
                CommandText = selectCommandText,
                Connection = new OleDbConnection(selectConnectionString)
            };
        }

        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet, string srcTable)
        {
            using (SqliteCommand command = this.SelectCommand.ToSqlite())
            {
                return new SqliteDataAdapter(command).Fill(dataSet, srcTable);
            }
        }
    }
}
