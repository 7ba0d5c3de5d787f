using System.Collections.ObjectModel;

namespace VelraNor
{
    public interface IStorageLocation
    {
        /// <summary>
        /// Crée le lien entre l'espace de stockage et le profil de connexion
        /// </summary>
        public bool setConnexionProfile(ObservableCollection<ConnexionProfile> iConnexionProfiles);
    }
}
