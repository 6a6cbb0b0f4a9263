// Stand-in for Qlik's QVX SDK (QlikView.Qvx.QvxLibrary): the connection, table, field and row types
// the connector calls, with only the members it uses.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QlikView.Qvx.QvxLibrary
{
    public enum QvxFieldType { QVX_TEXT }
    public enum QvxNullRepresentation { QVX_NULL_FLAGGED }
    public enum FieldAttrType { ASCII, UNKNOWN }

    public abstract class QvxConnection
    {
        public Dictionary<string, string> MParameters { get; set; }
        public List<QvxTable> MTables { get; set; }

        public abstract void Init();

        public abstract QvxDataTable ExtractQuery(string query, List<QvxTable> qvxTables);
    }

    public class QvxTable
    {
        public string TableName { get; set; }
        public QvxField[] Fields { get; set; }
        public Func<IEnumerable<QvxDataRow>> GetRows { get; set; }
    }

    public class QvxField
    {
        /// <summary>
        /// Only the name is kept; the type, null representation and attribute arguments are
        /// ignored, while the SDK's field keeps them.
        /// </summary>
        public QvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attrType)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }
    }

    public class QvxDataRow
    {
        private readonly Dictionary<QvxField, object> values = new Dictionary<QvxField, object>();

        public object this[QvxField field]
        {
            get { return values.TryGetValue(field, out var value) ? value : null; }
            set { values[field] = value; }
        }
    }

    public class QvxDataTable
    {
        public QvxDataTable(QvxTable table)
        {
            Table = table;
        }

        /// <summary>The table whose fields and rows the host reads.</summary>
        public QvxTable Table { get; }
    }

    [DataContract]
    public class QvDataContractResponse
    {
    }

    [DataContract]
    public class Info : QvDataContractResponse
    {
        [DataMember]
        public string qMessage { get; set; }
    }
}
