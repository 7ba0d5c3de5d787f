using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading.Tasks;

namespace VelraNor
{
    public interface IStreamProcessor
    {
        public Task<bool> processStream(StreamReader source, StreamWriter target, List<LogEntry> log, DatabaseManager dbm);

        public string FileExtension { get; }

        /// <summary>
        /// Calcul du nouveau nom de fichier en fonction du node du modèle
        /// </summary>
        public string getFileName(string originalFileName);
       
        public Encoding getEncoding();
    }
}
