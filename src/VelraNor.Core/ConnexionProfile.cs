namespace VelraNor
{
    /// <summary>
    /// Profil de connexion à un serveur distant, retrouvé par son nom (ProfileName) depuis un emplacement de stockage
    /// </summary>
    public class ConnexionProfile
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public EType Type { get; set; }

        public enum EType
        {
            FTP,
            sFTP,
        }
    }
}
