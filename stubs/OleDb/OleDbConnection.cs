// Stand-in for the MSOLAP OLE DB provider: a connection to the Analysis Services stand-in. The
// connection string's Data Source names the folder that holds the server's data; Initial Catalog,
// when given, is the current catalog, else the server's first.
using System.Collections.Generic;
using System.Linq;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        private readonly string connectionString;

        public OleDbConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public ConnectionState State { get; private set; } = ConnectionState.Closed;

        internal AnalysisServer Server { get; private set; }

        public void Open()
        {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in connectionString.Split(';').Where(p => p.Contains('=')))
            {
                int equals = pair.IndexOf('=');
                pairs[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
            }
            pairs.TryGetValue("Data Source", out string folder);
            pairs.TryGetValue("Initial Catalog", out string catalog);
            Server = new AnalysisServer(folder, catalog);
            State = ConnectionState.Open;
        }

        public void Close()
        {
            Server = null;
            State = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public sealed class OleDbCommand
    {
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; }

        public OleDbConnection Connection { get; }

        /// <summary>Accepted; the stand-in answers at once.</summary>
        public int CommandTimeout { get; set; }
    }

    public sealed class OleDbDataAdapter
    {
        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
            : this(new OleDbCommand(selectCommandText, selectConnection))
        {
        }

        public OleDbCommand SelectCommand { get; }

        /// <summary>Runs the command into a new table of the data set, opening a closed connection for the call.</summary>
        public int Fill(DataSet dataSet)
        {
            OleDbConnection connection = SelectCommand.Connection;
            bool opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                connection.Open();
            }
            try
            {
                DataTable table = connection.Server.Execute(SelectCommand.CommandText);
                dataSet.Tables.Add(table);
                return table.Rows.Count;
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }
    }
}
