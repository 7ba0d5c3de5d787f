/*
 * Writes every DataTable of the sorted dictionary, in key order, to one text stream as a header of
 * column names and then one line per data row, each block ending with CRLF. When
 * removeEmptyColumns is set, columns that are null in every row are first removed from the
 * caller's tables themselves. Every cell goes through Quote and is followed by the separator,
 * including the last cell of a row.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace VelraNor.Exporter
{
    public class CSVExporter
    {
        /**
         * Export the data to a CSV file        
         */
        public static void Export(StreamWriter writer, SortedDictionary<String, DataTable> dataTables, List<FieldDescription> detailFields, bool removeEmptyColumns, string separator)
        {
            foreach (var dt in dataTables)
            {
                // Remove empty colmuns
                if (removeEmptyColumns)
                {
                    // Empty columns are gathered first and removed afterwards, because removing
                    // from Columns while the foreach walks it would throw.
                    List<DataColumn> emptyColumns = new List<DataColumn>();
                    foreach (DataColumn column in dt.Value.Columns)
                    {
                        // All is true on a table with no rows, so such a table loses every column.
                        bool isEmpty = dt.Value.AsEnumerable().All(dr => dr.IsNull(column));
                        if (isEmpty)
                        {
                            emptyColumns.Add(column);
                        }
                    }
                    while(emptyColumns.Count>0)
                    {
                        dt.Value.Columns.Remove(emptyColumns[0]);
                        emptyColumns.RemoveAt(0);
                    }
                }
                foreach (DataColumn column in dt.Value.Columns)
                {
                    writer.Write(Quote(column.ColumnName, separator));
                    writer.Write(separator);
                }
                foreach (DataRow dr in dt.Value.Rows)
                {
                    // The break is written before each row, so the first row ends the header line
                    // and the CRLF after the loop ends the last line.
                    writer.Write("\r\n");
                    foreach (DataColumn column in dt.Value.Columns)
                    {
                        writer.Write(Quote(Convert.ToString(dr[column]), separator));
                        writer.Write(separator);
                    }
                }
                writer.Write("\r\n");
            }
        }

        /**
         * Met entre guillemets une valeur contenant le séparateur, un guillemet ou un saut de ligne (guillemets doublés)
         */
        private static string Quote(string value, string separator)
        {
            // Quotes the value when it holds the separator, a double quote, CR or LF, and doubles
            // any inner quotes. With separator ";", a;b becomes "a;b".
            if ((!string.IsNullOrEmpty(separator) && value.Contains(separator)) || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
    }
}
