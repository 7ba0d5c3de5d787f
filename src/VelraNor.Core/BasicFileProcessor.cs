using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace VelraNor
{
    /// <summary>
    /// Traitement de base : le fichier source est recopié tel quel, octet pour octet, vers la cible
    /// </summary>
    public class BasicFileProcessor : IStreamProcessor
    {
        /// <summary>
        /// Extension du fichier produit ; null conserve l'extension du fichier d'origine
        /// </summary>
        public virtual string FileExtension { get => null; }

        public BasicFileProcessor()
        {
        }

        public virtual async Task<bool> processStream(StreamReader reader, StreamWriter writer, List<LogEntry> log, DatabaseManager dbm)
        {
            await reader.BaseStream.CopyToAsync(writer.BaseStream);
            return true;
        }

        public virtual string getFileName(string originalFileName)
        {
            return FileExtension == null ? originalFileName : Path.ChangeExtension(originalFileName, FileExtension);
        }

        public virtual Encoding getEncoding()
        {
            return Encoding.Latin1;
        }
    }
}
