/*
 * Uploads an invoice file to the FTP target under a folder and name derived from the stored order
 * data. putFile takes the order id from the incoming file name, loads the order's JSON from the
 * database and builds a new name and a year/month/subfolder path from its fields. It then hands
 * the transfer to the base class's four-argument putFile and records the remote path only when
 * that succeeds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VelraNor
{
    public class OrderFtpStorageLocation : FtpStorageLocation
    {

        /// <summary>
        /// Order key whose value names the subfolder and starts the new file name.
        /// </summary>
        public string SubFolderField { get; set; }
        public string SubFolderDateField { get; set; }

        public OrderFtpStorageLocation() :
            base()
        {

        }

        /// <summary>
        /// Replaces each character the platform treats as invalid in file or path names with a
        /// dash; the slash is among them, so a value cannot add directory levels.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            Regex regex = new Regex($"[{Regex.Escape(invalidChars)}]");
            return regex.Replace(fileName, "-");
        }

        public async override Task<bool> putFile(string localFullPathName, string fileName, List<LogEntry> log, DatabaseManager dbm)
        {
            // Custome Where is file going to
            var lFileInfos = Path.GetFileNameWithoutExtension(fileName).Split("_");
            if (lFileInfos.Length < 2)
                throw new Exception("can't read the order id from file name");
            var orderID = lFileInfos[1];
            if (orderID == "")
                throw new Exception("Can't get orderID from filename");

            String lTargetFolder = TargetFolder;
            var lOrderData = dbm.GetOrder(orderID);
            if (lOrderData == "") throw new Exception("Can't find order in processed orders");
            var lOrderDict = JsonConvert.DeserializeObject<Dictionary<String, String>>(lOrderData);
            if (lOrderDict == null) throw new Exception("Can't DeserializeObject " + orderID);


            DateTime lDate;
            if (!DateTime.TryParse(lOrderDict[SubFolderDateField], out lDate))
                throw new Exception("Error converting value " + lOrderDict[SubFolderDateField]);

            // Only the first 15 characters of the subfolder value start the name, while the folder
            // keeps the full value. DUPONT JEAN, USAGER, type F, order 12345 and a .pdf file give
            // DUPONT-JEAN_FACT_USA_, the date as ddMMyyyy, then _12345_F.pdf.
            var lNewFileName = lOrderDict[SubFolderField].Substring(0, Math.Min(lOrderDict[SubFolderField].Length, 15)).Replace(" ", "-")
                + "_FACT_" + (lOrderDict["Zone privee FONCTION"] == "USAGER" ? "USA" : "DEP") + "_" + lDate.ToString("ddMMyyyy")
                + "_" + orderID + "_" + (lOrderDict["TYPE FACTURE"] == "A" ? "A" : "F")
                + Path.GetExtension(fileName);
            lNewFileName = SanitizeFileName(lNewFileName);

            if (lOrderDict[SubFolderField] == "")
                throw new Exception(SubFolderField + " is empty");
            // Remote paths are joined with forward slashes as TargetFolder/yyyy/MM/subfolder.
            lTargetFolder = lTargetFolder + "/" + lDate.ToString("yyyy") + "/" + lDate.ToString("MM") + "/" + SanitizeFileName(lOrderDict[SubFolderField].Replace(" ", "-"));

            var res = await putFile(localFullPathName, lNewFileName, lTargetFolder, log);
            if (res)
                dbm.UpdateOrderWithPDFInfo(orderID, DateTime.Now, lTargetFolder + "/" + lNewFileName);
            return res;
        }
    }
}
