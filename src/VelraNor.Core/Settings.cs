/*
 * Holds the application settings as one JSON document and reads and writes it with embedded type
 * names, so members held under a base type come back as their concrete type. FlexibleTypeBinder
 * lets loading fall back to any loaded assembly when a recorded type can't be bound by its
 * assembly name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;

namespace VelraNor
{
    public class PrestationDescription
    {
        public String Field { get; set; }
        public String FieldValue { get; set; }
        public String TargetPrestation { get; set; }
        public String TargetTab { get; set; }
    }

    public class Settings
    {
        public String MillerExe { get; set; }

        public EmailManager EmailManager { get; set; }

        public DatabaseManager DatabaseManager { get; set; }

        public Dictionary<String, Flow> Flows { get; set; }
        public ObservableCollection<ConnexionProfile> ConnexionProfiles { get; set; }

        /// <summary>
        /// Every manager and collection starts non-null, so a fresh Settings can be used and saved
        /// at once.
        /// </summary>
        public Settings()
        {
            EmailManager = new EmailManager();
            DatabaseManager = new DatabaseManager();
            Flows = new Dictionary<String, Flow>();
            ConnexionProfiles = new ObservableCollection<ConnexionProfile>();
        }
    }

    /// <summary>
    /// When normal binding fails, looks the full type name up in each assembly loaded in the
    /// current domain; the first match wins, and the original exception is rethrown when none has
    /// the type.
    /// </summary>
    internal class FlexibleTypeBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            try
            {
                return base.BindToType(assemblyName, typeName);
            }
            catch (Exception)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = assembly.GetType(typeName);
                    if (type != null)
                        return type;
                }
                throw; // Re-throw the original exception if the type isn't found
            }
        }
    }

    public static class SettingsStore
    {
        public static Settings Load()
        {
            // A missing settings file returns null rather than defaults, so callers must handle
            // null.
            if (!File.Exists(Paths.SettingsFilePath))
            {
                return null;
            }

            var jsonText = File.ReadAllText(Paths.SettingsFilePath);
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new FlexibleTypeBinder()
            };

            // Auto type handling reads the $type entries that Save writes for values whose runtime
            // type differs from their declared type.
            return JsonConvert.DeserializeObject<Settings>(jsonText, settings);
        }

        public static void Save(Settings settings)
        {
            // Creates the base directory if needed so a first save can write the file; an existing
            // file is overwritten.
            Directory.CreateDirectory(Paths.BaseDirectory);

            var jsonSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented
            };

            using (var writer = new StreamWriter(Paths.SettingsFilePath))
            {
                writer.Write(JsonConvert.SerializeObject(settings, jsonSettings));
            }
        }
    }
}
