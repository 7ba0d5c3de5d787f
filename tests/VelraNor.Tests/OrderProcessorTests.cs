/*
 * Drives the order processors end to end through folder flows: OrderFileProcessor, which writes a
 * fixed-width text export, Orders rows with aggregated detail and one Factur-X invoice per order,
 * and the Renvero CSV and XLSX processors, which sum amounts per prestation and lay out one table
 * per target tab. Field layouts and prestation mappings are written as JSON configuration files
 * into the Workspace before each run. Input files are given with | for each line break so a whole
 * CSV fits on one line.
 */
using System.Data.SQLite;
using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;
using EType = VelraNor.FieldDescription.EType;

namespace VelraNor.Tests;

public class OrderProcessorTests
{
    private static FieldDescription Field(string component, EType type, string field = null, int size = 0, string format = null, string output = null) => new FieldDescription
    {
        Component = component, FieldType = type, Field = field, Size = size, Format = format, Output = output,
    };

    /// <summary>
    /// Writes each named file in Latin-1 with every | turned into a line break, then returns a flow
    /// over the in folder that keeps processed and backup copies and writes to out.
    /// </summary>
    private static Flow FolderFlow(Workspace ws, IStreamProcessor processor, string input, params (string Name, string Content)[] files)
    {
        foreach (var (name, content) in files)
            File.WriteAllText(Path.Combine(ws.Dir("in"), name), content.Replace("|", "\n"), Encoding.Latin1);
        return new Flow
        {
            Name = "commandes",
            Source = new DiskStorageLocation { SourceFolder = ws.Dir("in"), FileExtension = ".csv", ProcessedFolder = ws.Dir("traites"), LocalBackupFolder = ws.Dir("sauvegarde") },
            StreamProcessor = processor,
            Target = new DiskStorageLocation { TargetFolder = Path.Combine(ws.Root, "out") },
        };
    }

    /// <summary>
    /// Codes are matched against CODE PRESTATION, and EMI01 and EMI02 in the orders below fall
    /// under EMI; the empty TargetTab is the one the XLSX test finds as the OTHER sheet.
    /// </summary>
    private static readonly PrestationDescription[] Prestations =
    {
        new PrestationDescription { Field = "CODE PRESTATION", FieldValue = "EMI", TargetPrestation = "FR_EMISSION", TargetTab = "02_EMISSION" },
        new PrestationDescription { Field = "CODE PRESTATION", FieldValue = "TRANS", TargetPrestation = "TRANSPORT", TargetTab = "" },
        new PrestationDescription { Field = "CODE PRESTATION", FieldValue = "GROUPE", TargetPrestation = "GROUPE", TargetTab = "" },
    };

    /// <summary>
    /// O1 has two emission lines (100 and -30) and one transport line of 20 with a REMISE of 5; O2
    /// has a single transport line of 12,5.
    /// </summary>
    private const string RenveroOrders = "NUM COMMANDE;CODE PRESTATION;LIBELLE;MONTANT;REMISE|O1;EMI01;Envoi;100;|O1;EMI02;Envoi;-30;|O1;TRANS;Port;20;5|O2;TRANS;Port;12,5;|";

    [Fact]
    public void OrderExportWritesFixedWidthTextOrdersRowsAndFacturX()
    {
        using var ws = new Workspace();
        var dbm = new DatabaseManager { dbFile = ws.DbFile };
        // CC01 is expected to match the order text CC 01 once its space is dropped, and AB12 the
        // text Atelier by its label; their TVA codes become CC_TVA.
        dbm.AddOrUpdateCC(new TelratroCC { Id = "CC01", Label = "Centre un", TVACode = "20" }, DateTime.Now);
        dbm.AddOrUpdateCC(new TelratroCC { Id = "AB12", Label = "Atelier", TVACode = "5,5" }, DateTime.Now);
        // The batch line is the constant LOT padded to 5 characters.
        ws.WriteConfig("fields_batch.json", new[] { Field("Lot", EType.Const, size: 5, output: "LOT") });
        // Trace for C1: H, C1 padded to 4, CC01 to 5, 20 to 3, Sum_MONTANT 10,50 + 4,25
        // right-aligned in 7 as 14,75 with two leading spaces, Min_DATE as 03022026 and Max_DATE
        // as 2026-02-05, giving the first header line expected below.
        ws.WriteConfig("fields_header.json", new[]
        {
            Field("Type", EType.Const, size: 1, output: "H"), Field("Commande", EType.String, "NUM COMMANDE", 4),
            Field("CC", EType.String, "CC", 5), Field("TVA", EType.String, "CC_TVA", 3), Field("Total", EType.Float, "Sum_MONTANT", 7, "0.00"),
            Field("Debut", EType.Date, "Min_DATE", 8, "ddMMyyyy"), Field("Fin", EType.Date, "Max_DATE", 10, "yyyy-MM-dd"),
        });
        // The Enum format maps A to AVOIR and every other value through _OTHER_ to FACTURE, padded
        // to 7, so C1 (F) gives FACTURE and C2 (A) gives AVOIR followed by two spaces.
        ws.WriteConfig("fields_header2.json", new[] { Field("Type", EType.Const, size: 2, output: "H2"), Field("Nature", EType.Enum, "TYPE FACTURE", 7, "{\"A\":\"AVOIR\",\"_OTHER_\":\"FACTURE\"}") });
        // The prestation code, cut to 4 characters, is written only when MONTANT read as a number
        // is greater than 5; otherwise the field is left out entirely rather than padded, so
        // PREST2 at 4,25 gives D001  4,2520260205.
        var prestation = Field("Prestation", EType.String, "CODE PRESTATION", 4);
        (prestation.ComparisonFieldType, prestation.ComparisonField, prestation.ComparisonType, prestation.ComparisonValue) = (EType.Float, "MONTANT", FieldDescription.EComparisonType.Greater, "5");
        // Detail lines: D, the conditional prestation, QTE as 000 (2 gives 002), MONTANT
        // right-aligned in 6 as 0.00 (10,50 gives a space then 10,50) and DATE as yyyyMMdd.
        ws.WriteConfig("fields_detail.json", new[]
        {
            Field("Type", EType.Const, size: 1, output: "D"), prestation, Field("Quantite", EType.Int, "QTE", 3, "000"),
            Field("Montant", EType.Float, "MONTANT", 6, "0.00"), Field("Date", EType.Date, "DATE", 8, "yyyyMMdd"),
        });
        // mauvais.csv has two header columns but three values on its row, which the test expects
        // to fail with Wrong number of fields.
        var flow = FolderFlow(ws, new OrderFileProcessor { GroupBy = "NUM COMMANDE" }, "in",
            ("commandes.csv", "NUM COMMANDE;Zone privee CENTRE DE COUT;TYPE FACTURE;CODE PRESTATION;QTE;MONTANT;DATE|C1;CC 01;F;PREST1;2;10,50;03/02/2026|C1;CC 01;F;PREST2;1;4,25;05/02/2026|C2;Atelier;A;PREST3;1;7;01/03/2026|"),
            ("mauvais.csv", "NUM COMMANDE;TYPE FACTURE|C3;F;en trop|"));

        var rows = ws.Run(ws.NewSettings(flow), "commandes.csv", "mauvais.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "commandes.csv"));
        // A single VY_*.txt export holds both orders of commandes.csv and is read back in Latin-1.
        var text = File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(ws.Root, "out"), "VY_*.txt")), Encoding.Latin1);
        Assert.Equal(new[]
        {
            "LOT  ",
            "HC1  CC01 20   14,75030220262026-02-05", "H2FACTURE", "DPRES002 10,5020260203", "D001  4,2520260205",
            "HC2  AB12 5,5   7,00010320262026-03-01", "H2AVOIR  ", "DPRES001  7,0020260301",
        }, text);

        using var connection = new SQLiteConnection($"Data Source={ws.DbFile};Version=3;");
        connection.Open();
        using var cmd = new SQLiteCommand("SELECT OrderID, Detail, XMLContent FROM Orders ORDER BY OrderID", connection);
        using var reader = cmd.ExecuteReader();
        // The Detail JSON keeps the resolved CC and CC_TVA, Sum_, Min_ and Max_ aggregates per
        // column as text (10,50 is stored as 10,5), and the first line's own values such as CODE
        // PRESTATION.
        Assert.True(reader.Read());
        var detail = JObject.Parse((string)reader["Detail"]);
        Assert.Equal(("C1", "CC01", "20", "14,75", "4,25", "10,5", "03/02/2026", "05/02/2026", "PREST1"),
            ((string)reader["OrderID"], (string)detail["CC"], (string)detail["CC_TVA"], (string)detail["Sum_MONTANT"], (string)detail["Min_MONTANT"],
             (string)detail["Max_MONTANT"], (string)detail["Min_DATE"], (string)detail["Max_DATE"], (string)detail["CODE PRESTATION"]));
        XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        var invoice = XDocument.Parse((string)reader["XMLContent"]);
        Assert.Equal("CrossIndustryInvoice", invoice.Root.Name.LocalName);
        // The second child of the root is ExchangedDocument, whose first two children are the
        // invoice number and the type code, 380 for an invoice.
        Assert.Equal(new[] { "C1", "380" }, invoice.Root.Elements().ElementAt(1).Elements().Take(2).Select(e => e.Value));
        Assert.Equal("CC01", invoice.Descendants(ram + "BuyerReference").Single().Value);
        Assert.Equal(new[] { "PREST1", "PREST2" }, invoice.Descendants(ram + "SpecifiedTradeProduct").Select(e => e.Value));
        Assert.Equal("20.00", invoice.Descendants(ram + "RateApplicablePercent").First().Value);
        Assert.True(reader.Read());
        var creditNote = XDocument.Parse((string)reader["XMLContent"]);
        // C2 is an avoir (TYPE FACTURE A), so its type code is 381, and its TVA code 5,5 is
        // written as the rate 5.50.
        Assert.Equal(("C2", "381", "5.50"), ((string)reader["OrderID"], creditNote.Descendants(ram + "TypeCode").First().Value, creditNote.Descendants(ram + "RateApplicablePercent").First().Value));
        Assert.False(reader.Read());

        Assert.Equal("Failed", Workspace.Closing(rows, "mauvais.csv"));
        Assert.Contains(rows, r => r.FileName == "mauvais.csv" && r.Message.Contains("Wrong number of fields"));
        // The failed file stays in the source folder while commandes.csv has left it.
        Assert.Equal(new[] { "mauvais.csv" }, Directory.GetFiles(Path.Combine(ws.Root, "in")).Select(Path.GetFileName));
    }

    /// <summary>
    /// withFormula adds the GROUPE amount column and a Formula column whose {Transport} placeholder
    /// refers to the Transport column of the same row.
    /// </summary>
    private static FieldDescription[] RenveroFields(bool withFormula)
    {
        var fields = new List<FieldDescription>
        {
            Field("Commande", EType.String, "NUM COMMANDE"), Field("Emission", EType.Float, "MONTANT_FR_EMISSION"),
            Field("Transport", EType.Float, "MONTANT_TRANSPORT"), Field("Penalite", EType.Float, "MONTANT_PENALITE"),
        };
        if (withFormula)
            fields.AddRange(new[] { Field("Groupe", EType.Float, "MONTANT_GROUPE"), Field("Double", EType.Formula, output: "{Transport}*2") });
        return fields.ToArray();
    }

    [Fact]
    public void RenveroCsvSumsPerPrestationAppliesPenaltyAndWritesOneTablePerTab()
    {
        using var ws = new Workspace();
        ws.WriteConfig("fields_RenveroCSV.json", RenveroFields(false));
        ws.WriteConfig("prestations_RenveroCSV.json", Prestations);
        var processor = new RenveroCSVOrderFileProcessor { GroupBy = "NUM COMMANDE", Amount = "MONTANT", MinusAmount = "REMISE", Libelle = "LIBELLE", Separator = ";", Penalty = "PENALITE" };

        var rows = ws.Run(ws.NewSettings(FolderFlow(ws, processor, "in", ("commandes.csv", RenveroOrders))), "commandes.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "commandes.csv"));
        Assert.Equal("Commande;Transport;\r\nO2;12,5;\r\nCommande;Emission;Transport;Penalite;\r\nO1;0;15;70;\r\n",
            File.ReadAllText(Path.Combine(ws.Root, "out", "commandes.csv"), Encoding.Latin1));
    }

    [Fact]
    public void RenveroCsvQuotesValuesHoldingTheSeparatorOrAQuote()
    {
        using var ws = new Workspace();
        ws.WriteConfig("fields_RenveroCSV.json", new[] { Field("Commande", EType.String, "NUM COMMANDE"), Field("Libelle", EType.String, "LIBELLE"), Field("Transport", EType.Float, "MONTANT_TRANSPORT") });
        ws.WriteConfig("prestations_RenveroCSV.json", Prestations);
        var processor = new RenveroCSVOrderFileProcessor { GroupBy = "NUM COMMANDE", Amount = "MONTANT", MinusAmount = "REMISE", Libelle = "LIBELLE", Separator = ",", Penalty = "PENALITE" };

        var rows = ws.Run(ws.NewSettings(FolderFlow(ws, processor, "in", ("commandes.csv", "NUM COMMANDE;CODE PRESTATION;LIBELLE;MONTANT;REMISE|O2;TRANS;Port \"express\";12,5;|"))), "commandes.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "commandes.csv"));
        // With a comma as separator, a value holding a quote is quoted with its quotes doubled,
        // and 12,5 is quoted because its decimal comma is the separator; the input itself is still
        // read with semicolons.
        Assert.Equal("Commande,Libelle,Transport,\r\nO2,\"Port \"\"express\"\"\",\"12,5\",\r\n",
            File.ReadAllText(Path.Combine(ws.Root, "out", "commandes.csv"), Encoding.Latin1));
    }

    [Fact]
    public void RenveroXlsxWritesOneSheetPerTabWithTableTotalsAndFormulas()
    {
        using var ws = new Workspace();
        ws.WriteConfig("fields_RenveroXLSX.json", RenveroFields(true));
        ws.WriteConfig("prestations_RenveroXLSX.json", Prestations);
        var processor = new RenveroXLSXOrderFileProcessor { GroupBy = "NUM COMMANDE", Amount = "MONTANT", MinusAmount = "REMISE", Libelle = "LIBELLE", Penalty = "PENALITE" };

        var rows = ws.Run(ws.NewSettings(FolderFlow(ws, processor, "in", ("commandes.csv", RenveroOrders + "O3;GROUPE;Groupe;40;|O3;EMI01;Envoi;25;|"))), "commandes.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "commandes.csv"));
        using var workbook = new XLWorkbook(Path.Combine(ws.Root, "out", "commandes.xlsx"));
        // Tab 02_EMISSION is expected as the sheet EMISSION and the empty tab as OTHER.
        Assert.Equal(new[] { "EMISSION", "OTHER" }, workbook.Worksheets.Select(s => s.Name));
        var emission = workbook.Worksheet("EMISSION");
        var table = emission.Tables.Single();
        // Each table starts at G1 and shows a totals row.
        Assert.Equal("G1", table.RangeAddress.FirstAddress.ToString());
        Assert.True(table.ShowTotalsRow);
        Assert.Equal(new[] { "Commande", "Emission", "Transport", "Penalite", "Groupe", "Double" }, emission.Range("G1:L1").Cells().Select(c => c.GetString()));
        Assert.Equal(("O1", 0d, 15d, 70d), (emission.Cell("G2").GetString(), emission.Cell("H2").GetDouble(), emission.Cell("I2").GetDouble(), emission.Cell("J2").GetDouble()));
        // O3, with a GROUPE line of 40 and an emission line of 25, is expected on the EMISSION
        // sheet with 25 in K3, the Groupe column.
        Assert.Equal(("O3", 25d), (emission.Cell("G3").GetString(), emission.Cell("K3").GetDouble()));
        Assert.Equal("#,##0.00", emission.Cell("J2").Style.NumberFormat.Format);
        Assert.Equal("I2*2", emission.Cell("L2").FormulaA1);
        var other = workbook.Worksheet("OTHER");
        // The OTHER sheet drops Emission, Penalite and Groupe, which O2 has no values for, but
        // keeps the formula column.
        Assert.Equal(new[] { "Commande", "Transport", "Double" }, other.Range("G1:I1").Cells().Select(c => c.GetString()));
        Assert.Equal(12.5, other.Cell("H2").GetDouble());
        Assert.Equal("H2*2", other.Cell("I2").FormulaA1);
    }

    [Fact]
    public void RenveroXlsxFormulaReferringToColumnRKeepsItsA1Reference()
    {
        using var ws = new Workspace();
        // Ten constant columns put Transport in column R (the table starts in G), which R1C1 reads as a row.
        var fields = new List<FieldDescription> { Field("Commande", EType.String, "NUM COMMANDE") };
        fields.AddRange(Enumerable.Range(1, 10).Select(i => Field("Constante" + i, EType.Const, output: "x")));
        fields.AddRange(new[] { Field("Transport", EType.Float, "MONTANT_TRANSPORT"), Field("Double", EType.Formula, output: "{Transport}*2") });
        ws.WriteConfig("fields_RenveroXLSX.json", fields);
        ws.WriteConfig("prestations_RenveroXLSX.json", Prestations);
        var processor = new RenveroXLSXOrderFileProcessor { GroupBy = "NUM COMMANDE", Amount = "MONTANT", MinusAmount = "REMISE", Libelle = "LIBELLE", Penalty = "PENALITE" };

        var rows = ws.Run(ws.NewSettings(FolderFlow(ws, processor, "in", ("commandes.csv", "NUM COMMANDE;CODE PRESTATION;LIBELLE;MONTANT;REMISE|O2;TRANS;Port;12,5;|"))), "commandes.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "commandes.csv"));
        using var workbook = new XLWorkbook(Path.Combine(ws.Root, "out", "commandes.xlsx"));
        var other = workbook.Worksheet("OTHER");
        // Commande sits in G and Constante1 to Constante10 in H to Q, so Transport lands in R and
        // Double in S, and the formula must read the cell R2.
        Assert.Equal(("Transport", 12.5), (other.Cell("R1").GetString(), other.Cell("R2").GetDouble()));
        Assert.Equal("R2*2", other.Cell("S2").FormulaA1);
    }
}
