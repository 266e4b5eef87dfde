// Stand-in du chargeur de mods BepInEx (BepInEx, BepInEx.Logging, BepInEx.Configuration) : le plug-in,
// son journal écrit sur la console et son fichier de réglages <ConfigPath>/<GUID>.cfg, relu au départ
// et réécrit à chaque réglage lié ou changé.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        // Donné par l'hôte : le dossier des .cfg.
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _chemin;
        // section → clé → valeur écrite, dans l'ordre du fichier ; les réglages pas encore liés sont gardés.
        private readonly Dictionary<string, Dictionary<string, string>> _valeurs = [];
        private readonly Dictionary<string, string> _descriptions = [];

        public ConfigFile(string chemin)
        {
            _chemin = chemin;
            if (!File.Exists(chemin)) return;
            string section = "";
            foreach (string brute in File.ReadAllLines(chemin))
            {
                string l = brute.Trim();
                int egal = l.IndexOf('=');
                if (l.StartsWith('[') && l.EndsWith(']')) section = l[1..^1];
                else if (!l.StartsWith('#') && egal > 0) Section(section)[l[..egal].Trim()] = l[(egal + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each Bind builds a new entry, so binding the same section and key twice gives two
            // entries that do not share a value. BepInEx returns the entry already bound for that
            // key.
            var entree = new ConfigEntry<T>(this, section, key) { valeur = defaultValue };
            if (Section(section).TryGetValue(key, out string texte))
            {
                try { entree.valeur = (T)Convert.ChangeType(texte, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _descriptions[section + "." + key] = description;
            Ecrire(section, key, entree.Value);
            return entree;
        }

        internal void Ecrire(string section, string key, object valeur)
        {
            Section(section)[key] = valeur is bool b ? (b ? "true" : "false") : Convert.ToString(valeur, CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            foreach (var (nom, cles) in _valeurs)
            {
                sb.Append('[').Append(nom).Append("]\n\n");
                foreach (var (cle, texte) in cles)
                {
                    // Only the description line is written here. BepInEx's own file also notes
                    // each setting's type and default value.
                    if (_descriptions.TryGetValue(nom + "." + cle, out string description)) sb.Append("## ").Append(description).Append('\n');
                    sb.Append(cle).Append(" = ").Append(texte).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_chemin));
            File.WriteAllText(_chemin, sb.ToString());
        }

        private Dictionary<string, string> Section(string nom) =>
            _valeurs.TryGetValue(nom, out var cles) ? cles : _valeurs[nom] = [];
    }

    public class ConfigEntry<T>(ConfigFile file, string section, string key)
    {
        internal T valeur;

        public T Value
        {
            get => valeur;
            set { valeur = value; file.Ecrire(section, key, value); }
        }
    }
}
