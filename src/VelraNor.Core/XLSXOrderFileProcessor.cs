/*
 * Reads semicolon-separated order lines from a text stream, groups them into orders by the GroupBy
 * column, and turns each order into one row of the DataTable named by its "Tab" entry.
 * xlsxProcessStream drives the flow: it parses and groups the lines, calls the overridable
 * dealWithOrder on each group, and passes the first remaining line to WriteFields. dealWithOrder
 * is expected to reduce the group and set "Tab". WriteFields creates tables and typed columns on
 * demand, and FormatField fills each cell from a FieldDescription rule.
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
    /// Base processor that reports ".xlsx" as its extension; its properties name the input columns
    /// used by it and by its subclasses.
    /// </summary>
    public class XLSXOrderFileProcessor : BasicFileProcessor
    {
        public override String FileExtension
        { get { return ".xlsx"; } }
        /// <summary>
        /// Column whose non-empty value groups lines into orders in xlsxProcessStream.
        /// </summary>
        public string GroupBy { get; set; }
        /// <summary>
        /// Column that subclasses sum per target and use as the prefix of their summary keys.
        /// </summary>
        public string Amount { get; set; }
        public string Total { get; set; }
        /// <summary>
        /// Column that subclasses subtract from a line's target total.
        /// </summary>
        public string MinusAmount { get; set; }
        /// <summary>
        /// Column whose equal values pair lines in a subclass's penalty step.
        /// </summary>
        public string Libelle { get; set; }
        /// <summary>
        /// Totals key that receives the amounts a subclass moves out of its tab target.
        /// </summary>
        public string Penalty { get; set; }
        /// <summary>
        /// Does nothing here, leaving the raw lines unchanged. WriteFields then needs a "Tab"
        /// column in the input, so subclasses override this to reduce the order and set that entry.
        /// </summary>
        public virtual void dealWithOrder(List<Dictionary<String, String>> order, List<PrestationDescription> prestations, List<LogEntry> log, DatabaseManager dbm)
        {
        }
        /// <summary>
        /// Overridable tab name for orders whose reduction found no tab.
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
            // The line's "Tab" entry chooses the target table, and a line lacking it throws
            // KeyNotFoundException.
            string tab = values["Tab"];
            DataTable dt;
            // A table is created the first time its tab is seen and then reused for later orders
            // of the same tab.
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
                // Columns are added only once per table, typed from the first description that
                // names the Component: int for Int, double for Float, DateTime for Date, string
                // otherwise.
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
            // The row is added before its cells are set, so a failing FormatField leaves a partly
            // filled row in the table.
            DataRow dr = dt.NewRow();
            dt.Rows.Add(dr);

            foreach (var fieldDescription in fieldDescriptions)
            {
                // The returned text is not used here; FormatField's writes into dr are what count.
                FormatField(fieldDescription, values, dt, dr);
            }
        }
        /// <summary>
        /// Sets one cell of dr from a description and returns its text, fixed to Size characters
        /// when Size is zero or more. When a comparison on another column fails, it returns "" and
        /// leaves the cell DBNull.
        /// </summary>
        protected string FormatField(FieldDescription fieldDescription, Dictionary<String, String> values, DataTable dataTable, DataRow dr)
        {
            if (fieldDescription.ComparisonType != FieldDescription.EComparisonType.Undefined)
            {
                // The Float gate parses both sides in the current culture and throws on failure;
                // gate types other than Float and String impose no condition.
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
                        // Trimmed text is compared, and only Equal and NotEqual can reject the
                        // field.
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
            // With an Undefined type no cell is written and the text stays "".
            if (fieldDescription.FieldType != FieldDescription.EType.Undefined)
            {
                switch (fieldDescription.FieldType)
                {
                    // Formula and Const store their Output text unchanged.
                    case FieldDescription.EType.Formula:
                        sformatted = fieldDescription.Output;
                        dr[fieldDescription.Component] = sformatted;
                        break;
                    case FieldDescription.EType.Const:
                        sformatted = fieldDescription.Output;
                        dr[fieldDescription.Component] = sformatted;
                        break;
                    case FieldDescription.EType.Int:
                        // If the column is absent, the cell stays DBNull and the text is "". An
                        // empty value stores 0 with "" as text, and a value that does not parse
                        // throws; Format applies only to the returned text.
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
                        // Same rules as Int, using double: "3.5" with Format "0.00" returns "3.50"
                        // and stores 3.5.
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
                        // "Now" takes the current local time; otherwise an absent or empty column
                        // gives "" and a DBNull cell, and an unparsable date throws.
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
                        // Format is a JSON map from input values to output text, deserialized on
                        // every call, with "_OTHER_" as the fallback for unmapped values. When
                        // neither matches, the cell gets "". The column must exist.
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
                        // Every other type stores the raw value, so the column must exist.
                        sformatted = values[fieldDescription.Field];
                        dr[fieldDescription.Component] = sformatted;
                        break;
                }
            }
            // A null Output or enum entry becomes "" so padding cannot fail.
            if (sformatted == null)
                sformatted = "";
            if (fieldDescription.Size >= 0)
            {
                // "abc" becomes "abc  " at Size 5 and "ab" at Size 2.
                return sformatted.PadRight(fieldDescription.Size).Substring(0, fieldDescription.Size);
            }
            else
                return sformatted;
        }

        /// <summary>
        /// Round-trips the string through source and target encodings, so characters either
        /// encoding cannot represent come back as whatever its fallback produces.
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
        /// A missing config file yields an empty layout, and malformed JSON throws from Json.NET.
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
        /// A missing config file yields no rules; with rules, list order decides which rule matches
        /// first.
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
        /// <summary>
        /// Parses the whole input, reduces each order and returns the tables keyed by tab; the log
        /// and database manager are passed through to dealWithOrder.
        /// </summary>
        public SortedDictionary<String, DataTable> xlsxProcessStream(StreamReader reader, StreamWriter writer, List<LogEntry> log, DatabaseManager dbm, List<FieldDescription> detailFields, List<PrestationDescription> prestations)
        {
            Dictionary<String, List<Dictionary<String, String>>> orders = new Dictionary<String, List<Dictionary<String, String>>>();
            // The first line supplies the column names; an empty stream returns null here and the
            // Split throws.
            string headerLine = reader.ReadLine();
            string[] headers = headerLine.Split(';');

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Splitting ignores quoting, so a ';' inside a value adds a field and the count
                // check throws.
                string[] values = line.Split(';');
                if (values.Length != headers.Length)
                {
                    throw new Exception("Wrong number of fields");
                }
                Dictionary<String, String> fields = new Dictionary<String, String>();
                for (int i = 0; i < values.Length; i++)
                {
                    string value = values[i].Trim();
                    // Trims and collapses runs of spaces, so "  A   B " becomes "A B"; tabs and
                    // other whitespace inside the value are kept.
                    string normalizedValue = string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    string key = headers[i].Trim();
                    fields[key] = normalizedValue;
                    // Lines with an empty group value are parsed but belong to no order.
                    if (normalizedValue != "" && key == GroupBy)
                    {
                        if (!orders.ContainsKey(normalizedValue))
                        {
                            orders[normalizedValue] = new List<Dictionary<String, String>>();
                        }
                        // The dictionary joins its order before the loop ends, yet later columns
                        // still land in it because it is the same object.
                        orders[normalizedValue].Add(fields);
                    }
                }
            }
            // Sorted by tab name, so callers get the tables in that order.
            SortedDictionary<String, DataTable> dataTables = new SortedDictionary<string, DataTable>();
            foreach (var order in orders)
            {
                // dealWithOrder may rewrite the list in place, so the lines read below are its
                // result.
                dealWithOrder(order.Value, prestations, log, dbm);
                bool first = true;
                foreach (var orderLine in order.Value)
                {
                    // Only the first line of each order is written; a reducing dealWithOrder
                    // leaves exactly one.
                    if (first)
                    {
                        first = false;
                        WriteFields(detailFields, orderLine, dataTables);
                    }
                }
            }
            return dataTables;
        }
    }
}
