/*
 * Serves cube data from an OLE DB connection to the Qvx library: browsing methods list catalogs,
 * cubes, measure groups, dimensions and members, and ExtractQuery turns a load statement into a
 * table that produces rows. Browsing goes through one cached Cube held in cube, which the GetCube
 * overloads rebuild when connectionString or the requested catalog changes, while
 * cubeConnectionString records which base string built it. Init refills MTables from the first
 * cube's metadata when connectionString is set, so the string must be assigned before Init to get
 * real tables. ExtractQuery parses the field list, the MDX text and an optional USE catalog, then
 * returns a table whose GetRows runs the MDX only when rows are enumerated, matching result
 * columns to fields by name.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using QlikView.Qvx.QvxLibrary;
using SSASConnector.Helpers;
using System.Collections.Generic;
using static SSASConnector.Cube;

namespace SSASConnector
{
    internal class QvSSASConnection : QvxConnection
    {
        /// <summary>
        /// Captured when the instance is constructed and only written to log lines, together with
        /// initTime.
        /// </summary>
        public string createTime = DateTime.Now.ToLongTimeString();
        public string initTime = "no init";

        /// <summary>
        /// An empty value means no connection is configured: FillMTables then publishes a
        /// placeholder table, and GetCube builds no cube.
        /// </summary>
        public string connectionString = string.Empty;
        public string catalogName = string.Empty;
        private Cube cube;
        /// <summary>
        /// The base connection string, without any catalog, that the cached cube was built from.
        /// Both GetCube overloads compare it with the current connectionString to decide whether to
        /// rebuild.
        /// </summary>
        private string cubeConnectionString;

        /// <summary>
        /// One parsed entry of the query's field list: the QvxField that is published, the source
        /// text used as the column name in the returned DataTable, and the name the field is
        /// published under.
        /// </summary>
        private class QueryFiels {
            public QvxField qvxField;
            public string uniqueName;
            public string aliasName;

            public QueryFiels(QvxField qvxField, string uniqueName, string aliasName) {
                this.qvxField = qvxField;
                this.uniqueName = uniqueName;
                this.aliasName = aliasName;
            }
        }

        /// <summary>
        /// Overrides the library's initialisation hook. It records the time, sets both log levels
        /// and rebuilds MTables from the current connectionString.
        /// </summary>
        public override void Init()
        {
            initTime = DateTime.Now.ToLongTimeString();
            QvxLog.SetLogLevels(true, true);
            QlikHelper.QlikLog($"Init(): {initTime} created: {createTime}");
            // The tables are cleared and filled again by FillMTables after each Init.
            MTables = null;
            FillMTables();
        }

        /// <summary>
        /// With a connection string set, publishes the first cube's metadata tables. Otherwise it
        /// publishes one table holding a single text field, so MTables is assigned in both branches
        /// unless GenerateMTables throws.
        /// </summary>
        public void FillMTables() {
            QlikHelper.QlikLog($"Filling table {DateTime.Now.ToLongTimeString()} Init: {initTime} created: {createTime}");
            if (!connectionString.Equals(string.Empty)) {
                QlikHelper.QlikLog("Filling data from table");
                MTables = GenerateMTables();
            } else {
                QlikHelper.QlikLog("Filling temp data");
                var defaultFields = new QvxField("Default Field", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.ASCII);
                MTables = new List<QvxTable> {
                    new QvxTable {
                        TableName = "Default Table",
                        GetRows = () => null,
                        Fields = new [] {defaultFields}
                    }
                };
            }
        }

        /// <summary>
        /// Uses the catalog-less GetCube, which returns whatever cube is cached, even one built for
        /// a catalog, while the connection string is unchanged. It yields an empty list when no
        /// cube has been built yet.
        /// </summary>
        public List<InterfaceBaseType.Item> GetCatalogs() {
            var list = new List<InterfaceBaseType.Item>();
            Cube cube = GetCube();
            if (cube != null) {
                foreach (string catalogName in cube.GetCatalogs()) {
                    list.Add(new InterfaceBaseType.Item {
                        Name = catalogName,
                        Id = catalogName,
                        Type = "CATALOG"
                    });
                }                
            }
            return list;
        }

        /// <summary>
        /// Id carries the cube's name and Name its caption; callers pass Id back as cubeName to
        /// FindCube in the other methods.
        /// </summary>
        public List<InterfaceBaseType.Item> GetCubes(string catalogName) {
            var list = new List<InterfaceBaseType.Item>();
            Cube cube = GetCube(catalogName);
            if(cube != null) {
                foreach (CubeInfomation cubeInfo in cube.GetCubes()) {
                    list.Add(new InterfaceBaseType.Item {
                        Name = cubeInfo.cubeCaption,
                        Id = cubeInfo.cubeName,
                        Type = cubeInfo.cubeType
                    });
                }                
            }
            return list;
        }

        /// <summary>
        /// Needs a non-empty connection string or an already cached cube, because the result of
        /// GetCube is used without a null check.
        /// </summary>
        public CubeContainer GetCubeContainer(string catalogName, string cubeName) {
            Cube cube = GetCube(catalogName);
            CubeInfomation cubeInfomation = cube.FindCube(catalogName, cubeName);
            return cube.GetCubeContainer(cubeInfomation);
        }

        /// <summary>
        /// Produces table names only, each with an empty field array and no rows: per measure group
        /// one "Measure | name" and one "KPI | name" table, then one "DIM | name" table per
        /// dimension. Example: two groups and three dimensions give seven tables in that order. The
        /// " | " separator is what GetFields splits on.
        /// </summary>
        public List<QvxTable> GetTables(string catalogName, string cubeName) {
            List<QvxTable> qvxTables = new List<QvxTable>();
            Cube cube = GetCube(catalogName);
            CubeInfomation selectedCube = cube.FindCube(catalogName, cubeName);
            if (selectedCube != null) {
                List<Cube.MeasureGroup> measureGroupList = cube.GetMeasureGroups(selectedCube);
                List<Cube.Dimension> dimensionList = cube.GetDimensions(selectedCube);

                QlikHelper.QlikLog("Add Measure List");
                foreach (Cube.MeasureGroup measureGroup in measureGroupList) {
                    List<QvxField> fields = new List<QvxField>();
                    QvxTable qvxTableOfMeasureGroup = new QvxTable {
                        TableName = "Measure | " + measureGroup.measureGroupName,
                        GetRows = () => null,
                        Fields = fields.ToArray()
                    };
                    QlikHelper.QlikLog("added table: " + measureGroup.measureGroupName);
                    qvxTables.Add(qvxTableOfMeasureGroup);
                }
                QlikHelper.QlikLog("Add KPI List");
                foreach (Cube.MeasureGroup measureGroup in measureGroupList) {
                    List<QvxField> fields = new List<QvxField>();
                    QvxTable qvxTableOfMeasureGroup = new QvxTable {
                        TableName = "KPI | " + measureGroup.measureGroupName,
                        GetRows = () => null,
                        Fields = fields.ToArray()
                    };
                    QlikHelper.QlikLog("added table: " + measureGroup.measureGroupName);
                    qvxTables.Add(qvxTableOfMeasureGroup);
                }
                QlikHelper.QlikLog("Add dimension List");
                foreach (Cube.Dimension dimension in dimensionList) {
                    List<QvxField> fields = new List<QvxField>();
                    QvxTable qvxTableOfDimension = new QvxTable {
                        TableName = "DIM | " + dimension.name,
                        GetRows = () => null,
                        Fields = fields.ToArray()
                    };
                    QlikHelper.QlikLog("added table: " + dimension.name);
                    qvxTables.Add(qvxTableOfDimension);
                }
            } else {
                // Reached when FindCube yields null for the given catalog and cube names.
                QlikHelper.QlikError("Got empty cube returning empty list");
            }
            return qvxTables;
        }

        /// <summary>
        /// Resolves fields from a GetTables name. The prefix picks the kind, and the trimmed text
        /// after the last '|' names the dimension or measure group. Example: "KPI | Sales" runs
        /// only the KPI branch, with group "Sales". A name that starts with none of the prefixes
        /// gives an empty array. These fields use ids and unique names, whereas GenerateMTables
        /// uses captions.
        /// </summary>
        [Obsolete("TODO Check if used for something")]
        public QvxField[] GetFields(string catalogName, string cubeName, string table) {
            List<QvxField> qvxFields = new List<QvxField>();
            Cube cube = GetCube(catalogName);
            var tableAndType = table.Split('|');
            CubeInfomation selectedCube = cube.FindCube(catalogName, cubeName);
            if (table.StartsWith("DIM")) {
                // Only the second constructor argument is filled from the table name; the search
                // key is built from that name alone.
                Dimension dimensionToSearch = new Dimension(null, tableAndType.Last().Trim(), null, null, int.MinValue, false, 0, null);
                foreach (Cube.Dimension dim in cube.GetDimensionFields(selectedCube, dimensionToSearch)) {
                    qvxFields.Add(new QvxField(dim.id, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.ASCII));
                }
            }
            if (table.StartsWith("KPI")) {
                MeasureGroup measureGroupToSearch = new MeasureGroup(tableAndType.Last().Trim());
                foreach (Cube.KPI kpi in cube.GetKPIFields(selectedCube, measureGroupToSearch)) {
                    qvxFields.Add(new QvxField(kpi.kpiName, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.ASCII));
                }
            }
            if (table.StartsWith("Measure")) {
                MeasureGroup measureGroupToSearch = new MeasureGroup(tableAndType.Last().Trim());
                foreach (Cube.Measure measure in cube.GetMeasureFields(selectedCube, measureGroupToSearch)) {
                    qvxFields.Add(new QvxField(measure.measureUniqueName, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.ASCII));
                }
            }
            return qvxFields.ToArray();
        }

        /// <summary>
        /// Passes straight through to the cube and, like GetCubeContainer, needs GetCube to return
        /// a cube.
        /// </summary>
        public List<Cube.Member> GetMembers(string catalogName, string cubeName, string dimensionID) {
            Cube cube = GetCube(catalogName);
            var cubeInfomation = cube.FindCube(catalogName, cubeName);
            return cube.GetDimensionMembers(cubeInfomation, dimensionID);
        }

        /// <summary>
        /// Returns null when QlikHelper.VerifyLicense rejects License.lef. The query is read as a
        /// field list, then the token MDX, the MDX text, and an optional USE followed by a catalog.
        /// Example: "LOAD [M].[Sales] as S MDX SELECT ... USE [Cat]".
        /// </summary>
        public override QvxDataTable ExtractQuery(string query, List<QvxTable> qvxTables) {
            if (!QlikHelper.VerifyLicense("License.lef")) return null;
            QlikHelper.QlikLog("Valid license found, starting server, enjoy");
            // Passed on as the command's CommandTimeout, which ADO.NET counts in seconds.
            int cubeConnectionTimeout = 1000;
            try {
                // If reading the parameter throws, or its value is not a number, the timeout stays
                // at 1000.
                if (int.TryParse(QlikHelper.GetMParameterValue(this, "cubeConnectionTimeout"), out int configuredTimeout)) {
                    cubeConnectionTimeout = configuredTimeout;
                }
                QlikHelper.QlikLog($"cubeConnectionTimeout set to {cubeConnectionTimeout}");
            } catch {
                QlikHelper.QlikWarning($"cubeConnectionTimeout isn't configured in config, defaulting to {cubeConnectionTimeout}. Consult the documentation for the right setting");
            }

            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Info, $"ExtractQuery: {query}");
            QlikHelper.QlikLog($"start extract");
            // The field list is read from the text before the first "MDX". The two parsers after
            // it index the part after that token, so a query without "MDX" makes them throw.
            List<QueryFiels> queryFiels = CreateFieldList(query);
            string catalogName = GetCatalogNameFromQuery(query);
            string MDX = GetMDXFromQuery(query);
            QlikHelper.QlikLog($"end extract");
            // Nothing is queried yet; the cube is contacted only when the returned table's rows
            // are enumerated.
            return GetDataFromMDX(MDX, queryFiels, catalogName, cubeConnectionTimeout);
        }

        /// <summary>
        /// The GetRows delegate captures the MDX, fields, catalog and timeout. Each enumeration
        /// starts a new GetDataRow iterator, which opens its own connection and runs the query
        /// again.
        /// </summary>
        private QvxDataTable GetDataFromMDX(string MDX, List<QueryFiels> fields, string catalogName, int cubeConnectionTimeout) {
            QlikHelper.QlikLog($"start get data");
            var qvxTable = new QvxTable();
            qvxTable.TableName = "MDXdata";
            // Fields is fixed here from the full parsed list. Fields that GetDataRow later drops
            // stay declared but receive no value in any row.
            qvxTable.Fields = QvxFieldsFromQueryFields(fields).ToArray();
            qvxTable.GetRows = delegate {
                return GetDataRow(MDX, fields, catalogName, cubeConnectionTimeout);
            };
            QlikHelper.QlikLog($"end get data");
            return new QvxDataTable(qvxTable);
        }

        private List<QvxField> QvxFieldsFromQueryFields(List<QueryFiels> fields) {
            var ret = new List<QvxField>();
            foreach (QueryFiels qf in fields) {
                ret.Add(qf.qvxField);
            }
            return ret;
        }
        

        /// <summary>
        /// Keeps the text between the first "MDX" and the next "USE", untrimmed. Both tokens are
        /// matched case-sensitively, and any text after a second "MDX" falls into split[2] and is
        /// not included. Example: "a MDX SELECT x FROM [C] USE [Cat]" gives " SELECT x FROM [C] ".
        /// </summary>
        private string GetMDXFromQuery(string query) {
            string[] split = query.Split(new string[] { "MDX" }, StringSplitOptions.None);
            string mdx = split[1].Split(new string[] { "USE" }, StringSplitOptions.None)[0];
            QlikHelper.QlikLog($"MDX: {mdx}");
            return mdx;
        }

        /// <summary>
        /// Takes the text after the first "USE" that follows "MDX" and strips square brackets but
        /// not spaces. Example: " USE [Cat]" gives " Cat" with its leading space. It returns null
        /// without a USE, and GetDataRow then keeps the base connection string.
        /// </summary>
        private string GetCatalogNameFromQuery(string query) {
            string[] split = query.Split(new string[] { "MDX" }, StringSplitOptions.None)[1].Split(new string[] { "USE" }, StringSplitOptions.None);
            if (split.Length > 1) {
                string catalog = split[1].Replace("[", "").Replace("]", "");
                QlikHelper.QlikLog($"Query Catalog Name: {catalog}");
                return catalog;
            }
            return null;
        }

        /// <summary>
        /// Every "LOAD" and "SELECT" is removed from the text before "MDX", wherever it occurs, and
        /// the rest is split on every comma, including commas inside brackets.
        /// </summary>
        private List<QueryFiels> CreateFieldList(string query) {
            List<QueryFiels> list = new List<QueryFiels>();
            string mainSubString = query.Split(new string[] { "MDX" }, StringSplitOptions.None)[0].Replace("LOAD", "").Replace("SELECT", "").Trim();
            string[] fieldsStr = mainSubString.Split(new char[] { ',' });
            foreach (string qrStr in fieldsStr) {
                string field = "";
                string fieldName = "";
                // The " as " separator is case-sensitive. With it, the left side is the column
                // looked up and the right side, without brackets, is the name. Example:
                // "[Date].[Year] as Yr" gives "[Date].[Year]" and "Yr".
                if (qrStr.Contains(" as ")) {
                    field = qrStr.Split(new string[] { " as " }, StringSplitOptions.None)[0].Trim();
                    fieldName = qrStr.Split(new string[] { " as " }, StringSplitOptions.None)[1].Trim().Replace("[", "").Replace("]", "");
                } else {
                    // Without an alias, the whole trimmed text is the column looked up, and the
                    // last dot-separated part, without brackets, becomes the name. Example:
                    // "[Measures].[Sales Amount]" is published as "Sales Amount".
                    field = qrStr.Trim();
                    fieldName = qrStr.Split(new string[] { "." }, StringSplitOptions.None).Last().Trim().Replace("[", "").Replace("]", "");
                }
                var newField = new QvxField(fieldName, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.UNKNOWN);
                list.Add(new QueryFiels(newField, field, fieldName));
            }
            QlikHelper.QlikLog($"Fields: {fieldsStr.Length} | {QlikHelper.FieldListToString(QvxFieldsFromQueryFields(list))}");
            return list;
        }

        /// <summary>
        /// Runs as an iterator, so the connection is opened on first enumeration. The using block
        /// disposes it when enumeration ends or the enumerator is disposed. A null or empty result
        /// yields no rows and only logs a warning.
        /// </summary>
        private IEnumerable<QvxDataRow> GetDataRow(string MDX, List<QueryFiels> fields, string catalogName, int cubeConnectionTimeout) {
            QlikHelper.QlikLog($"GetDataFromMDX()");
            string connectionStr = CubeHelper.ConnectionString(this);
            if (catalogName != null) {
                // The catalog from the query's USE clause is added to the base string produced by
                // CubeHelper.ConnectionString.
                connectionStr = CubeHelper.AddCatalogNameToConnectionString(connectionStr, catalogName);
            }
            using (OleDbConnection connection = new OleDbConnection(connectionStr)) {
                DataTable dataTable = ExecuteQuery(connection, MDX, cubeConnectionTimeout);
                if (dataTable != null && dataTable.Rows != null && dataTable.Columns != null && dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0) {
                    QlikHelper.QlikLog("datatable columns: " + QlikHelper.DataTableFieldsToString(dataTable));
                    // A parsed field whose unique name is not a returned column is dropped, whether
                    // or not the column count differs. This lets CreateDataRow index every
                    // remaining field by name. Example: three fields parsed, two columns returned
                    // with one name unmatched, so one field is dropped and rows carry two values.
                    if (fields.Any(field => !dataTable.Columns.Contains(field.uniqueName))) {
                        var message = $"The cube return less columns ({dataTable.Columns.Count}) then expected ({fields.Count})";
                        QlikHelper.QlikLog(message);
                        var fieldsToDelete = new List<QueryFiels>();
                        foreach (QueryFiels field in fields) {
                            if (dataTable.Columns.Contains(field.uniqueName)) {
                                QlikHelper.QlikLog($"Found column {field.uniqueName}");
                            } else {
                                QlikHelper.QlikLog($"Cloud not find column {field.uniqueName} in data");
                                fieldsToDelete.Add(field);
                            }
                        }
                        QlikHelper.QlikLog($"Could not find {fieldsToDelete.Count} column in the returned");

                        // The reassignment is local to this enumeration and leaves the published
                        // table's Fields unchanged.
                        fields = fields.Except(fieldsToDelete).ToList();
                    }
                    foreach (DataRow sourceRow in dataTable.Rows) {
                        yield return CreateDataRow(sourceRow, fields);
                    }
                } else {
                    QlikHelper.QlikWarning("Table is empty");
                }
            }
        }

        /// <summary>
        /// Each value is converted with ToString, so database nulls arrive as empty strings rather
        /// than flagged nulls.
        /// </summary>
        private QvxDataRow CreateDataRow(DataRow sourceRow, List<QueryFiels> fields) {
            QvxDataRow row = new QvxDataRow();
            foreach (QueryFiels field in fields) {
                row[field.qvxField] = sourceRow[field.uniqueName].ToString();
            }
            return row;
        }

        /// <summary>
        /// Describes only the first cube that GetCubes returns, so at least one cube must exist, or
        /// the [0] index throws. Table names use " - " as the separator, unlike the " | " names
        /// that GetTables produces, and fields carry captions.
        /// </summary>
        private List<QvxTable> GenerateMTables() {
            Cube cube = GetCube();
            CubeInfomation selectedCube = cube.GetCubes()[0];
            cube.SetCurrentCube(selectedCube);
            List<QvxTable> qvxTables = new List<QvxTable>();
            List<Cube.MeasureGroup> measureGroupList = cube.GetMeasureGroups(selectedCube);
            List<Cube.Dimension> dimensionList = cube.GetDimensions(selectedCube);
            List<Cube.Measure> measureList = cube.GetMeasures(selectedCube);
            List<Cube.KPI> kpiList = cube.GetKPIs(selectedCube);

            QlikHelper.QlikLog("Add Measure List");
            foreach (Cube.MeasureGroup measureGroup in measureGroupList) {
                List<QvxField> fields = new List<QvxField>();
                foreach (Cube.Measure measure in measureList) {
                    // A measure joins every group that Equals its measureGroup. A group with no
                    // match still yields a table with no fields, and the same holds for the KPI
                    // tables below.
                    if (measureGroup.Equals(measure.measureGroup)) {
                        fields.Add(new QvxField(measure.measureCaption, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.ASCII));
                    }
                }
                QvxTable qvxTableOfMeasureGroup = new QvxTable {
                    TableName = "Measure - " + measureGroup.measureGroupName,
                    GetRows = () => null,
                    Fields = fields.ToArray()
                };
                QlikHelper.QlikLog("added table: " + measureGroup.measureGroupName);
                qvxTables.Add(qvxTableOfMeasureGroup);
            }
            QlikHelper.QlikLog("Add KPI List");
            foreach (Cube.MeasureGroup measureGroup in measureGroupList) {
                List<QvxField> fields = new List<QvxField>();
                foreach (Cube.KPI kpi in kpiList) {
                    if (measureGroup.Equals(kpi.measureGroup)) {
                        fields.Add(new QvxField(kpi.kpiCaption, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.ASCII));
                    }
                }
                QvxTable qvxTableOfMeasureGroup = new QvxTable {
                    TableName = "KPI - " + measureGroup.measureGroupName,
                    GetRows = () => null,
                    Fields = fields.ToArray()
                };
                QlikHelper.QlikLog("added table: " + measureGroup.measureGroupName);
                qvxTables.Add(qvxTableOfMeasureGroup);
            }
            QlikHelper.QlikLog("Add dimension List");
            foreach (Cube.Dimension dimension in dimensionList) {
                List<QvxField> fields = new List<QvxField>();
                // A dimension's fields are the names of its child dimensions, one level deep.
                foreach (Cube.Dimension dim in dimension.childDimensions) {
                    fields.Add(new QvxField(dim.name, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAGGED, FieldAttrType.ASCII));
                }
                QvxTable qvxTableOfDimension = new QvxTable {
                    TableName = "DIM - " + dimension.name,
                    GetRows = () => null,
                    Fields = fields.ToArray()
                };
                QlikHelper.QlikLog("added table: " + dimension.name);
                qvxTables.Add(qvxTableOfDimension);
            }

            return qvxTables;
        }

        /// <summary>
        /// The cube is cached and reused while the connection string it was built from is unchanged,
        /// and built again for another one. While the connection string is empty it stays null, so
        /// callers must handle a null result.
        /// </summary>
        private Cube GetCube() {
            // The rebuild test ignores the catalog. A cube cached by GetCube(catalogName) is
            // therefore returned as it is while the connection string is unchanged.
            if ((cube == null || !GetConnectionString().Equals(cubeConnectionString)) && !GetConnectionString().Equals(string.Empty)) {
                cube = new Cube(new OleDbConnection(GetConnectionString()), string.Empty);
                cubeConnectionString = GetConnectionString();
            }
            return cube;
        }

        /// <summary>
        /// The cached cube is replaced only when the catalog or the base connection string differs
        /// from the cached one's. If the connection string is empty, the previous cube, possibly
        /// null or for another catalog, is returned unchanged.
        /// </summary>
        private Cube GetCube(string catalogName) {
            QlikHelper.QlikLog("Get cube with connection string: " + CubeHelper.HidePasswordConnectionString(GetConnectionString(catalogName)) + " cube not loaded: " + (cube == null).ToString() + " different catalog " + (cube != null && !cube.catalogName.Equals(catalogName)).ToString());
            // GetCube() passes string.Empty as the catalog. A later call with another catalog, or
            // after connectionString changes, rebuilds the cube if the string is non-empty.
            if (cube == null || !cube.catalogName.Equals(catalogName) || !GetConnectionString().Equals(cubeConnectionString)) {
                if (!GetConnectionString(catalogName).Equals(string.Empty)) {
                    QlikHelper.QlikLog($"Reloading cube, cube is null? {cube == null}");
                    cube = new Cube(new OleDbConnection(GetConnectionString(catalogName)), catalogName);
                    // The base string is stored without the catalog, so both overloads compare
                    // against the same form.
                    cubeConnectionString = GetConnectionString();
                }
            }
            return cube;
        }

        /// <summary>
        /// Fill opens the closed connection itself and closes it again. Any failure is rethrown as
        /// a general Exception carrying the server's message, with the original as the inner
        /// exception. It returns the first result table, or null when none comes back.
        /// </summary>
        private static DataTable ExecuteQuery(OleDbConnection connection, string query, int connectionTimeOut = 1000) {
            OleDbDataAdapter adapter = new OleDbDataAdapter(query, connection);
            adapter.SelectCommand.CommandTimeout = connectionTimeOut;
            DataSet dataSet = new DataSet();
            try {
                adapter.Fill(dataSet);
            } catch (Exception e) {
                throw new Exception($"Data load failed; the cube server/service failed to respond. Please ensure that the cube server/service is has sufficient resources and the timeouts is correctly configured. Consult the user guide for strategies for splitting the load if required.\nThe following message was return from the cube server/service:\n  {e.Message}\n", e);
            }
            if (dataSet.Tables.Count > 0) {
                DataTable result = dataSet.Tables[0];
                QlikHelper.QlikLog("Column: " + result.Columns.Count + " rows: " + result.Rows.Count);
                return result;
            }
            QlikHelper.QlikLog("No table");
            return null;
        }
        
        /// <summary>
        /// Keeps schema rows whose CATALOG_NAME and CUBE_TYPE text equal the arguments exactly,
        /// using an ordinal, case-sensitive comparison. A database null cell compares as empty
        /// text.
        /// </summary>
        private static List<DataRow> CreateCubeList(DataTable cubesTable, string catalogName, string cubeType) {
            List<DataRow> cubesList = new List<DataRow>();
            foreach (DataRow row in cubesTable.Rows) {
                if (catalogName.Equals(row["CATALOG_NAME"].ToString()) && cubeType.Equals(row["CUBE_TYPE"].ToString())) {
                    cubesList.Add(row);
                }
            }
            return cubesList;
        }

        /// <summary>
        /// Filters like CreateCubeList but on CUBE_NAME. CreateMeasureList, CreateMeasureGroupList
        /// and CreateHierarchieList apply the same exact-match test to their own tables.
        /// </summary>
        private static List<DataRow> CreateDimensionList(DataTable dimensionTable, string catalogName, string cubeName) {
            List<DataRow> dimensionList = new List<DataRow>();
            foreach (DataRow row in dimensionTable.Rows) {
                if (catalogName.Equals(row["CATALOG_NAME"].ToString()) && cubeName.Equals(row["CUBE_NAME"].ToString())) {
                    dimensionList.Add(row);
                }
            }
            return dimensionList;
        }

        private static List<DataRow> CreateMeasureList(DataTable measureTable, string catalogName, string cubeName) {
            List<DataRow> measureList = new List<DataRow>();
            foreach (DataRow row in measureTable.Rows) {
                if (catalogName.Equals(row["CATALOG_NAME"].ToString()) && cubeName.Equals(row["CUBE_NAME"].ToString())) {
                    measureList.Add(row);
                }
            }
            return measureList;
        }

        private static List<DataRow> CreateMeasureGroupList(DataTable measureGroupTable, string catalogName, string cubeName) {
            List<DataRow> measureGroupList = new List<DataRow>();
            foreach (DataRow row in measureGroupTable.Rows) {
                if (catalogName.Equals(row["CATALOG_NAME"].ToString()) && cubeName.Equals(row["CUBE_NAME"].ToString())) {
                    measureGroupList.Add(row);
                }
            }
            return measureGroupList;
        }

        private static List<DataRow> CreateHierarchieList(DataTable hierarchyTable, string catalogName, string cubeName) {
            List<DataRow> dimensionHierarchyList = new List<DataRow>();
            foreach (DataRow row in hierarchyTable.Rows) {
                if (catalogName.Equals(row["CATALOG_NAME"].ToString()) && cubeName.Equals(row["CUBE_NAME"].ToString())) {
                    dimensionHierarchyList.Add(row);
                }
            }
            return dimensionHierarchyList;
        }

        /// <summary>
        /// An empty catalog returns the base string unchanged; any other value is handed to
        /// CubeHelper to be added to it.
        /// </summary>
        private string GetConnectionString(string catalogName) {
            if (!catalogName.Equals(string.Empty)) {
                return CubeHelper.AddCatalogNameToConnectionString(GetConnectionString(), catalogName);
            } else {
                return GetConnectionString();
            }
        }

        /// <summary>
        /// The cube cache compares and builds through this accessor, while FillMTables reads the
        /// field directly.
        /// </summary>
        private string GetConnectionString() {
            return connectionString;
        }
    }
}
