/*
 * Writes each DataTable of a sorted dictionary to its own worksheet of a ClosedXML workbook as a
 * filtered table with a totals row. Optionally it first drops columns that are null in every row
 * and adds sums for numeric columns. Then, for each formula-type detail field, it fills that
 * field's column with a per-row A1 formula. The formula comes from a template whose {name}
 * placeholders become the letters of the matching table columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace VelraNor.Exporter
{
    class XLSXExporter
    {
        /// <summary>
        /// Converts a 1-based index to bijective base-26 letters: 28 gives remainder 1 ('B') and
        /// index (28-1-1)/26 = 1, then remainder 0 ('A'), giving "AB". Zero or a negative index
        /// returns an empty string.
        /// </summary>
        public static string GetExcelColumnName(int columnIndex)
        {
            string columnName = "";

            while (columnIndex > 0)
            {
                int remainder = (columnIndex - 1) % 26;
                char columnChar = Convert.ToChar(65 + remainder);
                columnName = columnChar + columnName;
                columnIndex = (columnIndex - remainder - 1) / 26;
            }

            return columnName;
        }


        public static void Export(XLWorkbook wb,
                                  SortedDictionary<string, DataTable> dataTables,
                                  List<FieldDescription> detailFields,
                                  bool removeEmptyColumns,
                                  bool addStats,
                                  int startsAt)
        {
            string pattern = @"\{(.*?)\}";

            foreach (KeyValuePair<string, DataTable> dataTable in dataTables)
            {
                if (removeEmptyColumns)
                {
                    // Columns are collected first and removed afterwards, because removing from
                    // Columns while enumerating it would break the enumeration.
                    List<DataColumn> colsToRemove = new List<DataColumn>();

                    foreach (DataColumn col in dataTable.Value.Columns)
                    {
                        // All is true for a table with no rows, so an empty table loses every
                        // column here.
                        if (dataTable.Value.AsEnumerable().All(dr => dr.IsNull(col)))
                            colsToRemove.Add(col);
                    }

                    while (colsToRemove.Count > 0)
                    {
                        dataTable.Value.Columns.Remove(colsToRemove[0]);
                        colsToRemove.RemoveAt(0);
                    }
                }


                // The sheet name is the second underscore-separated segment of the key, so a key
                // without an underscore throws IndexOutOfRangeException.
                string parentComponent = dataTable.Key.Split('_')[1];

                var ws = wb.Worksheets.Add(parentComponent);

                // The table is anchored at row 1, column startsAt, which is why later column
                // numbers add startsAt to a DataTable column index.
                IXLTable itable = ws.Cell(1,startsAt).InsertTable(dataTable.Value);
                itable.ShowAutoFilter = true;
                itable.AutoFilter.IsEnabled = true;
                itable.AutoFilter.Sort(1, XLSortOrder.Ascending, false, true);
                itable.ShowTotalsRow = true;

                foreach (DataColumn col in dataTable.Value.Columns)
                {
                    if (col.DataType == typeof(double))
                    {
                        if (addStats)
                            itable.Field(col.ColumnName).TotalsRowFunction = XLTotalsRowFunction.Sum;

                        foreach (var cell in itable.Field(col.ColumnName).DataCells)
                            cell.Style.NumberFormat.Format = "#,##0.00";
                    }
                    else if (col.DataType == typeof(int))
                    {
                        if (addStats)
                            itable.Field(col.ColumnName).TotalsRowFunction = XLTotalsRowFunction.Sum;
                    }
                    else if (addStats)
                    {
                        itable.Field(col.ColumnName).TotalsRowFunction = XLTotalsRowFunction.None;
                        itable.Field(col.ColumnName).TotalsRowLabel = "Total";
                    }
                }

                // The first data row is one below the header row.
                int firstRow = itable.FirstRowUsed().RowNumber() + 1;
                int lastRow = itable.LastRowUsed().RowNumber();

                foreach (FieldDescription fieldDescription in detailFields)
                {
                    // Colonne de la table (qui commence à startsAt), colonnes vides retirées
                    int inputColumn = startsAt + dataTable.Value.Columns.IndexOf(fieldDescription.Component);

                    if (fieldDescription.FieldType == FieldDescription.EType.Formula)
                    {
                        // With startsAt 1, Output "{A}*{B}" where A is at index 0 and B at index 2
                        // becomes "A{Ligne}*C{Ligne}". Placeholders naming no column stay as
                        // written.
                        string expr = Regex.Replace(fieldDescription.Output, pattern, (match) =>
                        {
                            // Extraire le contenu entre les accolades
                            string refComponent = match.Groups[1].Value;

                            if (dataTable.Value.Columns.Contains(refComponent))
                                return GetExcelColumnName(startsAt + dataTable.Value.Columns.IndexOf(refComponent)) + "{Ligne}";

                            return match.Value;
                        });



                        // "{Ligne}" is replaced by each row number, so row 5 receives "A5*C5".
                        for (int r = firstRow; r <= lastRow; r++)
                            ws.Cell(r, inputColumn).SetFormulaA1(expr.Replace("{Ligne}", r.ToString()));
                    }
                }


                // Widths are fitted only after the data and formulas are written, so they cover
                // the final contents.
                ws.Columns().AdjustToContents();
            }
        }
    }
}
