/*
 * Construit la facture Factur-X (profil Basic) d'une commande à partir de ses lignes, telles que
 * OrderFileProcessor les a lues. Colonne lue -> champ de la facture :
 *   id de la commande (valeur de la colonne GroupBy, donné au constructeur) -> numéro de facture
 *   "TYPE FACTURE" : "A" -> avoir (381), toute autre valeur -> facture (380)
 *   "CC" (centre de coût résolu) -> référence acheteur (BuyerReference)
 *   "CC_TVA" -> taux de TVA de chaque ligne (0 s'il n'est pas un nombre)
 *   "CODE PRESTATION" -> libellé de la ligne de facture ; une ligne de facture par ligne de commande
 * Date de facture : date du traitement. Aucune colonne nommée par le programme ne porte le montant
 * d'une ligne : chaque ligne est facturée en quantité 1 au prix net 0.
 * Une colonne absente est lue comme une valeur vide.
 */
using System;
using System.Collections.Generic;
using s2industries.ZUGFeRD;

namespace VelraNor
{
    public class FacturXBuilderZugferd
    {
        private string OrderId { get; set; }

        public FacturXBuilderZugferd(string orderId)
        {
            OrderId = orderId;
        }

        public InvoiceDescriptor BuildInvoice(List<Dictionary<String, String>> orderLines)
        {
            var invoice = new InvoiceDescriptor
            {
                InvoiceNo = OrderId,
                InvoiceDate = DateTime.Today,
            };
            if (orderLines.Count > 0)
            {
                invoice.Type = getValue(orderLines[0], "TYPE FACTURE").Trim() == "A" ? InvoiceType.CreditNote : InvoiceType.Invoice;
                invoice.BuyerReference = getValue(orderLines[0], "CC").Trim();
            }
            foreach (var line in orderLines)
            {
                decimal.TryParse(getValue(line, "CC_TVA"), out decimal taxPercent);
                invoice.AddTradeLineItem(getValue(line, "CODE PRESTATION").Trim(), 1, 0, taxPercent);
            }
            return invoice;
        }

        private static string getValue(Dictionary<String, String> line, string column)
        {
            return line.TryGetValue(column, out string value) && value != null ? value : "";
        }
    }
}
