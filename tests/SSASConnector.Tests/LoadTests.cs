/*
 * Tests that a query mixing a field list, an MDX statement and an optional USE clause loads into
 * text rows, and that the licence check refuses bad licence files. Load uses reflection to run the
 * connection's private steps in a fixed order: it builds the field list, reads the catalog name,
 * cuts out the MDX text, then fetches a data table. It turns that table into one header line
 * followed by one line per row, which keeps the expected results short.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using QlikView.Qvx.QvxLibrary;
using Xunit;
using static SSASConnector.Tests.ConnectorTests;

namespace SSASConnector.Tests
{
    public class LoadTests
    {
        private const string SalesByYear = "MDX SELECT {[Measures].[Sales Amount]} ON COLUMNS, [Date].[Calendar].[Year].Members ON ROWS FROM [Sales]";

        /// <summary>
        /// Finds a non-public instance method by its name and invokes it on the connection with the
        /// given arguments, so each step can be run on its own.
        /// </summary>
        private static object Step(QvSSASConnection connection, string name, params object[] arguments)
        {
            return typeof(QvSSASConnection).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connection, arguments);
        }

        /// <summary>The steps ExtractQuery runs behind the licence check, in its order; one line of text a row.</summary>
        private static string[] Load(string query)
        {
            // The timeout set in the connection string matches the 30 passed to GetDataFromMDX
            // below.
            var connection = (QvSSASConnection)Connected(CubeBrowsingTests.Parameters + ";cubeConnectionTimeout=30").CreateConnection();
            object fields = Step(connection, "CreateFieldList", query);
            object catalog = Step(connection, "GetCatalogNameFromQuery", query);
            object mdx = Step(connection, "GetMDXFromQuery", query);
            // The MDX text, field list and catalog parsed above are passed in together, so all
            // three steps must run before this one.
            QvxTable table = ((QvxDataTable)Step(connection, "GetDataFromMDX", mdx, fields, catalog, 30)).Table;
            // The first element holds the field names joined by "|". Each later element holds one
            // row's values, taken in the same field order.
            return new[] { string.Join("|", table.Fields.Select(f => f.FieldName)) }
                .Concat(table.GetRows().Select(row => string.Join("|", table.Fields.Select(f => row[f])))).ToArray();
        }

        [Fact]
        public void LoadGivesOneTextValuePerFieldForEachRow()
        {
            Assert.Equal(new[] { "Year|Sales", "CY 2024|1500.5", "CY 2025|2650.25" },
                Load("SELECT [Date].[Calendar].[Year].[MEMBER_CAPTION] as [Year], [Measures].[Sales Amount] as [Sales] " + SalesByYear + " USE [Sales]"));
        }

        [Fact]
        public void FieldsWithoutAliasTakeTheirLastSegmentAndUnknownColumnsAreDropped()
        {
            // Bogus matches no column, so its value is empty, as in "CY 2024||1500.5". A field
            // with no alias takes its last bracketed segment as its name, here Sales Amount.
            Assert.Equal(new[] { "Year|Bogus|Sales Amount", "CY 2024||1500.5", "CY 2025||2650.25" },
                Load("SELECT [Date].[Calendar].[Year].[MEMBER_CAPTION] as [Year], [Measures].[Bogus], [Measures].[Sales Amount] " + SalesByYear));
        }

        [Fact]
        public void UseNamesTheCatalogAndWithoutItTheConnectionKeepsItsOwn()
        {
            const string budget = "SELECT [Account].[Account].[Account].[MEMBER_CAPTION] as [Account], [Measures].[Budget Amount] as [Budget] MDX SELECT {[Measures].[Budget Amount]} ON COLUMNS, NON EMPTY [Account].[Account].[Account].Members ON ROWS FROM [Budget]";

            Assert.Equal(new[] { "Account|Budget", "Travel|5000", "Salaries|90000" }, Load(budget + " USE [Finance]"));
            // Without USE, the connection keeps its own catalog, Sales, which has no Budget cube.
            Assert.Contains("The cube 'Budget' does not exist in the catalog 'Sales'", Assert.Throws<Exception>(() => Load(budget)).Message);
        }

        [Fact]
        public void LicenceCheckRefusesAMissingFileAWrongHashAndAnExpiredLimit()
        {
            // No licence file is in place, so ExtractQuery throws before it runs any query.
            var connection = (QvSSASConnection)Connected(CubeBrowsingTests.Parameters).CreateConnection();
            Assert.StartsWith("License file not found at: ", Assert.Throws<Exception>(() => connection.ExtractQuery("SELECT [Measures].[Sales Amount] " + SalesByYear, connection.MTables)).Message);

            // A temporary folder holds the two licence files made below.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string wrongHash = Path.Combine(folder, "wrong.lef");
            // This file has a customer line and a last line that does not match as the hash.
            File.WriteAllLines(wrongHash, new[] { "CUSTOMER;Example", "0123456789abcdef" });
            Assert.StartsWith("License not valid", Assert.Throws<Exception>(() => QlikHelper.VerifyLicense(wrongHash)).Message);

            string expired = Path.Combine(folder, "expired.lef");
            // The time limit is in the past, so this check fails on the date.
            File.WriteAllLines(expired, new[] { "CUSTOMER;Example", "TIMELIMIT;2020-01-31", "0123456789abcdef" });
            Assert.StartsWith("License out of date", Assert.Throws<Exception>(() => QlikHelper.VerifyLicense(expired)).Message);
            Directory.Delete(folder, true);
        }
    }
}
