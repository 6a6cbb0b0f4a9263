/*
 * Drives the connector from outside through three helpers. Start runs the program's entry point
 * with requests fed through a swapped console input and collects the reply lines. Connected builds
 * a server, gives one new connection the parameters and runs Init, and Json sends a JSON method
 * along with another new connection. The facts therefore expect what Init stored to be seen
 * through connections created later. They cover the request loop, the placeholder table, the info
 * text, and the replies for parameters, unknown methods and too few arguments.
 */
using System;
using System.IO;
using System.Linq;
using QlikView.Qvx.QvxLibrary;
using SSASConnector;
using Xunit;

// The start test swaps the console's input and output, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSASConnector.Tests
{
    public class ConnectorTests
    {
        /// <summary>Starts the program as the host does and returns its reply lines.</summary>
        internal static string[] Start(params string[] requests)
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var replies = new StringWriter();
            try
            {
                // Joining with \n and no trailing line lets the program read each request and then
                // reach the end of input, which ends the request loop and lets Invoke return.
                Console.SetIn(new StringReader(string.Join("\n", requests)));
                Console.SetOut(replies);
                typeof(QvSSASServer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "parent", "pipe" } });
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
            // A multi-line reply such as the table list splits into one entry per line, and
            // RemoveEmptyEntries drops the empty piece after the final newline.
            return replies.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static string Json(QvSSASServer server, string method, params string[] parameters)
        {
            return server.HandleJsonRequest(method, parameters, server.CreateConnection());
        }

        internal static QvSSASServer Connected(string parameters)
        {
            var server = new QvSSASServer();
            QvxConnection connection = server.CreateConnection();
            // Each pair must hold an '=' or p[1] throws. Keys are compared case-sensitively, so
            // password and Password can both be given, as the password test does.
            connection.MParameters = parameters.Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            connection.Init();
            return server;
        }

        [Fact]
        public void StartServesEachRequestLineUntilInputEnds()
        {
            string[] replies = Start("connect userid=anna;password=secret", "tables", "connectionstring", "select", "nonsense");

            Assert.Equal(new[] {
                "OK",
                "Default Table: Default Field",
                "Server=localhost",
                "SQL SELECT [Default Field] FROM [Default Table];",
                "error: Unknown request: nonsense" }, replies);
        }

        [Fact]
        public void StartWithFewerThanTwoArgumentsDoesNothing()
        {
            TextReader input = Console.In;
            try
            {
                Console.SetIn(new StringReader("connect a=b"));
                typeof(QvSSASServer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "parent" } });
                // The request line is still unread, which shows the program returned without
                // serving input when given only one argument.
                Assert.Equal("connect a=b", Console.In.ReadLine());
            }
            finally
            {
                Console.SetIn(input);
            }
        }

        [Fact]
        public void ConnectPublishesThePlaceholderTableWithoutAConnectionString()
        {
            QvxConnection connection = Connected("userid=anna").CreateConnection();

            QvxTable table = Assert.Single(connection.MTables);
            Assert.Equal("Default Table", table.TableName);
            Assert.Equal("Default Field", Assert.Single(table.Fields).FieldName);
        }

        [Fact]
        public void GetInfoNamesTheConnector()
        {
            Assert.Contains("Connector for SSAS. Created: ", Json(Connected("userid=anna"), "getInfo"));
        }

        [Fact]
        public void GetConnectionParameterAnswersStoredValuesButNeverThePassword()
        {
            QvSSASServer server = Connected("userid=anna;password=secret;Password=other");

            Assert.Equal("{\"qMessage\":\"anna\"}", Json(server, "getConnectionParameter", "userid"));
            Assert.Equal("{\"qMessage\":\"Not found, check name\"}", Json(server, "getConnectionParameter", "host"));
            foreach (string name in new[] { "password", "Password", "PASSWORD" })
            {
                // All three casings get the refusal, including PASSWORD, which was never stored,
                // so the password check ignores case.
                Assert.Equal("{\"qMessage\":\"Password can't be retrieved only set\"}", Json(server, "getConnectionParameter", name));
            }
        }

        [Fact]
        public void UnknownMethodAnswersUnknownCommandAndTooFewParametersAnError()
        {
            QvSSASServer server = Connected("userid=anna");

            Assert.Equal("{\"qMessage\":\"Unknown command\"}", Json(server, "getEverything"));
            // getCubes called with no catalog answers with the exception's own message and type
            // Error rather than throwing.
            Assert.Equal("{\"qMessage\":\"Index was outside the bounds of the array.\",\"type\":\"Error\"}", Json(server, "getCubes"));
        }
    }
}
