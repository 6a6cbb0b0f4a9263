/*
 * Reads metadata from a multidimensional server's schema rowsets (the $system tables) over one
 * OleDbConnection and turns the rows into serializable objects: catalogs, cubes, measure groups,
 * measures, KPIs, a dimension tree and dimension members. Public getters build a where clause from
 * a cube's catalog and name, and private overloads query only when their list is empty or was read
 * with another clause. Measures and KPIs load measure groups first, so FindMeasureGroup can attach
 * each row's group by name. Level rows come back flat, and BuildDimensionTree splits each level
 * unique name on dots into a tree of Dimension nodes. Members come from an MDX query whose
 * calculated measure columns are renamed to plain rowset column names. All queries go through
 * ExecuteQuery, which opens and closes the connection around each fill.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SSASConnector {
    /// <summary>
    /// Reads cube metadata through schema rowset queries and caches each result with the where
    /// clause it was read with, so dimensions, measures, KPIs and measure groups are reused only for
    /// that same cube and filter, and read again for any other.
    /// </summary>
    class Cube {

        /// <summary>
        /// Set once by the constructor; the where clauses take the catalog from the CubeInfomation
        /// they are given, not from this field.
        /// </summary>
        public readonly string catalogName;

        //Cached data
        private OleDbConnection connection;
        /// <summary>
        /// Filled by the constructor through GetCubes and searched by FindCube; holds only rows
        /// whose CUBE_TYPE is CUBE.
        /// </summary>
        private List<CubeInfomation> cubes;
        /// <summary>
        /// Loaded on the first GetCatalogs call and kept for the life of the object.
        /// </summary>
        private List<String> catalogs;
        /// <summary>
        /// Each list here holds the result of the last query of its kind; the matching string on
        /// the where line records the clause that list was read with.
        /// </summary>
        private List<Dimension> dimensions;
        private List<Measure> measures;
        private List<KPI> KPIs;
        private List<MeasureGroup> measureGroups;
        /// <summary>
        /// A new clause is compared with String.Equals, so a clause that differs only in case or
        /// spacing still causes a new query.
        /// </summary>
        private String dimensionsWhere, measuresWhere, KPIsWhere, measureGroupsWhere;

        //Current stuff
        private CubeInfomation currentCubeInformation;
        /// <summary>
        /// Set only through SetCurrentMeasureGroup, which refuses a group without a name; the
        /// current cube beside it is what CatalogCubeWhere uses when given null.
        /// </summary>
        private MeasureGroup currentMeasureGroup;

        //TABLENAMES
        private static readonly String CubeTableName = "$system.MDSchema_Cubes";
        /// <summary>
        /// These names are spliced unquoted into the FROM part of each query.
        /// </summary>
        private static readonly String DBCatalogTableName = "$system.DBSchema_catalogs";
        private static readonly String DimensionTableName = "$system.MDSchema_Dimensions";
        private static readonly String MeasureTableName = "$SYSTEM.MDSCHEMA_MEASURES";
        private static readonly String HierarchieTableName = "$system.MDSchema_hierarchies";
        private static readonly String LevelTableName = "$system.MDSCHEMA_LEVELS";
        private static readonly String KpiTableName = "$system.MDSCHEMA_KPIS";
        private static readonly String MemberTableName = "$system.MDSCHEMA_MEMBERS";

        //COLUMNNAMES
        private static readonly String HierarchieColumnName = "HIERARCHY_UNIQUE_NAME";
        private static readonly String LevelColumnUniqueName = "LEVEL_UNIQUE_NAME";
        private static readonly String LevelColumnLevelNumber = "LEVEL_NUMBER";
        private static readonly String DimensionColumnName = "DIMENSION_UNIQUE_NAME";
        private static readonly String MeasureGroupColumnName = "MEASUREGROUP_NAME";
        private static readonly String MeasureColumnUniqueName = "MEASURE_UNIQUE_NAME";
        private static readonly String MeasureColumnName = "MEASURE_NAME";
        private static readonly String MeasureColumnCaptionName = "MEASURE_CAPTION";
        /// <summary>
        /// Bracketed here because it is appended as a bare condition after "and", while the other
        /// column names are bracketed by the code that uses them.
        /// </summary>
        private static readonly String MeasureColumnIsVisible = "[MEASURE_IS_VISIBLE]";
        private static readonly String CatalogColumnName = "CATALOG_NAME";
        private static readonly String CubeColumnName = "CUBE_NAME";
        private static readonly String CubeColumnTypeName = "CUBE_TYPE";
        private static readonly String CubeColumnBaseName = "BASE_CUBE_NAME";
        private static readonly String CubeColumnCaptionName = "CUBE_CAPTION";
        private static readonly String CubeColumnCubeSource = "CUBE_SOURCE";
        private static readonly String KPIColumnName = "KPI_NAME";
        private static readonly String KPIColumnCaptionName = "KPI_CAPTION";
        private static readonly String KPIColumnGoalName = "KPI_GOAL";
        private static readonly String KPIColumnStatusName = "KPI_STATUS";
        private static readonly String KPIColumnValueName = "KPI_VALUE";
        private static readonly String MemberColumnName = "MEMBER_NAME";
        private static readonly String MemberColumnUniqueName = "MEMBER_UNIQUE_NAME";
        private static readonly String MemberColumnCaptionName = "MEMBER_CAPTION";
        private static readonly String MemberColumnTypeName = "MEMBER_TYPE";


        /// <summary>
        /// GetCubes runs here, so constructing a Cube opens the connection and reads the cube
        /// rowset at once; a failing query throws out of the constructor, and catalogName is
        /// assigned only after it succeeds.
        /// </summary>
        public Cube(OleDbConnection connection, string catalogName) {

            //set data
            this.connection = connection;
            this.cubes = GetCubes();
            this.catalogName = catalogName;

        }

        /**********************************************************************************
         ***********************   Public Stuff  ******************************************
         **********************************************************************************/

        //Get catalogs
        public List<string> GetCatalogs() {

            // Read once; later calls return the same list object, so a caller that changes the
            // list changes the cache too.
            if (catalogs == null) {
                var catalogTable = ExecuteQuery(connection, "SELECT * FROM " + DBCatalogTableName, 1000);
                catalogs = CreateCatalogList(catalogTable);
            }

            return catalogs;
        }

        //Get cubes
        public List<CubeInfomation> GetCubes() {

            if (cubes == null) {
                // CUBE_SOURCE=1 is filtered on the server; CreateCubeList then keeps only rows
                // whose CUBE_TYPE is exactly "CUBE".
                var cubeTable = ExecuteQuery(connection, "SELECT * FROM " + CubeTableName + " WHERE " + CubeColumnCubeSource + "=1", 1000);
                cubes = CreateCubeList(cubeTable, "CUBE");
            }

            return cubes;
        }

        //Get measure groups
        public List<MeasureGroup> GetMeasureGroups(CubeInfomation cubeInfomation) {
            // The visibility condition is part of the clause, so this cached result is never
            // reused for a clause without it.
            return GetMeasureGroups(cubeInfomation, " where " + CatalogCubeWhere(cubeInfomation) + " and " + MeasureColumnIsVisible);
        }

        //Get dimensions
        public List<Dimension> GetDimensions(CubeInfomation cubeInfomation) {
            // Uses the same catalog and cube filter as GetKPIs, but each kind keeps its own cache
            // and last clause.
            return GetDimensions(cubeInfomation, " where " + CatalogCubeWhere(cubeInfomation));

        }

        //Get measures
        public List<Measure> GetMeasures(CubeInfomation cubeInfomation) {
            // GetMeasureFields caches into the same slot with a different clause, so alternating
            // between it and this method runs a new query on every call.
            return GetMeasures(cubeInfomation, " where " + CatalogCubeWhere(cubeInfomation) + " and " + MeasureColumnIsVisible);
        }

        //Get KPI's
        public List<KPI> GetKPIs(CubeInfomation cubeInfomation) {

            return GetKPIs(cubeInfomation, " where " + CatalogCubeWhere(cubeInfomation));
        }

        //Get measure fields
        public List<Measure> GetMeasureFields(CubeInfomation cubeInfomation, MeasureGroup measureGroup) {

            // Filters measures to one group; GetMeasures reuses its cache only for this same filter.
            var where = " where " + CatalogCubeWhere(cubeInfomation) + " AND [" + MeasureGroupColumnName + "]" + "='" + EscapeLiteral(measureGroup.measureGroupName) + "'";

            return GetMeasures(cubeInfomation, where);
        }

        public List<Dimension> GetDimensionFields(CubeInfomation cubeInfomation, Dimension dimension) {

            // Top-level dimension ids are the first part of a level name, such as "[Date]", and
            // are matched against DIMENSION_UNIQUE_NAME as a quoted literal with single quotes
            // doubled.
            var where = " where " + CatalogCubeWhere(cubeInfomation) + " AND [" + DimensionColumnName + "]" + "='" + EscapeLiteral(dimension.id) + "'";

            // Returns the children of the first top-level dimension in the filtered result; First
            // throws when the result is empty.
            return GetDimensions(cubeInfomation, where).First().childDimensions;
        }

        //Get KPI fields
        public List<KPI> GetKPIFields(CubeInfomation cubeInfomation, MeasureGroup measureGroup) {

            // Same measure-group filter as GetMeasureFields, sent to the KPI rowset and cached in
            // the KPI slot.
            var where = " where " + CatalogCubeWhere(cubeInfomation) + " AND [" + MeasureGroupColumnName + "]" + "='" + EscapeLiteral(measureGroup.measureGroupName) + "'";

            return GetKPIs(cubeInfomation, where);
        }

        //Get members
        public List<Member> GetDimensionMembers(CubeInfomation cubeInfomation, String dimensionId) {
            // Members are not cached; each call builds and runs a new MDX query.
            return GetMembersAnalyseQuery(cubeInfomation, dimensionId);
        }

        //Get the cubecontainer
        public CubeContainer GetCubeContainer(CubeInfomation cubeInfomation) {
            // Three separate calls with the plain cube clause, so any field-filtered dimensions,
            // KPIs or measures cached earlier are replaced by the full lists.
            var dimensions = GetDimensions(cubeInfomation);
            var kpis = GetKPIs(cubeInfomation);
            var measures = GetMeasures(cubeInfomation);

            return new CubeContainer() { dimensions = dimensions, kPIs = kpis, measures = measures };
        }


        /**********************************************************************************
       ***********************   Private Stuff  ******************************************
       **********************************************************************************/

        private List<MeasureGroup> GetMeasureGroups(CubeInfomation cubeInfomation, String where) {

            // The cached list is reused only for the where clause it was read with.
            if (measureGroups == null || !where.Equals(measureGroupsWhere)) {
                // distinct keeps one row per catalog, cube and group, since the measures rowset
                // has one row per measure.
                var measureGroupTable = ExecuteQuery(connection,
                    "SELECT distinct [" +
                        CatalogColumnName + "],[" +
                        CubeColumnName + "],[" +
                        MeasureGroupColumnName + "] FROM  " + MeasureTableName + where, 1000);
                measureGroups = CreateMeasureGroupList(measureGroupTable);
                // The clause is stored only after the list is built, so a query that throws or
                // returns no table leaves the previous list and clause paired.
                measureGroupsWhere = where;
            }

            return measureGroups;
        }

        private List<Dimension> GetDimensions(CubeInfomation cubeInfomation, String where) {

            if (dimensions == null || !where.Equals(dimensionsWhere)) {

                //Get all levels from cube
                var dimensionTable = ExecuteQuery(connection, "SELECT * FROM " + LevelTableName + where, 1000);

                //Build dimension tree
                dimensions = BuildDimensionTree(dimensionTable);
                dimensionsWhere = where;
            }

            return dimensions;
        }

        private List<Measure> GetMeasures(CubeInfomation cubeInfomation, String where) {

            if (measures == null || !where.Equals(measuresWhere)) {
                // The cube's measure groups are read first, so each measure carries its group.
                GetMeasureGroups(cubeInfomation);
                // SELECT * gives CreateMeasureList the name, unique name, caption and measure
                // group columns it reads.
                var measureTable = ExecuteQuery(connection, "SELECT * FROM " + MeasureTableName + where, 1000);
                measures = CreateMeasureList(measureTable);
                measuresWhere = where;
            }

            return measures;
        }

        private List<KPI> GetKPIs(CubeInfomation cubeInfomation, String where) {

            if (KPIs == null || !where.Equals(KPIsWhere)) {
                // The cube's measure groups are read first, so each KPI carries its group.
                GetMeasureGroups(cubeInfomation);
                var kpiTable = ExecuteQuery(connection, "SELECT * FROM " + KpiTableName + where, 1000);

                KPIs = CreateKpiList(kpiTable);
                KPIsWhere = where;
            }

            return KPIs;
        }

        /// <summary>
        /// Builds a new list from the members rowset on each call, using the caller's where clause
        /// as given.
        /// </summary>
        private List<Member> GetMembersDirectQuery(CubeInfomation cubeInfomation, String where) {
            List<Member> members = null;

            if (members == null) {

                var memberTable = ExecuteQuery(connection, "SELECT * FROM " + MemberTableName + where, 1000);
                members = CreateMemberList(memberTable);
            }

            return members;
        }

        /// <summary>
        /// Runs MDX rather than a rowset query: four calculated measures return the current
        /// member's type, name, caption and unique name, and all members of dimensionID go on rows,
        /// so each result row describes one member.
        /// </summary>
        private List<Member> GetMembersAnalyseQuery(CubeInfomation cubeInfomation, String dimensionID) {
            List<Member> members = null;

            if (members == null) {

                // A query to fully extract a dimensiontable
                //  Expression kan ogsaa hedde dimensionID til en ferdig chart expression
                if (!IsQualifiedIdentifier(dimensionID)) {
                    // Only bracketed, dot-separated names pass, since dimensionID is placed into
                    // the query text without escaping.
                    throw new ArgumentException("Invalid dimension identifier", "dimensionID");
                }
                // Drops the last bracketed part, so "[Date].[Calendar].[Year]" becomes
                // "[Date].[Calendar]", the hierarchy whose CURRENTMEMBER the calculated measures
                // read. An identifier with no dot makes Substring throw before the second check.
                var hierarchyUniqueName = dimensionID.Substring(0, dimensionID.LastIndexOf('.'));
                // Example: "[a.b]" passes the first check, but cutting at its last dot leaves
                // "[a", which fails here.
                if (!IsQualifiedIdentifier(hierarchyUniqueName)) {
                    throw new ArgumentException("Invalid dimension identifier", "dimensionID");
                }
                String query = "";

                query += "WITH ";
                query = query + "  MEMBER [Measures].[MEMBER_TYPE] AS " + hierarchyUniqueName + ".CURRENTMEMBER.MEMBER_TYPE";
                query = query + "  MEMBER [Measures].[MEMBER_NAME] AS " + hierarchyUniqueName + ".CURRENTMEMBER.MEMBER_NAME";
                query = query + "  MEMBER [Measures].[MEMBER_CAPTION] AS " + hierarchyUniqueName + ".CURRENTMEMBER.MEMBER_CAPTION ";
                query = query + "  MEMBER [Measures].[MEMBER_UNIQUE_NAME] AS " + hierarchyUniqueName + ".CURRENTMEMBER.UNIQUENAME ";
                query += "SELECT {[Measures].[MEMBER_TYPE],";
                query += "\t\t[Measures].[MEMBER_NAME],";
                query += "\t\t[Measures].[MEMBER_CAPTION], ";
                query += "       [Measures].[MEMBER_UNIQUE_NAME]";
                query += "       } ON COLUMNS , ";
                // AllMembers includes the All member; CreateMemberList later drops rows whose
                // MEMBER_TYPE is 2.
                query = query + "     " + dimensionID + ".AllMembers ON ROWS ";
                // The cube name is the only part escaped here; doubling each ] keeps a name such
                // as "Sales]X" inside one bracketed identifier.
                query = query + "FROM [" + EscapeIdentifier(cubeInfomation.cubeName) + "]";

                var memberTable = ExecuteQuery(connection, query, 1000);

                //The table that comes back is fully crazy. Silly table names like [Measures].[MEMBER_TYPE]"
                //The C# conversion back to table handles that probably from historical reasons, for simplicity
                //everything is converted back to fit the table stuct from the direct query

                foreach (DataColumn column in memberTable.Columns) {
                    // Example: "[Measures].[MEMBER_TYPE]" becomes "MEMBER_TYPE", which matches the
                    // column constants CreateMemberList reads; any other ] in a column name is
                    // removed as well.
                    column.ColumnName = column.ColumnName.Replace("[Measures].[", "").Replace("]", "");
                }

                members = CreateMemberList(memberTable);
            }

            return members;
        }


        //Sets the cube to use

        public void SetCurrentCube(CubeInfomation cubeInfomation) {
            if (cubeInfomation == null) {
                throw new ArgumentNullException("cubeInfomation");
            }
            currentCubeInformation = cubeInfomation;
        }

        //Set the measuregroup to use
        public void SetCurrentMeasureGroup(MeasureGroup measureGroup) {
            if (measureGroup == null) {
                throw new ArgumentNullException("measureGroup");
            }

            // A null or empty name is refused.
            if (String.IsNullOrEmpty(measureGroup.measureGroupName)) {
                throw new ArgumentNullException("measureGroupName");
            }

            currentMeasureGroup = measureGroup;

        }

        /// <summary>
        /// Opens the connection when it is not open and closes it afterwards, so each call runs on
        /// its own open and close. The command timeout is connectionTimeOut, in seconds. Returns null
        /// when the result holds no table, and callers then fail when they read Rows. The connection
        /// is closed even if Fill throws.
        /// </summary>
        private DataTable ExecuteQuery(OleDbConnection connection, string query, int connectionTimeOut = 1000) {

            // Every query is logged in full before it runs, filter literals included.
            QlikHelper.QlikLog("Cube query: " + query);
            // An already open connection is used as it is, but the finally block still closes it,
            // so a caller's open connection is closed when this returns.
            if (connection.State != ConnectionState.Open) {
                connection.Open();
            }

            var command = new OleDbCommand(query, connection) { CommandTimeout = connectionTimeOut };
            var adapter = new OleDbDataAdapter(command);
            var dataset = new DataSet();
            try {
                adapter.Fill(dataset);
            } finally {
                if (connection.State == ConnectionState.Open) {
                    connection.Close();
                }
            }

            DataTable table = null;

            if (dataset.Tables.Count > 0) {
                table = dataset.Tables[0];
                QlikHelper.QlikLog("Column: " + table.Columns.Count + " rows: " + table.Rows.Count);
            }
            else
                QlikHelper.QlikLog("No table");

            return table;
        }

        /// <summary>
        /// Each level row adds one path: "[Date].[Calendar].[Year]" finds or makes root "[Date]",
        /// then CreateDimensionNode finds or makes "[Calendar]" under it and adds "[Year]" as a
        /// leaf.
        /// </summary>
        private List<Dimension> BuildDimensionTree(DataTable dimensionLevels) {

            //Everything is in here
            var dimensions = new List<Dimension>();

            //The level values shows each piece of the tree, we split the value, and take the elements of the array.
            //This makes up a list of values for a complete representation. [Dimfielddate].[Year].[Month].[WeekDay] es valid, and we start at [Dimfielddate].[Year].[Month]

            foreach (DataRow dimensionRow in dimensionLevels.Rows) {

                var fullLevelArray = GetColumnValue(dimensionRow, LevelColumnUniqueName).Split('.');
                if (fullLevelArray.Length > 0) {

                    //Create dimensions base
                    var dimensionUniqueName = fullLevelArray[0];
                    var baseDimension = dimensions.Find(item => item.id == dimensionUniqueName);

                    var levelUniqueName = GetColumnValue(dimensionRow, LevelColumnUniqueName);
                    var levelNumber = GetColumnValueAsInt(dimensionRow, LevelColumnLevelNumber);

                    // A root takes the level name and number of the first row that mentions it,
                    // and stays a leaf until a row with more than one part reaches it.
                    if (baseDimension == null) {
                        // Tree structure always start with a unique base dimension, everything else belongs to this
                        baseDimension = new Dimension(dimensionUniqueName, dimensionUniqueName, dimensionUniqueName, levelUniqueName, levelNumber, true, 0, new List<Dimension>());
                        dimensions.Add(baseDimension);
                    }

                    if (fullLevelArray.Length > 1) {
                        baseDimension.isLeaf = false;
                        // Skip(1) drops the root part so the rest of the path is walked below the
                        // root.
                        CreateDimensionNode(baseDimension, dimensionRow, fullLevelArray.Skip(1).ToArray());
                    }
                }
            }
            return dimensions;
        }

        //Go recursive through all the elements in the list, as one layer is "used up", recalculate list. Grrrrr :) naaa JK, Cleaner than any other sollution, cycleomatic was never great thought
        private void CreateDimensionNode(Cube.Dimension currentNode, DataRow dimensionRow, String[] hierarchyArray) {

            // Every node made in one pass gets this row's level name and number, so a branch keeps
            // the values of the row that first created it.
            var levelUniqueName = GetColumnValue(dimensionRow, LevelColumnUniqueName);
            var levelNumber = GetColumnValueAsInt(dimensionRow, LevelColumnLevelNumber);

            if (hierarchyArray.Length == 1) {

                //that side is there. so we either got a [(All)] value, that needs to be skipped (or just doesnt work with cube)
                var value = hierarchyArray[0];
                // Example: "[Date].[Calendar].[(All)]" creates the [Calendar] branch but adds no
                // leaf for the last part.
                if (value.Equals("[(All)]")) {
                    Console.WriteLine("Skipping Leaf" + hierarchyArray[0]);
                    return;
                }

                Console.WriteLine("Leaf" + hierarchyArray[0]);
                // Leaves are added without a search, unlike branches, and sit one level below
                // their parent.
                var dimension = new Dimension(value, value, value, levelUniqueName, levelNumber, true, currentNode.level + 1, new List<Dimension>());
                currentNode.childDimensions.Add(dimension);

            }
            else {
                Console.WriteLine("Branch" + hierarchyArray[0]);
                var childNodeId = hierarchyArray[0];
                // Branches are matched by id among the current node's children, so rows sharing a
                // prefix share the same nodes.
                var childNode = currentNode.childDimensions.Find(item => item.id == childNodeId);
                if (childNode == null) {
                    var value = hierarchyArray[0];
                    // isLeaf starts false because the recursive call below continues past this
                    // node.
                    childNode = new Dimension(value, value, value, levelUniqueName, levelNumber, false, currentNode.level + 1, new List<Dimension>());
                    currentNode.childDimensions.Add(childNode);
                }
                CreateDimensionNode(childNode, dimensionRow, hierarchyArray.Skip(1).ToArray());
            }
        }

        private List<String> CreateCatalogList(DataTable catalogTable) {
            var result = new List<String>();

            foreach (DataRow row in catalogTable.Rows) {
                // One string per catalog row, in rowset order.
                result.Add(GetColumnValue(row, CatalogColumnName));
            }

            return result;
        }

        private List<CubeInfomation> CreateCubeList(DataTable cubesTable, String cubeType) {
            var result = new List<CubeInfomation>();

            foreach (DataRow row in cubesTable.Rows) {
                // Rows are kept only when CUBE_TYPE equals the given type exactly, compared
                // case-sensitively.
                if (cubeType.Equals(GetColumnValue(row, CubeColumnTypeName))) {
                    result.Add(new CubeInfomation(
                        GetColumnValue(row, CatalogColumnName),
                        GetColumnValue(row, CubeColumnName),
                        GetColumnValue(row, CubeColumnTypeName),
                        GetColumnValue(row, CubeColumnCaptionName),
                        GetColumnValue(row, CubeColumnBaseName)));
                }
            }
            return result;
        }

        private List<MeasureGroup> CreateMeasureGroupList(DataTable measureGroupTable) {
            var measureGroups = new List<MeasureGroup>();
            foreach (DataRow measureGroupRow in measureGroupTable.Rows) {
                // No de-duplication here; the distinct in the query supplies one row per group.
                measureGroups.Add(
                new MeasureGroup(GetColumnValue(measureGroupRow, MeasureGroupColumnName))
                );
            }

            return measureGroups;
        }

        private List<Measure> CreateMeasureList(DataTable measureTable) {
            var measures = new List<Measure>();
            foreach (DataRow measureRow in measureTable.Rows) {
                // The group is looked up by name in the cached group list; a name not in that list
                // leaves the measure's group null.
                measures.Add(
                new Measure(
                    GetColumnValue(measureRow, MeasureColumnName),
                    GetColumnValue(measureRow, MeasureColumnUniqueName),
                    GetColumnValue(measureRow, MeasureColumnCaptionName),
                    FindMeasureGroup(GetColumnValue(measureRow, MeasureGroupColumnName))
                 ));
            }

            return measures;
        }

        private List<KPI> CreateKpiList(DataTable kpiTable) {
            var kpis = new List<KPI>();
            foreach (DataRow kpiRow in kpiTable.Rows) {
                // The value, goal and status columns are stored as read, and the group is resolved
                // the same way as for measures.
                kpis.Add(
                new KPI(
                    GetColumnValue(kpiRow, KPIColumnName),
                    GetColumnValue(kpiRow, KPIColumnCaptionName),
                    GetColumnValue(kpiRow, KPIColumnValueName),
                    GetColumnValue(kpiRow, KPIColumnGoalName),
                    GetColumnValue(kpiRow, KPIColumnStatusName),
                    FindMeasureGroup(GetColumnValue(kpiRow, MeasureGroupColumnName))
                 ));
            }

            return kpis;
        }

        private List<Member> CreateMemberList(DataTable memberTable) {
            var members = new List<Member>();
            QlikHelper.QlikLog("Got memberTable with columns: " + QlikHelper.DataTableFieldsToString(memberTable));
            foreach (DataRow memberRow in memberTable.Rows) {
                // Compared as trimmed text, so a value such as " 2" is skipped as well; every
                // other type is kept.
                if (!GetColumnValue(memberRow, MemberColumnTypeName).Trim().Equals("2")) { //Skip (ALL) row
                    members.Add(
                    new Member(
                        GetColumnValue(memberRow, MemberColumnName),
                        GetColumnValue(memberRow, MemberColumnUniqueName),
                        GetColumnValue(memberRow, MemberColumnCaptionName)
                     ));
                }
            }
            return members;
        }

        private String GetColumnValue(DataRow row, String column) {
            // ToString turns a DBNull cell into an empty string, so missing values read as ""
            // rather than null; an unknown column name throws.
            return row[column].ToString();
        }
        private int GetColumnValueAsInt(DataRow row, String column) {
            var value = GetColumnValue(row, column);
            // int.MinValue is returned when the text is not a number, for example the empty string
            // from a DBNull cell; an OverflowException from a too-large number reaches the caller.
            int parsedValue = int.MinValue;
            try {
                parsedValue = int.Parse(value);
                Console.WriteLine(parsedValue);
            } catch (FormatException) {
                QlikHelper.QlikLog("Unable to parse column data from string to int");
            }
            return parsedValue;
        }

        /// <summary>
        /// Example: catalog "Adv" and cube "Q'1" give [CATALOG_NAME]='Adv' and [CUBE_NAME]='Q''1'.
        /// </summary>
        private String CatalogCubeWhere(CubeInfomation cubeInfomation = null) {

            if (cubeInfomation == null) {
                cubeInfomation = currentCubeInformation;
            }

            return "[" + CatalogColumnName + "]='" + EscapeLiteral(cubeInfomation.catalogName) + "' and [" + CubeColumnName + "]='" + EscapeLiteral(cubeInfomation.cubeName) + "'";
        }

        private static String EscapeLiteral(String value) {
            // Doubling each single quote keeps the value inside one quoted literal; a null value
            // passes through and concatenates as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        private static String EscapeIdentifier(String value) {
            return value == null ? null : value.Replace("]", "]]");
        }

        //Checks that the value is a dot separated list of bracketed names like [Dim].[Hierarchy].[Level]
        private static bool IsQualifiedIdentifier(String value) {
            if (String.IsNullOrEmpty(value)) {
                return false;
            }
            int i = 0;
            while (true) {
                // Each part must open with [ at the current position.
                if (i >= value.Length || value[i] != '[') {
                    return false;
                }
                i++;
                while (true) {
                    if (i >= value.Length) {
                        return false;
                    }
                    if (value[i] == ']') {
                        // A doubled ]] inside a part is an escaped bracket and does not close it,
                        // so "[a]]b]" is a single part.
                        if (i + 1 < value.Length && value[i + 1] == ']') {
                            i += 2;
                            continue;
                        }
                        break;
                    }
                    i++;
                }
                i++;
                // Success only when the text ends right after a closing bracket; "[a]." fails on
                // the next pass because nothing follows the dot.
                if (i == value.Length) {
                    return true;
                }
                if (value[i] != '.') {
                    return false;
                }
                i++;
            }
        }

        /// <summary>
        /// Returns null unless measure groups were loaded earlier, which GetMeasures and GetKPIs do
        /// before they build their lists. A group whose stored name is null throws on Equals.
        /// </summary>
        private MeasureGroup FindMeasureGroup(String measureGroupName) {
            if (measureGroups != null) {
                return measureGroups.Find(m => m.measureGroupName.Equals(measureGroupName));
            }

            return null;
        }


        /// <summary>
        /// Called only after FindCube finds no match, listing every loaded cube so the requested
        /// names can be compared with what exists.
        /// </summary>
        private void logCubesInfo() {
            QlikHelper.QlikLog("logging cube info ---");
            foreach (var entry in cubes) {


                QlikHelper.QlikLog("Cubename: " + entry.cubeName + ", catalogname: " + entry.catalogName + "");
            }
        }

        /// <summary>
        /// Both names must match exactly and case-sensitively; when nothing matches, First throws,
        /// the error is caught and logged with the known cubes, and null is returned.
        /// </summary>
        public CubeInfomation FindCube(String catalogName, String cubeName) {
            try {
                return cubes.First(c => c.catalogName.Equals(catalogName) && c.cubeName.Equals(cubeName));
            } catch (Exception e) {
                QlikHelper.QlikError("No cube was found with info catalogname " + catalogName +
                    ", cubename " + cubeName + ", got error " + e.Message);
                logCubesInfo();
                return null;
            }
        }


        /*****************? Property classes ?******************/

        //Represents a level in cube
        [DataContract()]
        public class Dimension {

            /// <summary>
            /// Serialized names differ from property names: id goes out as internalID,
            /// levelUniqueName as id and childDimensions as contentChildren.
            /// </summary>
            [DataMember(Name = "name")]
            public String name { get; set; }

            [DataMember(Name = "internalID")]
            public String id { get; set; }

            [DataMember()]
            public String value { get; set; }

            [DataMember(Name = "id")]
            public String levelUniqueName { get; set; }

            [DataMember()]
            public int levelNumber { get; set; }

            [DataMember()]
            public String type { get; set; } = "Dimension";

            [DataMember()]
            public bool isLeaf { get; set; }

            [DataMember(Name = "contentChildren")]
            public List<Dimension> childDimensions { get; set; }

            /// <summary>
            /// level is the depth in the tree, 0 for roots; levelNumber is the value read from the
            /// LEVEL_NUMBER column.
            /// </summary>
            [DataMember()]
            public int level { get; set; }

            public Dimension(String name, String id, String value, String levelUniqueName, int levelNumber, bool isLeaf, int level, List<Dimension> childDimensions) {
                this.name = name;
                this.id = id;
                this.value = value;
                this.levelUniqueName = levelUniqueName;
                this.levelNumber = levelNumber;
                this.isLeaf = isLeaf;
                this.childDimensions = childDimensions;
                this.level = level;
            }
        }

        [DataContract()]
        public class Measure {

            [DataMember()]
            public String measureName { get; set; }

            /// <summary>
            /// The unique name goes out as id and the caption as name, so dimensions, measures,
            /// KPIs and members all carry id, name and type fields.
            /// </summary>
            [DataMember(Name = "id")]
            public String measureUniqueName { get; set; }

            [DataMember(Name = "name")]
            public String measureCaption { get; set; }

            [DataMember()]
            public String type { get; set; } = "Measure";

            [DataMember()]
            public MeasureGroup measureGroup { get; set; }

            [DataMember()]
            public readonly bool isLeaf = true;

            public Measure(String measureName, String measureUniqueName, String measureCaption, MeasureGroup measureGroup) {
                this.measureName = measureName;
                this.measureUniqueName = measureUniqueName;
                this.measureCaption = measureCaption;
                this.measureGroup = measureGroup;
            }
        }

        [DataContract()]
        public class KPI {

            [DataMember(Name = "id")]
            public String kpiName { get; set; }

            [DataMember(Name = "name")]
            public String kpiCaption { get; set; }

            /// <summary>
            /// The value, goal and status properties hold the KPI_VALUE, KPI_GOAL and KPI_STATUS
            /// column texts as read.
            /// </summary>
            [DataMember()]
            public String kpiValueExpression { get; set; }

            [DataMember()]
            public String kpiGoalExpression { get; set; }

            [DataMember()]
            public String kpiStatusExpression { get; set; }

            [DataMember()]
            public String type { get; set; } = "KPI";

            [DataMember()]
            public MeasureGroup measureGroup { get; set; }

            [DataMember()]
            public readonly bool isLeaf = true;

            public KPI(String kpiName, String kpiCaption, String kpiValueExpression, String kpiGoalExpression, String kpiStatusExpression, MeasureGroup measureGroup) {
                this.kpiName = kpiName;
                this.kpiCaption = kpiCaption;
                this.kpiValueExpression = kpiValueExpression;
                this.kpiGoalExpression = kpiGoalExpression;
                this.kpiStatusExpression = kpiStatusExpression;
                this.measureGroup = measureGroup;
            }
        }

        [DataContract()]
        public class MeasureGroup {

            [DataMember()]
            public String measureGroupName { get; set; }

            public MeasureGroup(String measureGroupName) {
                this.measureGroupName = measureGroupName;
            }

            /// <summary>
            /// Two groups are equal when their names match, including when both names are null;
            /// GetHashCode uses the same name, so equal groups hash alike.
            /// </summary>
            public override Boolean Equals(Object obj) {
                var tester = obj as MeasureGroup;
                return tester != null && this.measureGroupName == tester.measureGroupName;
            }

            public override Int32 GetHashCode() {
                return 461099693 + EqualityComparer<String>.Default.GetHashCode(this.measureGroupName);
            }
        }

        [DataContract()]
        public class Member {

            /// <summary>
            /// memberName goes out as name and memberCaption as caption, unlike the other types,
            /// whose name field carries the caption.
            /// </summary>
            [DataMember(Name = "name")]
            public String memberName { get; set; }


            [DataMember(Name = "id")]
            public String memberUniqueName { get; set; }


            [DataMember(Name = "caption")]
            public String memberCaption { get; set; }


            [DataMember()]
            public String type { get; set; } = "Member";


            public Member(String memberName, String memberUniqueName, String memberCaption) {
                this.memberName = memberName;
                this.memberUniqueName = memberUniqueName;
                this.memberCaption = memberCaption;
            }
        }

        [DataContract()]
        public class CubeInfomation {

            [DataMember()]
            public String catalogName { get; set; }
            [DataMember()]
            public String cubeName { get; set; }
            [DataMember()]
            public String cubeType { get; set; }
            [DataMember()]
            public String cubeCaption { get; set; }
            [DataMember()]
            public String baseCubeName { get; set; }

            public CubeInfomation() { }

            public CubeInfomation(String catalogName, string cubeName, string cubeType, string cubeCaption, string baseCubeName) {
                this.catalogName = catalogName;
                this.cubeName = cubeName;
                this.cubeType = cubeType;
                this.cubeCaption = cubeCaption;
                this.baseCubeName = baseCubeName;
            }
        }

        [DataContract()]
        public class CubeContainer {

            /// <summary>
            /// Filled by GetCubeContainer with the three lists read for one cube with the plain
            /// catalog and cube clause.
            /// </summary>
            [DataMember()]
            public List<Dimension> dimensions { get; set; }
            [DataMember()]
            public List<Measure> measures { get; set; }
            [DataMember()]
            public List<KPI> kPIs { get; set; }
        }

    }
}
