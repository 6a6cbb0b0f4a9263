// Stand-in for an Analysis Services server, answering the schema rowset queries and the MDX that the
// connector sends from plain tab-separated files (a header line, then a row a line) in one folder:
// DBSCHEMA_CATALOGS.tsv and the MDSCHEMA_*.tsv rowsets, MDSCHEMA_MEMBERS.tsv with each member's
// parent, and FACTS.tsv, whose columns name a hierarchy (its fact member) or a measure (its value).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal sealed class AnalysisServer
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex SchemaQuery = new Regex(@"^\s*SELECT\s+(?:\*|DISTINCT\s+(?<columns>.+?))\s+FROM\s+\$SYSTEM\.(?<rowset>\w+)(?:\s+WHERE\s+(?<where>.*?))?\s*$", Options);
        private static readonly Regex WhereTerm = new Regex(@"\G\s*(?:\[(?<column>[^\]]+)\]|(?<column>\w+))\s*(?:=\s*(?:'(?<text>(?:[^']|'')*)'|(?<value>[^\s']+)))?\s*(?:(?<and>AND)\b|$)", Options);
        /// <summary>
        /// Only one MDX shape parses here: an optional WITH, a braced column set ON COLUMNS, an
        /// optional NON EMPTY, levels joined by * ON ROWS, and one bracketed cube. Any other
        /// statement throws, whereas Analysis Services parses the full MDX grammar.
        /// </summary>
        private static readonly Regex MdxQuery = new Regex(@"^\s*(?:WITH\s+(?<with>.*?))?SELECT\s*\{(?<columns>.*?)\}\s*ON\s+COLUMNS\s*,\s*(?<nonEmpty>NON\s+EMPTY\s+)?(?<rows>.*?)\s+ON\s+ROWS\s+FROM\s*\[(?<cube>(?:[^\]]|\]\])*)\]\s*$", Options);
        /// <summary>
        /// A calculated member is read only in the form hierarchy.CURRENTMEMBER.property. One with
        /// any other expression is not collected, so naming it on columns throws as an unknown
        /// member, where Analysis Services would evaluate the expression.
        /// </summary>
        private static readonly Regex CalculatedMember = new Regex(@"MEMBER\s+(?<name>\[Measures\]\.\[[^\]]*\])\s+AS\s+(?<hierarchy>.+?)\.CURRENTMEMBER\.(?<property>\w+)", Options);
        private static readonly Regex RowsLevel = new Regex(@"^(?<level>.+)\.(?:ALL)?MEMBERS$", Options);

        private readonly string folder;
        private readonly string catalog;

        public AnalysisServer(string folder, string catalog)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new InvalidOperationException("A connection cannot be made to the server '" + folder + "': no such server.");
            }
            this.folder = folder;
            List<string> catalogs = Load("DBSCHEMA_CATALOGS").Rows.Cast<DataRow>().Select(r => (string)r["CATALOG_NAME"]).ToList();
            this.catalog = string.IsNullOrEmpty(catalog) ? catalogs.FirstOrDefault() : catalog;
            if (!catalogs.Contains(this.catalog))
            {
                throw new InvalidOperationException("The catalog '" + catalog + "' does not exist on the server '" + folder + "'.");
            }
        }

        public DataTable Execute(string query)
        {
            Match schema = SchemaQuery.Match(query);
            return schema.Success ? Rowset(schema) : Mdx(query);
        }

        private DataTable Rowset(Match query)
        {
            DataTable table = Load(query.Groups["rowset"].Value);
            string where = query.Groups["where"].Value;
            for (int position = 0; position < where.Length;)
            {
                Match term = WhereTerm.Match(where, position);
                if (!term.Success)
                {
                    throw new InvalidOperationException("The WHERE clause cannot be parsed at: " + where.Substring(position));
                }
                string column = term.Groups["column"].Value;
                string value = term.Groups["text"].Success ? term.Groups["text"].Value.Replace("''", "'") : term.Groups["value"].Value;
                foreach (DataRow row in table.Rows.Cast<DataRow>().ToList())
                {
                    string cell = (string)row[column];
                    if (term.Groups["text"].Success || term.Groups["value"].Success ? cell != value : !bool.TryParse(cell, out bool flag) || !flag)
                    {
                        table.Rows.Remove(row);
                    }
                }
                position = term.Groups["and"].Success ? term.Index + term.Length : where.Length;
            }
            if (query.Groups["columns"].Success)
            {
                string[] columns = query.Groups["columns"].Value.Split(',').Select(c => c.Trim().Trim('[', ']')).ToArray();
                table = table.DefaultView.ToTable(true, columns);
            }
            return table;
        }

        private DataTable Mdx(string query)
        {
            Match mdx = MdxQuery.Match(query);
            if (!mdx.Success)
            {
                throw new InvalidOperationException("The MDX statement cannot be parsed: " + query);
            }
            string cube = mdx.Groups["cube"].Value.Replace("]]", "]");
            if (!Load("MDSCHEMA_CUBES").Rows.Cast<DataRow>().Any(r => cube.Equals(r["CUBE_NAME"])))
            {
                throw new InvalidOperationException("The cube '" + cube + "' does not exist in the catalog '" + catalog + "'.");
            }
            DataRow[] levels = Load("MDSCHEMA_LEVELS").Select().Where(r => cube.Equals(r["CUBE_NAME"])).ToArray();
            DataRow[] members = Load("MDSCHEMA_MEMBERS").Select();
            DataRow[] measures = Load("MDSCHEMA_MEASURES").Select().Where(r => cube.Equals(r["CUBE_NAME"])).ToArray();
            DataRow[] facts = Load("FACTS").Select().Where(r => cube.Equals(r["CUBE_NAME"])).ToArray();
            Dictionary<string, string> parents = members.ToDictionary(m => (string)m["MEMBER_UNIQUE_NAME"], m => (string)m["PARENT_UNIQUE_NAME"]);
            Dictionary<string, Match> calculated = CalculatedMember.Matches(mdx.Groups["with"].Value).ToDictionary(c => c.Groups["name"].Value, StringComparer.OrdinalIgnoreCase);

            var result = new DataTable();
            var tuples = new List<DataRow[]> { new DataRow[0] };
            foreach (string rowsItem in mdx.Groups["rows"].Value.Split('*'))
            {
                string level = RowsLevel.Match(rowsItem.Trim()).Groups["level"].Value;
                if (!levels.Any(l => level.Equals((string)l["LEVEL_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("The level '" + rowsItem.Trim() + "' does not exist in the cube '" + cube + "'.");
                }
                DataRow[] levelMembers = members.Where(m => level.Equals((string)m["LEVEL_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase)).ToArray();
                tuples = tuples.SelectMany(t => levelMembers.Select(m => t.Append(m).ToArray())).ToList();
                result.Columns.Add(level + ".[MEMBER_CAPTION]");
            }
            string[] items = mdx.Groups["columns"].Value.Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).ToArray();
            foreach (string item in items)
            {
                if (!calculated.ContainsKey(item) && !measures.Any(r => item.Equals((string)r["MEASURE_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("The member '" + item + "' does not exist in the cube '" + cube + "'.");
                }
                result.Columns.Add(item, calculated.ContainsKey(item) ? typeof(string) : typeof(double));
            }

            foreach (DataRow[] tuple in tuples)
            {
                object[] cells = tuple.Select(m => m["MEMBER_CAPTION"]).Concat(items.Select(item => calculated.TryGetValue(item, out Match member)
                    ? Property(tuple, member.Groups["hierarchy"].Value, member.Groups["property"].Value)
                    : Sum(facts, item, tuple, parents))).ToArray();
                if (mdx.Groups["nonEmpty"].Success && cells.Skip(tuple.Length).All(c => c == DBNull.Value))
                {
                    continue;
                }
                result.Rows.Add(cells);
            }
            return result;
        }

        /// <summary>A property of the tuple's member of the hierarchy (UNIQUENAME is its unique name).</summary>
        private static object Property(DataRow[] tuple, string hierarchy, string property)
        {
            DataRow member = tuple.FirstOrDefault(m => hierarchy.Equals((string)m["HIERARCHY_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase));
            string column = property.Equals("UNIQUENAME", StringComparison.OrdinalIgnoreCase) ? "MEMBER_UNIQUE_NAME" : property.ToUpperInvariant();
            return member == null ? DBNull.Value : member[column];
        }

        /// <summary>The measure summed over the fact rows that lie under every member of the tuple.</summary>
        private static object Sum(DataRow[] facts, string measure, DataRow[] tuple, Dictionary<string, string> parents)
        {
            // Every measure is summed here, whatever aggregate function it has in Analysis
            // Services. The sum runs only over fact rows whose member of each tuple hierarchy is
            // the tuple's member or lies below it through the parent chain. A tuple with no such
            // non-empty cell gets null.
            double[] values = facts.Where(f => f.Table.Columns.Contains(measure) && ((string)f[measure]).Length > 0 && tuple.All(m => Under(f, m, parents)))
                .Select(f => double.Parse((string)f[measure], CultureInfo.InvariantCulture)).ToArray();
            return values.Length == 0 ? DBNull.Value : values.Sum();
        }

        private static bool Under(DataRow fact, DataRow member, Dictionary<string, string> parents)
        {
            string hierarchy = (string)member["HIERARCHY_UNIQUE_NAME"];
            string name = fact.Table.Columns.Contains(hierarchy) ? (string)fact[hierarchy] : string.Empty;
            while (!string.IsNullOrEmpty(name) && name != (string)member["MEMBER_UNIQUE_NAME"])
            {
                parents.TryGetValue(name, out name);
            }
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>Reads a file of the server's data; a rowset other than the catalogs keeps the current catalog's rows.</summary>
        private DataTable Load(string name)
        {
            string file = Directory.GetFiles(folder, "*.tsv").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("The server has no rowset " + name + ".");
            string[] lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray();
            var table = new DataTable(name);
            foreach (string column in lines[0].Split('\t'))
            {
                table.Columns.Add(column);
            }
            foreach (string line in lines.Skip(1))
            {
                string[] cells = line.Split('\t');
                if (catalog == null || !table.Columns.Contains("CATALOG_NAME") || name.Equals("DBSCHEMA_CATALOGS", StringComparison.OrdinalIgnoreCase) || cells[table.Columns["CATALOG_NAME"].Ordinal] == catalog)
                {
                    table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => c.Ordinal < cells.Length ? cells[c.Ordinal] : string.Empty).ToArray());
                }
            }
            return table;
        }
    }
}
