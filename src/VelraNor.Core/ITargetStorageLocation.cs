using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelraNor
{
    /// <summary>
    /// Vous permet de créer une classe pour traiter un fichier les différentes classes héritent de cette interface
    /// </summary>
    public interface ITargetStorageLocation
    {
        /// <summary>
        /// Emplacement du fichier dans lequel enregistrer
        /// </summary>
        public Task<bool> putFile(string localFullPathName, string fileName, List<LogEntry> log, DatabaseManager dbm);
    }
}
