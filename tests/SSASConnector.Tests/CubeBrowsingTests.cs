using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using static SSASConnector.Tests.ConnectorTests;

namespace SSASConnector.Tests
{
    public class CubeBrowsingTests
    {
        internal static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "SampleServer");
        internal static readonly string Parameters = "host=" + Sample + ";userid=demo;password=secret;authenticationType=WINDOWS_USER_PASSWORD";

        private static JsonElement Answer(QvSSASServer server, string method, params string[] parameters)
        {
            return JsonDocument.Parse(Json(server, method, parameters)).RootElement;
        }

        /// <summary>
        /// Reads one string property of each array element, keeping the array's order, so the
        /// asserts check order as well as content.
        /// </summary>
        private static string[] Values(JsonElement list, string property)
        {
            return list.EnumerateArray().Select(e => e.GetProperty(property).GetString()).ToArray();
        }

        [Fact]
        public void GetCatalogsListsEveryCatalogOrWhyTheServerRefused()
        {
            Assert.Equal(new[] { "Sales", "Finance" }, Values(Answer(Connected(Parameters), "getCatalogs").GetProperty("catalogs"), "id"));

            JsonElement refused = Answer(Connected(Parameters.Replace(Sample, Sample + "-missing")), "getCatalogs");
            Assert.StartsWith("Credentials Invalid! - Error : A connection cannot be made to the server", refused.GetProperty("qMessage").GetString());
            Assert.Equal("Error", refused.GetProperty("type").GetString());
        }

        [Fact]
        public void GetCubesGivesOnlyTheCatalogsCubesWithoutDimensionRows()
        {
            QvSSASServer server = Connected(Parameters);

            JsonElement sales = Answer(server, "getCubes", "Sales").GetProperty("cubes");
            Assert.Equal(new[] { "Sales", "Inventory" }, Values(sales, "id"));
            Assert.Equal(new[] { "Sales Cube", "Inventory Cube" }, Values(sales, "name"));
            Assert.Equal(new[] { "Budget" }, Values(Answer(server, "getCubes", "Finance").GetProperty("cubes"), "id"));
        }

        [Fact]
        public void GetCubeContainerGivesTheLevelTreeVisibleMeasuresAndKpis()
        {
            JsonElement container = Answer(Connected(Parameters), "getCubeContainer", "Sales", "Sales").GetProperty("cubeContainer");

            JsonElement dimensions = container.GetProperty("dimensions");
            Assert.Equal(new[] { "[Date]", "[Product]" }, Values(dimensions, "name"));
            // Assert.Single also checks that the Date dimension holds exactly one hierarchy.
            JsonElement calendar = Assert.Single(dimensions[0].GetProperty("contentChildren").EnumerateArray());
            Assert.Equal("[Calendar]", calendar.GetProperty("name").GetString());
            Assert.Equal(new[] { "[Date].[Calendar].[Year]", "[Date].[Calendar].[Month]" }, Values(calendar.GetProperty("contentChildren"), "id"));
            Assert.Equal(new[] { "[Measures].[Sales Amount]", "[Measures].[Order Count]" }, Values(container.GetProperty("measures"), "id"));
            JsonElement revenue = container.GetProperty("kPIs")[0];
            Assert.Equal("Revenue", revenue.GetProperty("id").GetString());
            Assert.Equal("[Measures].[Sales Amount]", revenue.GetProperty("kpiValueExpression").GetString());
            Assert.Equal("[Measures].[Sales Amount] * 1.1", revenue.GetProperty("kpiGoalExpression").GetString());
            Assert.Equal("IIF([Measures].[Sales Amount] > 2000, 1, -1)", revenue.GetProperty("kpiStatusExpression").GetString());
        }

        [Fact]
        public void GetCubeContainerOfTheSecondCubeIsThatCubesOwn()
        {
            QvSSASServer server = Connected(Parameters);
            // Browsing the Sales cube first checks that the second call answers with Inventory's
            // own dimensions, measures and KPIs, with nothing carried over.
            Answer(server, "getCubeContainer", "Sales", "Sales");

            JsonElement inventory = Answer(server, "getCubeContainer", "Sales", "Inventory").GetProperty("cubeContainer");

            Assert.Equal(new[] { "[Date]", "[Warehouse]" }, Values(inventory.GetProperty("dimensions"), "name"));
            Assert.Equal(new[] { "[Measures].[Units In Stock]" }, Values(inventory.GetProperty("measures"), "id"));
            Assert.Equal("Stock", inventory.GetProperty("measures")[0].GetProperty("measureGroup").GetProperty("measureGroupName").GetString());
            Assert.Equal(new[] { "Stock Level" }, Values(inventory.GetProperty("kPIs"), "id"));
        }

        [Fact]
        public void GetMembersGivesTheLevelsMembersWithoutTheAllMember()
        {
            QvSSASServer server = Connected(Parameters);

            JsonElement years = Answer(server, "getMembers", "Sales", "Sales", "[Date].[Calendar].[Year]").GetProperty("dimensionMembers");
            Assert.Equal(new[] { "[Date].[Calendar].[Year].&[2024]", "[Date].[Calendar].[Year].&[2025]" }, Values(years, "id"));
            Assert.Equal(new[] { "CY 2024", "CY 2025" }, Values(years, "caption"));
            // The (All) level gives an empty member list, while an id without brackets, or a
            // dimension with no level, gives an error reply.
            Assert.Empty(Answer(server, "getMembers", "Sales", "Sales", "[Date].[Calendar].[(All)]").GetProperty("dimensionMembers").EnumerateArray());
            // This message has the form of an ArgumentException naming its parameter.
            Assert.Equal("Invalid dimension identifier (Parameter 'dimensionID')",
                Answer(server, "getMembers", "Sales", "Sales", "Date.Calendar.Year").GetProperty("qMessage").GetString());
            Assert.Equal("Error", Answer(server, "getMembers", "Sales", "Sales", "[Date]").GetProperty("type").GetString());
        }

        [Fact]
        public void TestConnectionGrantsAccessToTheSampleAndRejectsUnknownAuthentication()
        {
            QvSSASServer server = Connected("userid=demo");
            Assert.Equal("{\"access\":true,\"message\":\"Credentials OK!\"}",
                Json(server, "testConnection", "demo", "secret", Sample, "WINDOWS_USER_PASSWORD"));
            // This is the message Enum.Parse gives when matching case-sensitively, so the
            // authentication name must match the enum's casing exactly.
            Assert.Equal("{\"qMessage\":\"Requested value 'windows_user_password' was not found.\",\"type\":\"Error\"}",
                Json(Connected("userid=demo"), "testConnection", "demo", "secret", Sample, "windows_user_password"));
            // A missing server here answers access false with the refusal text, not an Error-typed
            // reply.
            Assert.StartsWith("{\"access\":false,\"message\":\"Credentials Invalid! - Error : ",
                Json(server, "testConnection", "demo", "secret", Sample + "-missing", "WINDOWS_USER_PASSWORD"));
        }

        [Theory]
        [InlineData("getCatalogs")]
        [InlineData("getCubeContainer", "Sales", "Sales")]
        public void ConnectAfterTheConnectionStringIsSetListsTheFirstCubesTables(string method, params string[] parameters)
        {
            QvSSASServer server = Connected(Parameters);
            Answer(server, method, parameters);
            // Init runs on a fresh connection after either browsing call, and the assert reads yet
            // another new connection. The test therefore expects the tables of the catalog's first
            // cube to be held by the server: its measure group, its KPIs, and one table per
            // dimension listing its hierarchies.
            server.CreateConnection().Init();

            Assert.Equal(new[] {
                "Measure - Internet Sales: Sales Amount, Order Count",
                "KPI - Internet Sales: Revenue KPI, Orders KPI",
                "DIM - [Date]: [Calendar]",
                "DIM - [Product]: [Category]" },
                server.CreateConnection().MTables.Select(t => t.TableName + ": " + string.Join(", ", t.Fields.Select(f => f.FieldName))));
        }
    }
}
