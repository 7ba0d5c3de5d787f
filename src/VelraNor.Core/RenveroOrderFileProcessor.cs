/*
 * Collapses the lines of one order into a single summary line and turns such lines into typed rows
 * of per-tab DataTables, driven by two JSON rule lists. dealWithOrder matches each line to a
 * target prestation and sums its amounts per target. It then applies a penalty or FR_EMISSION
 * adjustment and leaves the order list holding one dictionary with per-target totals and a "Tab"
 * entry. WriteFields reads that "Tab" entry to find or create the table, adds its columns once,
 * and lets FormatField fill each cell of a new row, so dealWithOrder must run on a line before
 * WriteFields receives it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace VelraNor
{
    /// <summary>
    /// Processor that reports ".xlsx" as its extension; its string properties name the input
    /// columns that dealWithOrder reads.
    /// </summary>
    public class RenveroOrderFileProcessor : BasicFileProcessor
    {
        public override String FileExtension
        { get { return ".xlsx"; } }
        /// <summary>
        /// Column named, with "CODE PRESTATION", in the error raised when a line matches no rule.
        /// </summary>
        public string GroupBy { get; set; }
        /// <summary>
        /// Column added to a line's target total; it is also the prefix of the summary keys written
        /// back, as Amount + "_" + target.
        /// </summary>
        public string Amount { get; set; }
        /// <summary>
        /// Column subtracted from the line's target total.
        /// </summary>
        public string MinusAmount { get; set; }
        public string Prestation { get; set; }
        /// <summary>
        /// Column whose equal values pair a negative tab line with positive ones in the penalty
        /// step.
        /// </summary>
        public string Libelle { get; set; }
        public string Separator { get; set; }
        /// <summary>
        /// Key in the totals that collects amounts moved out of the tab target; it is written out
        /// as a summary column like any target.
        /// </summary>
        public string Penalty { get; set; }

        /// <summary>
        /// Reduces one order in place. Each line is matched to a target, amounts and minus amounts
        /// are summed per target, tab lines may shift money to Penalty, and the list is left with
        /// one line carrying the totals. Every column key read here must exist in each line, or the
        /// lookup throws.
        /// </summary>
        public virtual void dealWithOrder(List<Dictionary<String, String>> order, List<PrestationDescription> prestations)
        {
            string tab = null;
            Dictionary<String, double> amounts = new Dictionary<String, double>();
            List<Dictionary<String, String>> filtered = new List<Dictionary<String, String>>();
            string prestationTarget = null;
            foreach (var line in order)
            {
                string target = null;
                string tabtarget = null;

                // Rules are tried in list order and the first match wins. A match is a trimmed
                // value that starts with the trimmed FieldValue, so a rule "FR" also takes
                // "FR_EMISSION" and an empty FieldValue takes every line.
                for (int i = 0; i < prestations.Count && target == null; i++)
                {
                    string pdline = line[prestations[i].Field].Trim();
                    string pdvalue = prestations[i].FieldValue.Trim();
                    if (pdline == pdvalue || pdline.StartsWith(pdvalue))
                    {
                        target = prestations[i].TargetPrestation;
                        tabtarget = prestations[i].TargetTab;
                        if(tabtarget!=null && tabtarget!="")
                        {
                            // prestationTarget keeps the target of the last tab-bearing match
                            // across all lines; the penalty step subtracts from it.
                            prestationTarget = target;
                        }
                    }
                }
                // Lines whose rule names a tab are kept for the penalty step, and the last such
                // tab becomes the order's tab.
                if (tabtarget != null && tabtarget != "")
                {
                    tab = tabtarget;
                    filtered.Add(line);
                }
                // A line that matches no rule aborts the whole order, and the message needs the
                // GroupBy and "CODE PRESTATION" columns to exist.
                if (target == null)
                    throw new Exception("No target found on " + line[GroupBy] + " " + line["CODE PRESTATION"]);

                if (!amounts.ContainsKey(target))
                {
                    amounts[target] = 0;
                }
                double val = 0;
                // A value that fails to parse in the current culture counts as zero. For example,
                // Amount "12.5" with MinusAmount "2" adds 10.5 to the target.
                if (double.TryParse(line[Amount], out val))
                    amounts[target] += val;
                double minusVal = 0;
                if (double.TryParse(line[MinusAmount], out minusVal))
                    amounts[target] -= minusVal;
            }
            // With two or more tab lines, each negative line is paired with every positive line of
            // the same Libelle, and the excess of the positive over the negative moves from
            // prestationTarget to Penalty: -30 against 50 moves 20. An equal or smaller positive
            // moves nothing, and a line never pairs with itself because it cannot be both negative
            // and positive.
            if (filtered.Count > 1)
            {
                for (int i = 0; i < filtered.Count; i++)
                {
                    double v1 = 0;
                    if (double.TryParse(filtered[i][Amount], out v1)&&v1<0)
                    {
                        for (int j=0; j< filtered.Count; j++) {
                            double v2 = 0;
                            if (filtered[i][Libelle]== filtered[j][Libelle] && double.TryParse(filtered[j][Amount], out v2) && v2 > 0)
                            {
                               double cumul = Math.Abs(v2) - Math.Abs(v1);
                                if (cumul > 0)
                                {
                                    Console.WriteLine(cumul);
                                    // prestationTarget is set at this point, since every tab line
                                    // came from a rule that assigned it.
                                    amounts[prestationTarget] -= cumul;
                                    if(!amounts.ContainsKey(Penalty))
                                        amounts[Penalty] = 0;
                                    amounts[Penalty] += cumul;
                                }
                            }
                            
                        }
                    }
                }
            } else if (filtered.Count > 0 && filtered[0]["CODE PRESTATION"] == "GROUPE" && amounts.Count == 2)
            {
                // Reached with exactly one tab line whose code is "GROUPE" and exactly two
                // targets. The FR_EMISSION total replaces the other target's total and FR_EMISSION
                // is dropped, so {FR_EMISSION: 100, X: 40} becomes {X: 100}. The lookup throws if
                // FR_EMISSION is not one of the two.
                var major = amounts["FR_EMISSION"];
                amounts.Remove("FR_EMISSION");
                foreach (var amount in amounts)
                {
                    amounts[amount.Key] = major;
                }
            }
            Dictionary<String, String> dest;
            // The summary goes into the first tab line, or into the first line when no line had a
            // tab; an empty order has no first line and throws here.
            if(filtered.Count>0)
                dest = filtered[0];
            else
                dest = order[0];
            // dest is a dictionary taken from this list, so clearing the list and re-adding dest
            // leaves exactly one line that keeps all its original columns.
            order.Clear();
            foreach (var amount in amounts)
            {
                // With Amount "M", a total of 12.5 for target "X" is stored under "M_X" as
                // "12.50", using the decimal mark of the current culture.
                dest[Amount + "_" + amount.Key] = amount.Value.ToString("0.00");
            }
            // The fallback applies when no matched rule named a tab.
            if(tab == null || tab=="")
                tab = getDefaultTab();
            dest["Tab"] = tab;
            order.Add(dest);
        }

        /// <summary>
        /// Overridable tab name for orders in which no line matched a tab rule.
        /// </summary>
        protected virtual string getDefaultTab()
        {
            return "10_OTHER";
        }
        /**
         * Ecrit les lignes de détail
        */
        protected void WriteFields(List<FieldDescription> fieldDescriptions, Dictionary<String, String> values, SortedDictionary<String, DataTable> dataTables)
        {
            // The "Tab" entry set by dealWithOrder picks the table; a line without that entry
            // throws KeyNotFoundException.
            string tab = values["Tab"];
            DataTable dt;
            // Tables are created on first use, so the dictionary ends up with one table per tab,
            // ordered by tab name.
            if (dataTables.ContainsKey(tab))
            {
                dt = dataTables[tab];
            }
            else
            {
                dt = new DataTable(tab);
                dataTables[tab] = dt;
            }
            foreach (var fieldDescription in fieldDescriptions)
            {
                // A column is added only the first time its Component appears in this table, typed
                // from FieldType: Int as int, Float as double, Date as DateTime, anything else as
                // string. When several descriptions share a Component, the first one decides the
                // type.
                if (dt.Columns[fieldDescription.Component] == null)
                {
                    Type t;
                    switch (fieldDescription.FieldType)
                    {
                        case FieldDescription.EType.Int:
                            t = typeof(int);
                            break;
                        case FieldDescription.EType.Float:
                            t = typeof(double);
                            break;
                        case FieldDescription.EType.Date:
                            t = typeof(DateTime);
                            break;
                        default:
                            t = typeof(String);
                            break;
                    }
                    dt.Columns.Add(fieldDescription.Component, t);
                }
            }
            // The row joins the table before its cells are filled, so an exception from
            // FormatField leaves a partly filled row in it.
            DataRow dr = dt.NewRow();
            dt.Rows.Add(dr);

            foreach (var fieldDescription in fieldDescriptions)
            {
                // Only the cell writes matter here; the text FormatField returns is discarded.
                FormatField(fieldDescription, values, dt, dr);
            }
        }
        /// <summary>
        /// Writes one cell of dr and returns its text form, padded or cut to Size when Size is zero
        /// or more. A comparison, when set, gates the field on another column; if the comparison
        /// fails, "" is returned and the cell stays DBNull.
        /// </summary>
        protected string FormatField(FieldDescription fieldDescription, Dictionary<String, String> values, DataTable dataTable, DataRow dr)
        {
            if (fieldDescription.ComparisonType != FieldDescription.EComparisonType.Undefined)
            {
                // Float comparisons parse both the column value and ComparisonValue in the current
                // culture and throw if either fails. Any comparison field type other than Float or
                // String skips the gate.
                switch (fieldDescription.ComparisonFieldType)
                {
                    case FieldDescription.EType.Float:
                        double v1, v2;
                        if (!double.TryParse(values[fieldDescription.ComparisonField], out v1))
                            throw new Exception("Error converting value " + values[fieldDescription.ComparisonField]);
                        if (!double.TryParse(fieldDescription.ComparisonValue, out v2))
                            throw new Exception("Error converting value " + values[fieldDescription.ComparisonField]);
                        switch (fieldDescription.ComparisonType)
                        {
                            case FieldDescription.EComparisonType.Equal:
                                if (v1 != v2) return "";
                                break;
                            case FieldDescription.EComparisonType.NotEqual:
                                if (v1 == v2) return "";
                                break;
                            case FieldDescription.EComparisonType.Greater:
                                if (v1 <= v2) return "";
                                break;
                            case FieldDescription.EComparisonType.GreaterOrEqual:
                                if (v1 < v2) return "";
                                break;
                            case FieldDescription.EComparisonType.Less:
                                if (v1 >= v2) return "";
                                break;
                            case FieldDescription.EComparisonType.LessOrEqual:
                                if (v1 > v2) return "";
                                break;
                        }
                        break;
                    case FieldDescription.EType.String:
                        string t1 = values[fieldDescription.ComparisonField].Trim();
                        string t2 = fieldDescription.ComparisonValue.Trim();
                        // String comparisons trim both sides and act only on Equal and NotEqual;
                        // any other comparison type lets the field through.
                        switch (fieldDescription.ComparisonType)
                        {
                            case FieldDescription.EComparisonType.Equal:
                                if (t1 != t2) return "";
                                break;
                            case FieldDescription.EComparisonType.NotEqual:
                                if (t1 == t2) return "";
                                break;
                        }
                        break;
                }
            }
            string sformatted = "";
            // An Undefined type writes no cell and yields an empty text, padded to Size.
            if (fieldDescription.FieldType != FieldDescription.EType.Undefined)
            {
                switch (fieldDescription.FieldType)
                {
                    // Formula and Const both store Output as given and read nothing from the line.
                    case FieldDescription.EType.Formula:
                        sformatted = fieldDescription.Output;
                        dr[fieldDescription.Component] = sformatted;
                        break;
                    case FieldDescription.EType.Const:
                        sformatted = fieldDescription.Output;
                        dr[fieldDescription.Component] = sformatted;
                        break;
                    case FieldDescription.EType.Int:
                        // A missing column leaves the cell DBNull, and an empty value stores 0 but
                        // returns "". Otherwise a failed parse throws, and Format shapes only the
                        // returned text: 7 with Format "000" gives "007" while the cell holds 7.
                        if (values.ContainsKey(fieldDescription.Field))
                        {
                            if (values[fieldDescription.Field] == "")
                            {
                                sformatted = "";
                                dr[fieldDescription.Component] = 0;
                            }
                            else
                            {
                                int i;
                                if (!int.TryParse(values[fieldDescription.Field], out i))
                                    throw new Exception("Error converting value " + values[fieldDescription.Field]);
                                sformatted = i.ToString(fieldDescription.Format);
                                dr[fieldDescription.Component] = i;
                            }
                        }
                        else
                        {
                            sformatted = "";
                        }
                        break;
                    case FieldDescription.EType.Float:
                        if (values.ContainsKey(fieldDescription.Field))
                        {
                            if (values[fieldDescription.Field] == "")
                            {
                                sformatted = "";
                                dr[fieldDescription.Component] = 0;
                            }
                            else
                            {
                                double i;
                                if (!double.TryParse(values[fieldDescription.Field], out i))
                                    throw new Exception("Error converting value " + values[fieldDescription.Field]);
                                sformatted = i.ToString(fieldDescription.Format);
                                dr[fieldDescription.Component] = i;
                            }
                        }
                        else
                        {
                            sformatted = "";
                        }
                        break;
                    case FieldDescription.EType.Date:
                        DateTime d;
                        // The field name "Now" takes the current local time instead of reading a
                        // column.
                        if (fieldDescription.Field == "Now")
                        {
                            d = DateTime.Now;
                            sformatted = d.ToString(fieldDescription.Format);
                            dr[fieldDescription.Component] = d;
                        }
                        else if (values.ContainsKey(fieldDescription.Field) && values[fieldDescription.Field] != "")
                        {
                            if (!DateTime.TryParse(values[fieldDescription.Field], out d))
                                throw new Exception("Error converting value " + values[fieldDescription.Field]);
                            sformatted = d.ToString(fieldDescription.Format);
                            dr[fieldDescription.Component] = d;
                        }
                        else
                        {
                            sformatted = "";
                        }
                        break;
                    case FieldDescription.EType.Enum:
                        // Format holds a JSON object, parsed on every call, that maps input values
                        // to output text, and "_OTHER_" catches unmapped values. With
                        // {"A":"Alpha","_OTHER_":"?"}, the value "B" gives "?"; without "_OTHER_"
                        // the cell gets "". The column must exist here or the lookup throws.
                        Dictionary<String, String> enumResult = JsonConvert.DeserializeObject<Dictionary<String, String>>(fieldDescription.Format);
                        if (enumResult.ContainsKey(values[fieldDescription.Field]))
                        {
                            sformatted = enumResult[values[fieldDescription.Field]];
                        }
                        else
                        {
                            if (enumResult.ContainsKey("_OTHER_"))
                                sformatted = enumResult["_OTHER_"];
                        }
                        dr[fieldDescription.Component] = sformatted;
                        break;
                    default:
                        // Any other type copies the raw value, and the column must exist.
                        sformatted = values[fieldDescription.Field];
                        dr[fieldDescription.Component] = sformatted;
                        break;
                }
            }
            // Output or an enum mapping can yield null, which becomes "" before padding.
            if (sformatted == null)
                sformatted = "";
            // PadRight followed by Substring forces an exact width: "abc" becomes "abc  " at Size
            // 5 and "ab" at Size 2.
            if (fieldDescription.Size >= 0)
            {
                return sformatted.PadRight(fieldDescription.Size).Substring(0, fieldDescription.Size);
            }
            else
                return sformatted;
        }
        /// <summary>
        /// Reads the field layout from the file that Paths.ResolveConfigFile locates. A missing
        /// file gives an empty list, so WriteFields adds rows with no columns; malformed JSON
        /// throws from Json.NET.
        /// </summary>
        protected List<FieldDescription> LoadFieldDescriptions(string fileName)
        {
            String jsonPath = Paths.ResolveConfigFile(fileName);
            if (File.Exists(jsonPath))
            {
                return JsonConvert.DeserializeObject<List<FieldDescription>>(File.ReadAllText(jsonPath));
            }
            else
            {
                return new List<FieldDescription>();
            }
        }

        /// <summary>
        /// Encodes the string with source, converts those bytes to target and decodes them with
        /// target. Characters that either encoding cannot represent come back as whatever its
        /// fallback produces.
        /// </summary>
        protected string convertFormat(string sourceString, Encoding source, Encoding target)
        {
            // Place la chaîne d'origine dans un byte[].
            byte[] sourceBytes = source.GetBytes(sourceString);

            // Convertit l'encodage.
            byte[] resultBytes = Encoding.Convert(source, target, sourceBytes);

            // Déclare le char[] qui recevra la valeur convertie
            char[] resultChars
                = new char[target.GetCharCount(resultBytes, 0, resultBytes.Length)];
            target.GetChars(resultBytes, 0, resultBytes.Length, resultChars, 0);

            return new string(resultChars);
        }
        /// <summary>
        /// Loads the prestation rules the same way; their order matters because dealWithOrder takes
        /// the first rule that matches.
        /// </summary>
        protected List<PrestationDescription> LoadPrestationDescriptions(string fileName)
        {
            String jsonPath = Paths.ResolveConfigFile(fileName);
            if (File.Exists(jsonPath))
            {
                return JsonConvert.DeserializeObject<List<PrestationDescription>>(File.ReadAllText(jsonPath));
            }
            else
            {
                return new List<PrestationDescription>();
            }
        }
    }
}
