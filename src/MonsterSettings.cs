using System.Collections.Generic;
using BepInEx.Configuration;

namespace GoofySounds;

// Les réglages d'un monstre, gardés dans le .cfg dans une section à son nom.
internal class MonsterSettings
{
    private static readonly Dictionary<string, MonsterSettings> Tous = [];

    public ConfigEntry<bool> Actif, InclurePas;
    public ConfigEntry<int> Chance, Volume, Portee;

    // Lie les réglages du monstre la première fois, puis rend toujours les mêmes.
    public static MonsterSettings Get(string monstre)
    {
        if (Tous.TryGetValue(monstre, out var reglages)) return reglages;
        var config = Plugin.Instance.Config;
        return Tous[monstre] = new MonsterSettings
        {
            Actif = config.Bind(monstre, "Actif", true, "Sons perso pour ce monstre"),
            Chance = config.Bind(monstre, "Chance", 100, "Chance (en %) qu'un son perso soit joué"),
            Volume = config.Bind(monstre, "Volume", 100, "Volume de ses sons, en %"),
            Portee = config.Bind(monstre, "Portee", 0, "Distance d'écoute en mètres (0 = portée générale)"),
            InclurePas = config.Bind(monstre, "InclurePas", false, "Remplace aussi les sons de MotsIgnores par ceux du dossier du monstre")
        };
    }
}
