/*
 * Builds XML text from DataRows, DataTables and objects. Rows and tables are joined as strings;
 * objects go through XmlSerializer. Row conversion writes one element per non-null column. Table
 * conversion wraps each row in an element named after the table, and all rows in a root named
 * after the DataSet. Column and table names become element names as they stand, so they must
 * already be valid XML names. Only text values are escaped; dates go through XmlConvert and
 * booleans become 1 or 0.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// XML of data rows, tables and objects, written into the export file.
    /// </summary>
    public static class DataManipulationHelpers
    {
        /// <summary>One element per column, named after it; NULL columns are left out.</summary>
        public static string ConvertDataRowToXML(DataRow row)
        {
            // With no column to skip, every non-null column is written.
            return ConvertColumnsToXML(row, null);
        }

        /// <summary>The table as &lt;DataSetName&gt;&lt;TableName&gt;columns&lt;/TableName&gt;...&lt;/DataSetName&gt;.</summary>
        public static string ConvertDatatableToXML(DataTable table)
        {
            // A table that belongs to no DataSet gets the root element "NewDataSet".
            string root = table.DataSet != null ? table.DataSet.DataSetName : "NewDataSet";
            var sb = new StringBuilder("<" + root + ">");
            foreach (DataRow row in table.Rows)
                sb.Append("<" + table.TableName + ">" + ConvertDataRowToXML(row) + "</" + table.TableName + ">");
            return sb.Append("</" + root + ">").ToString();
        }

        /// <summary>A gallery media row; its InfoXML column is XML already and is written by the caller.</summary>
        public static string ConvertGalleryDataRowToXML(DataRow row)
        {
            // InfoXML is left out here so the caller can insert it without escaping.
            return ConvertColumnsToXML(row, "InfoXML");
        }

        private static string ConvertColumnsToXML(DataRow row, string skipColumn)
        {
            var sb = new StringBuilder();
            foreach (DataColumn column in row.Table.Columns)
            {
                object value = row[column];
                // NULL columns produce no element at all, so a reader cannot tell a NULL value
                // from a missing column.
                if (value == DBNull.Value || column.ColumnName == skipColumn)
                    continue;
                string text;
                // Dates are written without a time-zone offset. Booleans become "1" or "0". Other
                // values are formatted with the invariant culture, so 3.5 is written as "3.5"
                // whatever the server's culture is.
                if (value is DateTime)
                    text = XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified);
                else if (value is bool)
                    text = (bool)value ? "1" : "0";
                else
                    text = EscapeXml(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                sb.Append("<" + column.ColumnName + ">" + text + "</" + column.ColumnName + ">");
            }
            return sb.ToString();
        }

        private static string EscapeXml(string text)
        {
            // & is replaced first so the entities added afterwards are not escaped twice, so "<"
            // becomes "&lt;" rather than "&amp;lt;". Quotes are left as they are, since values
            // only appear as element content.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>The object's XML (XmlSerializer) without declaration or namespaces.</summary>
        public static string SerializeToString(object value)
        {
            // An empty prefix mapped to the empty namespace stops the serializer from adding its
            // default xsi and xsd namespace attributes to the root.
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            var sb = new StringBuilder();
            // The writer writes into sb, and the using block flushes it before sb is read.
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
            return sb.ToString();
        }
    }
}
