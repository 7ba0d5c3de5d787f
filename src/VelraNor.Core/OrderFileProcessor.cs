/*
 * Turns a semicolon-separated order export into a fixed-width text file, one block per order.
 * processStream reads the header row and groups rows by the value in the GroupBy column. For each
 * group it computes Min_, Max_ and Sum_ aggregates of the detail fields, looks up the cost centre
 * of the first row, and writes header, second header and detail lines through WriteFields.
 * FormatField turns one FieldDescription into a padded, truncated cell, and LoadFieldDescriptions
 * reads each layout from a JSON file under the configuration directory. Each order is also stored
 * in the database as JSON and then updated with a ZUGFeRD XML invoice built from its rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using s2industries.ZUGFeRD;

namespace VelraNor
{
    public class OrderFileProcessor : IStreamProcessor
    {
        public String FileExtension { get { return ".txt"; } }

        /// <summary>
        /// Header name of the column whose non-empty values group rows into orders; header names
        /// are trimmed before the comparison, but the cell value is used untrimmed as the group
        /// key.
        /// </summary>
        public String GroupBy { get; set; }

        public OrderFileProcessor()
        {
        }

        /// <summary>
        /// Virtual, so a subclass can replace Latin-1; in Latin-1 every written character takes
        /// exactly one byte.
        /// </summary>
        public virtual Encoding getEncoding()
        {
            return Encoding.Latin1;
        }

        /// <summary>
        /// Ignores originalFileName and builds VY_, the current local date as yyyyMMdd, an
        /// underscore, the time as HHmmss, then FileExtension, so two calls within the same second
        /// give the same name.
        /// </summary>
        public string getFileName(string originalFileName)
        {
            return "VY_" + DateTime.Now.ToString("yyyyMMdd") + "_" + DateTime.Now.ToString("HHmmss") + FileExtension;
        }

        /// <summary>
        /// Parses with the current culture; on failure it only writes to the error stream and
        /// returns the date part of DateTime's default value, so callers get a value rather than an
        /// exception.
        /// </summary>
        private DateOnly toFacturXDate(string iDate)
        {
            if (!DateTime.TryParse(iDate, out DateTime lDate))
                Console.Error.WriteLine("Error converting value " + iDate);

            return DateOnly.FromDateTime(lDate);
        }

        /// <summary>
        /// Works in two passes: every data row is first split into a header-to-value dictionary and
        /// filed under its GroupBy value, then each group is aggregated, written and stored. A row
        /// whose field count differs from the header aborts the run with an exception before
        /// anything is written. Rows with an empty GroupBy cell, or every row when no column
        /// matches GroupBy, are dropped without a log entry. Returns true whenever it finishes, so
        /// failures surface only as exceptions.
        /// </summary>
        public async Task<bool> processStream(StreamReader reader, StreamWriter writer, List<LogEntry> log, DatabaseManager dbm)
        /*
                1) load all lines regrouped by gourpbyfield (usually "code GESCO")
                2) dealwith every order and export result in specifiec file

        */
        {
            // retrieve header line and forms list
            String[] header = reader.ReadLine().Split(';');
            // Maps each group value to its rows in reading order; every row is a dictionary from
            // trimmed header to raw cell.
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
                    // A later column with the same trimmed header overwrites an earlier one.
                    lValues[lHeader] = lvalue;

                    // we ll regroup by code GESCO for now
                    if (lvalue != "" && lHeader == GroupBy)
                    {
                        if (!lines.ContainsKey(lvalue))
                        {
                            lines[lvalue] = new List<Dictionary<string, string>>();
                        }
                        // The row is added while its columns are still being filled, but the same
                        // dictionary instance is stored, so columns after the GroupBy column still
                        // end up in it.
                        lines[lvalue].Add(lValues);
                    }
                }
            }

            // Each layout file is optional: a missing file gives an empty list, and writing an
            // empty list still emits an empty line.
            var batch_fields = LoadFieldDescriptions("fields_batch.json");
            var header_fields = LoadFieldDescriptions("fields_header.json");
            var header2_fields = LoadFieldDescriptions("fields_header2.json");
            var detail_fields = LoadFieldDescriptions("fields_detail.json");

            // Called once, before any findCC lookup in the loop below.
            dbm.GetCCs();

            // Written once with no values dictionary, so batch fields must not read row values:
            // only Const fields, Date fields named Now and Undefined fields without a condition
            // format without a lookup.
            WriteFields(writer, batch_fields);

            foreach (var item in lines)
            {
                // Aggregates for one order, keyed as Min_, Max_ or Sum_ plus the field name. For a
                // Float field with values 3, 1.5 and 4 across three rows this ends with Min_ 1.5,
                // Max_ 4 and Sum_ 8.5.
                var cumulate_per_gesco_float = new Dictionary<string, float>();
                var cumulate_per_gesco_date = new Dictionary<string, DateTime>();

                foreach (var lValues in item.Value)
                {
                    // Only Float and Date detail fields are aggregated; the named column must
                    // exist in every row or the lookup throws.
                    foreach (var fieldDesc in detail_fields)
                    {
                        switch (fieldDesc.FieldType)
                        {
                            case FieldDescription.EType.Float:
                                // Parsing follows the current culture; an unparsable value is
                                // logged as a warning and only that field of this row is skipped,
                                // leaving it out of Min_, Max_ and Sum_.
                                if (!float.TryParse(lValues[fieldDesc.Field], out float floatTRY))
                                {
                                    log.Add(new LogEntry("Error converting value " + lValues[fieldDesc.Field], LogEntry.LogLevel.Warning));
                                    continue;
                                }
                                else
                                {
                                    if (cumulate_per_gesco_float.ContainsKey("Min_" + fieldDesc.Field))
                                    {
                                        if (floatTRY < cumulate_per_gesco_float["Min_" + fieldDesc.Field])
                                            cumulate_per_gesco_float["Min_" + fieldDesc.Field] = floatTRY;
                                    }
                                    else
                                    { cumulate_per_gesco_float.Add("Min_" + fieldDesc.Field, floatTRY); }


                                    if (cumulate_per_gesco_float.ContainsKey("Max_" + fieldDesc.Field))
                                    {
                                        if (floatTRY > cumulate_per_gesco_float["Max_" + fieldDesc.Field])
                                            cumulate_per_gesco_float["Max_" + fieldDesc.Field] = floatTRY;
                                    }
                                    else
                                    {
                                        cumulate_per_gesco_float.Add("Max_" + fieldDesc.Field, floatTRY);
                                    }

                                    if (cumulate_per_gesco_float.ContainsKey("Sum_" + fieldDesc.Field))
                                    {
                                        cumulate_per_gesco_float["Sum_" + fieldDesc.Field] += floatTRY;
                                    }
                                    else
                                    {
                                        cumulate_per_gesco_float.Add("Sum_" + fieldDesc.Field, floatTRY);
                                    }
                                }

                                break;
                            case FieldDescription.EType.Date:
                                DateTime datetry;
                                // A field named Now takes the current time, but the accumulating
                                // block hangs off the inner parse test, so no Min_ or Max_ entry
                                // is recorded for Now.
                                if (fieldDesc.Field == "Now")
                                    datetry = DateTime.Now;
                                else
                                    if (!DateTime.TryParse(lValues[fieldDesc.Field], out datetry))
                                {
                                    log.Add(new LogEntry("Error converting value " + lValues[fieldDesc.Field], LogEntry.LogLevel.Warning));
                                    continue;
                                }
                                else
                                {
                                    if (cumulate_per_gesco_date.ContainsKey("Max_" + fieldDesc.Field))
                                    {
                                        if (cumulate_per_gesco_date["Max_" + fieldDesc.Field] < datetry)
                                            cumulate_per_gesco_date["Max_" + fieldDesc.Field] = datetry;
                                    }
                                    else
                                    {
                                        cumulate_per_gesco_date["Max_" + fieldDesc.Field] = datetry;
                                    }

                                    if (cumulate_per_gesco_date.ContainsKey("Min_" + fieldDesc.Field))
                                    {
                                        if (cumulate_per_gesco_date["Min_" + fieldDesc.Field] > datetry)
                                            cumulate_per_gesco_date["Min_" + fieldDesc.Field] = datetry;
                                    }
                                    else
                                    {
                                        cumulate_per_gesco_date["Min_" + fieldDesc.Field] = datetry;
                                    }
                                }

                                break;
                        }

                    }
                }

                // Second pass over the same rows: the first row carries the order-level data and
                // triggers the header lines and the database record, and every row then gets a
                // detail line.
                var first = true;
                String ccFound = "";
                String ccTva = "0";
                foreach (var lValues in item.Value)
                {
                    if (first)
                    {
                        // The cost centre is read from the first row only and its result is reused
                        // for all rows of the order; the column must exist or the lookup throws.
                        var ccValue = lValues["Zone privee CENTRE DE COUT"].Trim();
                        var cc = dbm.findCC(ccValue);
                        if (cc == null)
                        {
                            log.Add(new LogEntry("CC not found " + ccValue + " for order " + lValues[GroupBy], LogEntry.LogLevel.Warning));
                            // With no matching cost centre the trimmed raw value is kept as CC and
                            // the VAT code falls back to 0.
                            ccFound = ccValue;
                            ccTva = "0";
                        }
                        else
                        {
                            ccFound = cc.Id;
                            // A found cost centre with a null or empty TVACode is also written
                            // with 0.
                            if (cc.TVACode == null || cc.TVACode == "")
                            {
                                log.Add(new LogEntry("TVA code unknown for CC " + cc.Id + " for order " + lValues[GroupBy], LogEntry.LogLevel.Warning));
                                ccTva = "0";
                            }
                            else
                            {
                                ccTva = cc.TVACode;
                            }
                        }

                        lValues["CC"] = ccFound;
                        lValues["CC_TVA"] = ccTva;

                        // Aggregates are copied into the first row only, so header fields can read
                        // Min_, Max_ and Sum_ keys but later detail rows cannot; floats use the
                        // default current-culture ToString and dates use dd/MM/yyyy.
                        foreach (var cumulate in cumulate_per_gesco_float)
                        {
                            lValues[cumulate.Key] = cumulate.Value.ToString();
                        }
                        foreach (var cumulate in cumulate_per_gesco_date)
                        {
                            lValues[cumulate.Key] = cumulate.Value.ToString("dd/MM/yyyy");
                        }

                        // Header lines come before the first row's detail line in the output.
                        WriteFields(writer, header_fields, lValues);
                        WriteFields(writer, header2_fields, lValues);

                        // The stored JSON is the first row as enriched above, including CC, CC_TVA
                        // and the aggregates, so this call must follow those assignments.
                        dbm.AddOrUpdateOrder(lValues[GroupBy], DateTime.Now, JsonConvert.SerializeObject(lValues));
                        first = false;
                    }

                    // Repeated for every row, including the first, so detail lines and the invoice
                    // builder see the same CC values.
                    lValues["CC"] = ccFound;
                    lValues["CC_TVA"] = ccTva;

                    WriteFields(writer, detail_fields, lValues);
                }

                // Facture X
                var lFacturXBuilder = new FacturXBuilderZugferd(item.Key);
                // The builder receives all rows of the order after enrichment, so the first row
                // also carries the aggregates.
                var zugferdInvoice = lFacturXBuilder.BuildInvoice(item.Value);

                // Declared with using inside the loop body, so each order's stream is disposed at
                // the end of its iteration.
                using var stream = new MemoryStream();
                // Saved as ZUGFeRD 2.3 with the Basic profile, then read back from the stream
                // bytes as UTF-8 text.
                zugferdInvoice.Save(stream, ZUGFeRDVersion.Version23, Profile.Basic);
                String xmlContent = Encoding.UTF8.GetString(stream.ToArray());
                // item.Value[0][GroupBy] equals item.Key, so the XML is attached to the order
                // record added earlier in this iteration.
                dbm.UpdateOrderWithXMLInfo(item.Value[0][GroupBy], xmlContent);
            }

            return true;
        }

        /// <summary>
        /// Writes the fields back to back with no separator, so column positions depend only on
        /// each field's Size, then ends the line; an empty list gives an empty line.
        /// </summary>
        private void WriteFields(StreamWriter writer, List<FieldDescription> fieldDescriptions, Dictionary<String, String> values = null)
        {
            foreach (FieldDescription item in fieldDescriptions)
            {

                writer.Write(FormatField(item, values));
            }
            writer.WriteLine();
        }

        /// <summary>
        /// Returns one cell: a condition may suppress the field, and otherwise the value is
        /// converted according to FieldType, then padded and cut to Size.
        /// </summary>
        private string FormatField(FieldDescription fieldDescription, Dictionary<string, string> values)
        {

            // CONDITION TESTING
            if (fieldDescription.ComparisonFieldType != FieldDescription.EType.Undefined)
            {
                // A failed condition returns an empty string without padding, so the field takes
                // no width and every later field on the line moves left.
                switch(fieldDescription.ComparisonFieldType)
                {
                    case FieldDescription.EType.Float:
                        // Both sides are parsed with the current culture, and a side that fails to
                        // parse is compared as 0 after the error is printed.
                        if (!float.TryParse(values[fieldDescription.ComparisonField], out float nb1))
                            Console.Error.WriteLine("Error converting value " + values[fieldDescription.ComparisonField]);

                        if (!float.TryParse(fieldDescription.ComparisonValue, out float nb2))
                            Console.Error.WriteLine("Error converting value " + values[fieldDescription.ComparisonField]);

                        switch (fieldDescription.ComparisonType)
                        {
                            case FieldDescription.EComparisonType.Equal:
                                if (nb1 != nb2)
                                    return "";
                                break;
                            case FieldDescription.EComparisonType.NotEqual:
                                if (nb1 == nb2)
                                    return "";
                                break;
                            case FieldDescription.EComparisonType.Greater:
                                if (!(nb1 > nb2))
                                    return "";
                                break;
                            case FieldDescription.EComparisonType.GreaterOrEqual:
                                if (!(nb1 >= nb2))
                                    return "";
                                break;
                            case FieldDescription.EComparisonType.Less:
                                if (!(nb1 < nb2))
                                    return "";
                                break;
                            case FieldDescription.EComparisonType.LessOrEqual:
                                if (!(nb1 <= nb2))
                                    return "";
                                break;
                        }

                        break;
                    // String conditions handle only Equal and NotEqual; any other comparison type,
                    // and any comparison field type other than Float or String, lets the field
                    // through.
                    case FieldDescription.EType.String:
                        var str1 = values[fieldDescription.ComparisonField];
                        var str2 = fieldDescription.ComparisonValue;
                        switch (fieldDescription.ComparisonType)
                        {
                            case FieldDescription.EComparisonType.Equal:
                                if (!(str1 == str2))
                                    return "";
                                break;
                            case FieldDescription.EComparisonType.NotEqual:
                                if (str1 == str2)
                                    return "";
                                break;
                        }
                        break;
                }
            }

            // CONTENT FORMATING
            String sRes = "";
            Boolean left = true;

            // An Undefined FieldType leaves the result empty, which becomes Size spaces.
            if (fieldDescription.FieldType != FieldDescription.EType.Undefined)
            {
                switch (fieldDescription.FieldType)
                {
                    case FieldDescription.EType.Const:
                        sRes = fieldDescription.Output;
                        break;
                    case FieldDescription.EType.Int:
                        // Unparsable ints and floats print an error and are formatted as 0.
                        if (!int.TryParse(values[fieldDescription.Field], out int lNumber))
                            Console.Error.WriteLine("Error converting value " + values[fieldDescription.Field]);
                        sRes = lNumber.ToString(fieldDescription.Format);
                        break;
                    case FieldDescription.EType.Float:
                        if (!float.TryParse(values[fieldDescription.Field], out float lFloat))
                            Console.Error.WriteLine("Error converting value " + values[fieldDescription.Field]);

                        sRes = lFloat.ToString(fieldDescription.Format);
                        // Only Float values are right-aligned; every other type pads on the right.
                        left = false;
                        break;
                    case FieldDescription.EType.Date:
                        DateTime tryDate;
                        // A field named Now takes the current time; an unparsable date is
                        // formatted from DateTime's default value.
                        if (fieldDescription.Field == "Now")
                            tryDate = DateTime.Now;
                        else
                            if (!DateTime.TryParse(values[fieldDescription.Field], out tryDate))
                            Console.Error.WriteLine("Error converting value " + values[fieldDescription.Field]);


                        sRes = tryDate.ToString(fieldDescription.Format);
                        break;
                    case FieldDescription.EType.String:
                        sRes = values[fieldDescription.Field];
                        break;
                    case FieldDescription.EType.Enum:
                        // Format holds a JSON object mapping input values to outputs, and a value
                        // with no entry uses the _OTHER_ entry or stays empty. With
                        // {"A":"1","_OTHER_":"9"}, input A gives 1 and input B gives 9.
                        var enumDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(fieldDescription.Format);
                        if (enumDict.ContainsKey(values[fieldDescription.Field]))
                            sRes = enumDict[values[fieldDescription.Field]];
                        else
                        {
                            if (enumDict.ContainsKey("_OTHER_"))
                                sRes = enumDict["_OTHER_"];
                        }

                        break;
                    default:
                        sRes = values[fieldDescription.Field];
                        break;
                }
            }

            // Covers a null Output on a Const field or a null mapped or raw value.
            if (sRes == null)
                sRes = "";

            // Truncation always keeps the leftmost Size characters, even for right-aligned floats.
            // With Size 6 and format 0.00, 7.5 becomes two spaces plus 7.50, while 1234.5 becomes
            // 1234.50 and is cut to 1234.5.
            var res =  left ? sRes.PadRight(fieldDescription.Size) : sRes.PadLeft(fieldDescription.Size);
            return res.Substring(0, fieldDescription.Size);
        }

        /// <summary>
        /// Resolves the name against the configuration directory from Paths and deserialises a list
        /// of FieldDescription; a missing file is not an error and yields an empty list.
        /// </summary>
        private List<FieldDescription> LoadFieldDescriptions(string fileName)
        {
            String lFileName = Paths.ResolveConfigFile(fileName);
            if (File.Exists(lFileName))
            {
                var json = File.ReadAllText(lFileName);
                return JsonConvert.DeserializeObject<List<FieldDescription>>(json);
            }
            else
            {
                return new List<FieldDescription>();
            }

        }
    }
}
