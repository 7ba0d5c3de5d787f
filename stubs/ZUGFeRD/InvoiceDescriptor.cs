// Stand-in for the s2industries.ZUGFeRD library (NuGet package ZUGFeRD-csharp, not served here).
// It holds only what VelraNor calls: an invoice descriptor filled by FacturXBuilderZugferd and
// Save(stream, ZUGFeRDVersion.Version23, Profile.Basic), which writes a Cross Industry Invoice
// (rsm:CrossIndustryInvoice) XML for the Factur-X / ZUGFeRD 2.3 Basic profile, totals computed
// from the line items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace s2industries.ZUGFeRD
{
    /// <summary>
    /// This stub declares only Version23, while the library's ZUGFeRDVersion also offers earlier
    /// versions such as Version1 and Version20.
    /// </summary>
    public enum ZUGFeRDVersion
    {
        Version23,
    }

    /// <summary>
    /// Only Basic is declared here, while the library's Profile also offers Minimum, Comfort,
    /// Extended and XRechnung among others.
    /// </summary>
    public enum Profile
    {
        Basic,
    }

    /// <summary>
    /// Only the two codes the builder uses are declared, while the library's InvoiceType holds many
    /// more document type codes.
    /// </summary>
    public enum InvoiceType
    {
        Invoice = 380,
        CreditNote = 381,
    }

    public class TradeLineItem
    {
        public string Name { get; set; }
        public decimal BilledQuantity { get; set; }
        public decimal NetUnitPrice { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal LineTotal => Math.Round(BilledQuantity * NetUnitPrice, 2);
    }

    public class InvoiceDescriptor
    {
        private const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        private const string BasicGuideline = "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic";

        public string InvoiceNo { get; set; }
        public DateTime InvoiceDate { get; set; }
        public InvoiceType Type { get; set; } = InvoiceType.Invoice;
        public string Currency { get; set; } = "EUR";
        public string BuyerReference { get; set; }
        public List<TradeLineItem> TradeLineItems { get; } = new List<TradeLineItem>();

        public TradeLineItem AddTradeLineItem(string name, decimal billedQuantity, decimal netUnitPrice, decimal taxPercent)
        {
            var item = new TradeLineItem { Name = name, BilledQuantity = billedQuantity, NetUnitPrice = netUnitPrice, TaxPercent = taxPercent };
            TradeLineItems.Add(item);
            return item;
        }

        /// <summary>
        /// This stub ignores both the version and the profile argument and always writes the Basic
        /// guideline identifier with empty seller, buyer and delivery blocks, whereas the library
        /// writes the XML for the version and profile it is given.
        /// </summary>
        public void Save(Stream stream, ZUGFeRDVersion version, Profile profile)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
            using (var w = XmlWriter.Create(stream, settings))
            {
                w.WriteStartElement("rsm", "CrossIndustryInvoice", Rsm);
                w.WriteAttributeString("xmlns", "ram", null, Ram);
                w.WriteAttributeString("xmlns", "udt", null, Udt);

                w.WriteStartElement("rsm", "ExchangedDocumentContext", Rsm);
                w.WriteStartElement("ram", "GuidelineSpecifiedDocumentContextParameter", Ram);
                w.WriteElementString("ram", "ID", Ram, BasicGuideline);
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteStartElement("rsm", "ExchangedDocument", Rsm);
                w.WriteElementString("ram", "ID", Ram, InvoiceNo);
                w.WriteElementString("ram", "TypeCode", Ram, ((int)Type).ToString(CultureInfo.InvariantCulture));
                w.WriteStartElement("ram", "IssueDateTime", Ram);
                w.WriteStartElement("udt", "DateTimeString", Udt);
                w.WriteAttributeString("format", "102");
                w.WriteString(InvoiceDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteStartElement("rsm", "SupplyChainTradeTransaction", Rsm);
                int lineId = 0;
                foreach (var item in TradeLineItems)
                {
                    w.WriteStartElement("ram", "IncludedSupplyChainTradeLineItem", Ram);
                    w.WriteStartElement("ram", "AssociatedDocumentLineDocument", Ram);
                    w.WriteElementString("ram", "LineID", Ram, (++lineId).ToString(CultureInfo.InvariantCulture));
                    w.WriteEndElement();
                    w.WriteStartElement("ram", "SpecifiedTradeProduct", Ram);
                    w.WriteElementString("ram", "Name", Ram, item.Name ?? "");
                    w.WriteEndElement();
                    w.WriteStartElement("ram", "SpecifiedLineTradeAgreement", Ram);
                    w.WriteStartElement("ram", "NetPriceProductTradePrice", Ram);
                    w.WriteElementString("ram", "ChargeAmount", Ram, Amount(item.NetUnitPrice));
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteStartElement("ram", "SpecifiedLineTradeDelivery", Ram);
                    w.WriteStartElement("ram", "BilledQuantity", Ram);
                    w.WriteAttributeString("unitCode", "C62");
                    w.WriteString(item.BilledQuantity.ToString("0.0000", CultureInfo.InvariantCulture));
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteStartElement("ram", "SpecifiedLineTradeSettlement", Ram);
                    WriteTax(w, null, null, item.TaxPercent);
                    w.WriteStartElement("ram", "SpecifiedTradeSettlementLineMonetarySummation", Ram);
                    w.WriteElementString("ram", "LineTotalAmount", Ram, Amount(item.LineTotal));
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();
                }

                w.WriteStartElement("ram", "ApplicableHeaderTradeAgreement", Ram);
                if (!string.IsNullOrEmpty(BuyerReference))
                    w.WriteElementString("ram", "BuyerReference", Ram, BuyerReference);
                w.WriteElementString("ram", "SellerTradeParty", Ram, "");
                w.WriteElementString("ram", "BuyerTradeParty", Ram, "");
                w.WriteEndElement();
                w.WriteElementString("ram", "ApplicableHeaderTradeDelivery", Ram, "");

                w.WriteStartElement("ram", "ApplicableHeaderTradeSettlement", Ram);
                w.WriteElementString("ram", "InvoiceCurrencyCode", Ram, Currency);
                decimal lineTotal = 0, taxTotal = 0;
                foreach (var group in TradeLineItems.GroupBy(i => i.TaxPercent))
                {
                    decimal basis = group.Sum(i => i.LineTotal);
                    decimal tax = Math.Round(basis * group.Key / 100, 2, MidpointRounding.AwayFromZero);
                    WriteTax(w, tax, basis, group.Key);
                    lineTotal += basis;
                    taxTotal += tax;
                }
                w.WriteStartElement("ram", "SpecifiedTradeSettlementHeaderMonetarySummation", Ram);
                w.WriteElementString("ram", "LineTotalAmount", Ram, Amount(lineTotal));
                w.WriteElementString("ram", "TaxBasisTotalAmount", Ram, Amount(lineTotal));
                w.WriteStartElement("ram", "TaxTotalAmount", Ram);
                w.WriteAttributeString("currencyID", Currency);
                w.WriteString(Amount(taxTotal));
                w.WriteEndElement();
                w.WriteElementString("ram", "GrandTotalAmount", Ram, Amount(lineTotal + taxTotal));
                w.WriteElementString("ram", "DuePayableAmount", Ram, Amount(lineTotal + taxTotal));
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteEndElement();
                w.WriteEndElement();
            }
        }

        // Line taxes carry no amounts; header taxes carry the calculated and basis amounts.
        private static void WriteTax(XmlWriter w, decimal? calculated, decimal? basis, decimal percent)
        {
            w.WriteStartElement("ram", "ApplicableTradeTax", Ram);
            if (calculated.HasValue)
                w.WriteElementString("ram", "CalculatedAmount", Ram, Amount(calculated.Value));
            w.WriteElementString("ram", "TypeCode", Ram, "VAT");
            if (basis.HasValue)
                w.WriteElementString("ram", "BasisAmount", Ram, Amount(basis.Value));
            w.WriteElementString("ram", "CategoryCode", Ram, percent == 0 ? "Z" : "S");
            w.WriteElementString("ram", "RateApplicablePercent", Ram, percent.ToString("0.00", CultureInfo.InvariantCulture));
            w.WriteEndElement();
        }

        private static string Amount(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
