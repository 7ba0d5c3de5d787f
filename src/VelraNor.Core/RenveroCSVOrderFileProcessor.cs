/*
 * Reads the same semicolon-separated order export as the fixed-width processor and groups rows by
 * the GroupBy column, but produces one CSV instead. Each order's rows go through dealWithOrder
 * with the prestation rules. Only the order's first row is then written into a shared set of tabs,
 * and all tabs are exported together at the end with the configured separator.
 */
using VelraNor.Exporter;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace VelraNor
{
    public class RenveroCSVOrderFileProcessor : RenveroOrderFileProcessor, IStreamProcessor
    {

        public override String FileExtension { get { return ".csv"; } }

        public RenveroCSVOrderFileProcessor() :
            base()
        {
        }

        protected override String getDefaultTab()
        {
            return "01_MAIN";
        }

        /// <summary>
        /// Grouping matches OrderFileProcessor: a row whose field count differs from the header
        /// aborts the run, and rows with an empty GroupBy cell are dropped.
        /// </summary>
        public override async Task<bool> processStream(StreamReader reader, StreamWriter writer, List<LogEntry> log, DatabaseManager dbm)
        /*
                1) load all lines regrouped by gourpbyfield (usually "code GESCO")
                2) dealwith every order and export result in specifiec file

        */
        {
            // retrieve header line and forms list
            String[] header = reader.ReadLine().Split(';');
            var lines = new Dictionary<String, List<Dictionary<String, String>>>();
            String lLine;
            while ((lLine = reader.ReadLine()) != null)
            {
                String[] values = lLine.Split(';');
                if (values.Length != header.Length)
                    throw new Exception("Wrong number of fields");

                var lValues = new Dictionary<string, string>();

                //write line
                for (int lValuesIndex = 0; lValuesIndex < values.Length; lValuesIndex++)
                {
                    var lvalue = values[lValuesIndex];
                    var lHeader = header[lValuesIndex].Trim();
                    lValues[lHeader] = lvalue;

                    // we ll regroup by code GESCO for now
                    if (lvalue != "" && lHeader == GroupBy)
                    {
                        if (!lines.ContainsKey(lvalue))
                        {
                            lines[lvalue] = new List<Dictionary<string, string>>();
                        }
                        lines[lvalue].Add(lValues);
                    }
                }
            }

            var fields = LoadFieldDescriptions("fields_RenveroCSV.json");
            var prestations = LoadPrestationDescriptions("prestations_RenveroCSV.json");
            // Tabs are keyed by name and kept sorted, so the exporter receives them in key order
            // whatever order they were filled in.
            var tabs = new SortedDictionary<String, DataTable>();


            foreach (var item in lines)
            {
                // Deal with order and fill in DataTable
                dealWithOrder(item.Value, prestations);

                var first = true;
                // Only the first row of each order reaches WriteFields; the other rows are visited
                // without effect here.
                foreach (var lValues in item.Value)
                {
                    if (first)
                    {
                        first = false;
                        WriteFields(fields, lValues, tabs);
                    }
                }
            }

            // Nothing is written to the output until every order has been handled.
            CSVExporter.Export(writer, tabs, fields, true, Separator);

            return true;
        }


    }




}
