/*
 * Turns semicolon-separated order lines read from a text stream into an Excel workbook written to
 * the output stream. processStream loads the field and prestation rules from two JSON config
 * files. It then lets the inherited xlsxProcessStream group lines by order and call this class's
 * dealWithOrder on each group, and hands the resulting per-tab tables to XLSXExporter.
 * dealWithOrder reduces each order to one summary line holding per-target totals and the
 * destination tab.
 */
using ClosedXML.Excel;
using VelraNor.Exporter;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace VelraNor
{
    /// <summary>
    /// Adds, on top of XLSXOrderFileProcessor, the reduction of each order and the workbook output.
    /// </summary>
    public class RenveroXLSXOrderFileProcessor : XLSXOrderFileProcessor, IStreamProcessor
    {
        public RenveroXLSXOrderFileProcessor() : base()
        {
        }
        /// <summary>
        /// Reduces one order to a single summary line as RenveroOrderFileProcessor.dealWithOrder
        /// does, except that the FR_EMISSION step looks at the codes of all lines rather than only
        /// the first tab line.
        /// </summary>
        public override void dealWithOrder(List<Dictionary<String, String>> order, List<PrestationDescription> prestations, List<LogEntry> log, DatabaseManager dbm)
        {
            string tab = null;
            Dictionary<String, double> amounts = new Dictionary<String, double>();
            Dictionary<String, int> count = new Dictionary<String, int>();
            List<Dictionary<String, String>> filtered = new List<Dictionary<String, String>>();
            string prestationTarget = null;
            List<string> prestationsPresentes = new List<string>();
            foreach (var line in order)
            {
                string target = null;
                string tabtarget = null;

                for (int i = 0; i < prestations.Count && target == null; i++)
                {
                    string pdline = line[prestations[i].Field].Trim();
                    string pdvalue = prestations[i].FieldValue.Trim();
                    if (pdline == pdvalue || pdline.StartsWith(pdvalue))
                    {
                        target = prestations[i].TargetPrestation;
                        tabtarget = prestations[i].TargetTab;
                        if (tabtarget != null && tabtarget != "")
                        {
                            prestationTarget = target;
                        }
                    }
                }
                if (tabtarget != null && tabtarget != "")
                {
                    tab = tabtarget;
                    filtered.Add(line);
                }
                if (target == null)
                    throw new Exception("No target found on " + line[GroupBy] + " " + line["CODE PRESTATION"]);

                if (!amounts.ContainsKey(target))
                {
                    amounts[target] = 0;
                    count[target] = 0;
                }
                double val = 0;
                if (double.TryParse(line[Amount], out val))
                {
                    amounts[target] += val;
                    count[target]++;
                }
                double minusVal = 0;
                if (double.TryParse(line[MinusAmount], out minusVal))
                {
                    amounts[target] -= minusVal;
                    count[target]--;
                }
                // The code of every line is recorded for the "GROUPE" test after the loop.
                prestationsPresentes.Add(line["CODE PRESTATION"]);
            }
            // Runs the same penalty pairing as the other processor when two or more lines carry a
            // tab: the excess of a positive amount over a negative one with the same Libelle moves
            // from prestationTarget to Penalty.
            if (filtered.Count > 1)
            {
                for (int i = 0; i < filtered.Count; i++)
                {
                    double v1 = 0;
                    if (double.TryParse(filtered[i][Amount], out v1) && v1 < 0)
                    {
                        for (int j = 0; j < filtered.Count; j++)
                        {
                            double v2 = 0;
                            if (filtered[i][Libelle] == filtered[j][Libelle] && double.TryParse(filtered[j][Amount], out v2) && v2 > 0)
                            {
                                double cumul = Math.Abs(v2) - Math.Abs(v1);
                                if (cumul > 0)
                                {
                                    Console.WriteLine(cumul);
                                    amounts[prestationTarget] -= cumul;
                                    if (!amounts.ContainsKey(Penalty))
                                        amounts[Penalty] = 0;
                                    amounts[Penalty] += cumul;
                                }
                            }

                        }
                    }
                }
            }
            else if (prestationsPresentes.Contains("GROUPE") && amounts.Count == 2 && amounts.ContainsKey("FR_EMISSION"))
            {
                // Reached when at most one line had a tab, some line's code is "GROUPE", and the
                // two totals include FR_EMISSION. That total overwrites the other one and
                // FR_EMISSION is dropped, so {FR_EMISSION: 80, Y: 5} becomes {Y: 80}.
                var major = amounts["FR_EMISSION"];
                amounts.Remove("FR_EMISSION");
                foreach (var amount in amounts)
                {
                    amounts[amount.Key] = major;
                }
            }
            Dictionary<String, String> dest;
            if (filtered.Count > 0)
                dest = filtered[0];
            else
                dest = order[0];
            // The list ends with the one summary line, and xlsxProcessStream writes only the first
            // line of each order.
            order.Clear();
            foreach (var amount in amounts)
            {
                dest[Amount + "_" + amount.Key] = amount.Value.ToString("0.00");
            }
            if (tab == null || tab == "")
                tab = getDefaultTab();
            dest["Tab"] = tab;
            order.Add(dest);
        }

        /// <summary>
        /// Loads the rules, builds the per-tab tables and writes them as one workbook. The method
        /// contains no await, so it runs to completion synchronously and returns true.
        /// </summary>
        public override async Task<bool> processStream(StreamReader reader, StreamWriter writer, List<LogEntry> log, DatabaseManager dbm)
        {

            var fieldDescriptions = LoadFieldDescriptions("fields_RenveroXLSX.json");
            var prestationDescriptions = LoadPrestationDescriptions("prestations_RenveroXLSX.json");
            SortedDictionary<String, DataTable> dataTables = xlsxProcessStream(reader, writer, log, dbm, fieldDescriptions, prestationDescriptions);

            using XLWorkbook workbook = new XLWorkbook();
            XLSXExporter.Export(workbook, dataTables, fieldDescriptions, true, true, 7);
            // The workbook is saved straight to the writer's underlying stream, bypassing the
            // StreamWriter's own buffer.
            workbook.SaveAs(writer.BaseStream, true, true);
            return true;
        }
    }
}
