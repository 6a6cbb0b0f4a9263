// Stand-in for Qlik's QVX SDK (QlikView.Qvx.QvxLibrary): the server base class. Run stands in for the
// host's end of the pipe: one request a line on standard input, its reply on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Json;

namespace QlikView.Qvx.QvxLibrary
{
    public abstract class QvxServer
    {
        private QvxConnection connection;

        public abstract QvxConnection CreateConnection();

        public abstract string CreateConnectionString();

        public abstract string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection);

        /// <summary>Selects every field of the connection's first table.</summary>
        public virtual string CreateSelectStatement()
        {
            QvxTable table = Connection().MTables?.FirstOrDefault()
                ?? throw new InvalidOperationException("The connection has no table to select from");
            return "SQL SELECT " + string.Join(", ", table.Fields.Select(f => "[" + f.FieldName + "]")) + " FROM [" + table.TableName + "];";
        }

        public static string ToJson(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Serves the requests on standard input until it ends. Console output written while a
        /// request runs goes to standard error; a request that throws replies "error: message".
        /// </summary>
        public void Run(string parent, string pipe)
        {
            TextWriter reply = Console.Out;
            Console.SetOut(Console.Error);
            try
            {
                // The parent and pipe arguments are only logged here and no pipe is opened, unlike
                // the SDK's server, which talks to the host over that pipe.
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Serving parent " + parent + " on pipe " + pipe);
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        reply.WriteLine(Handle(line.Trim()));
                    }
                    catch (Exception ex)
                    {
                        reply.WriteLine("error: " + ex.Message);
                    }
                    reply.Flush();
                }
            }
            finally
            {
                Console.SetOut(reply);
            }
        }

        private string Handle(string request)
        {
            int space = request.IndexOf(' ');
            string verb = space < 0 ? request : request.Substring(0, space);
            string argument = space < 0 ? string.Empty : request.Substring(space + 1).Trim();
            switch (verb)
            {
                case "connect":
                    connection = CreateConnection();
                    connection.MParameters = new Dictionary<string, string>();
                    foreach (string pair in argument.Split(';').Where(p => p.Contains('=')))
                    {
                        int equals = pair.IndexOf('=');
                        connection.MParameters[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
                    }
                    connection.Init();
                    return "OK";
                case "tables":
                    return string.Join(Environment.NewLine, (Connection().MTables ?? new List<QvxTable>())
                        .Select(t => t.TableName + ": " + string.Join(", ", t.Fields.Select(f => f.FieldName))));
                case "json":
                    using (JsonDocument json = JsonDocument.Parse(argument))
                    {
                        string method = json.RootElement.GetProperty("method").GetString();
                        string[] parameters = json.RootElement.TryGetProperty("params", out JsonElement p)
                            ? p.EnumerateArray().Select(e => e.GetString()).ToArray()
                            : new string[0];
                        return HandleJsonRequest(method, parameters, Connection());
                    }
                case "execute":
                    // Rows go back as tab-separated text under a header line of field names, where
                    // the SDK streams table data to the host in QVX format.
                    QvxTable data = Connection().ExtractQuery(argument, Connection().MTables).Table;
                    var lines = new List<string> { string.Join("\t", data.Fields.Select(f => f.FieldName)) };
                    foreach (QvxDataRow row in data.GetRows() ?? Enumerable.Empty<QvxDataRow>())
                    {
                        lines.Add(string.Join("\t", data.Fields.Select(f => row[f])));
                    }
                    return string.Join(Environment.NewLine, lines);
                case "connectionstring":
                    return CreateConnectionString();
                case "select":
                    return CreateSelectStatement();
                default:
                    throw new InvalidOperationException("Unknown request: " + verb);
            }
        }

        private QvxConnection Connection()
        {
            return connection ?? throw new InvalidOperationException("No connection: send connect first");
        }
    }
}
