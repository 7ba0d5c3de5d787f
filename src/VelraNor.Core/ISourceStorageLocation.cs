using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace VelraNor
{
    /// <summary>
    /// Vous permet de créer une classe pour la recherche des fichiers à traiter situés sur un espace de stockage source
    /// </summary>

    public interface ISourceStorageLocation
    {
        /// <summary>
        /// Méthode de surveillance de la cible pour la présence de fichiers
        /// </summary>
        public bool StartWatching();

        /// <summary>
        /// Traitement lors de la fin ou du redémarrage des fichiers
        /// </summary>
        public bool StopWatching();

        /// <summary>
        /// Evenement déclenché lors de détection d'un nouveau fichier
        /// </summary>
        event NewFileDetectedEventHandler NewFileDetected;

        /// <summary>
        /// Délégué d'association d'un traitement à un évènement sur l'emplacement source
        /// </summary>
        public delegate void NewFileDetectedEventHandler(object sender, NewFileDetectedEventArgs fileEA);

        public class NewFileDetectedEventArgs : EventArgs
        {
            
        }

        /// <summary>
        /// retourne la liste des fichiers situés sur l'emplacement source
        /// </summary>
        /// <param name="filter">filtre de sélection</param>
        /// <returns>la liste des fichiers retournés par le filtre</returns>
        public Task<List<string>> getContent(string filter = null);

        /// <summary>
        /// Chemin et nom du fichier source
        /// </summary>
        /// <param name="fileName">fichier source</param>
        /// <returns>Retourne le Chemin + Nom du fichier source récupéré en local pour traitement</returns>
        public Task<string> getSourceFullLocalPath(string fileName, List<LogEntry> log);

        /// <summary>
        /// Chemin et nom du fichier source dont le traitement est en cours
        /// </summary>
        public Task<bool> putTreatedFile(string localFullPathName, string fileName, List<LogEntry> log);

        public Task<bool> moveToBackupFile(string localFullPathName, string fileName, List<LogEntry> log);

        public Task<bool> deleteSourceFile(string fileName, List<LogEntry> log);
    }
}
