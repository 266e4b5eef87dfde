using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GoofySounds;

// Le plug-in chargé par BepInEx : il lie les réglages généraux du .cfg, puis démarre tout le reste.
[BepInPlugin("GoofySounds", "GoofySounds", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> SonsActifs, AfficherTexte, DebugSons;
    internal static ConfigEntry<int> VolumePourcent, PorteeSons;
    internal static ConfigEntry<string> MotsAttaque, MotsIgnores;
    private static ConfigEntry<bool> _modeVue;

    // Mode vue : les monstres jouent leurs sons quand ils te voient ou attaquent, au lieu de
    // remplacer ceux du jeu. Réglé seulement dans le .cfg.
    internal static bool ModeVue => _modeVue.Value;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        const string section = "Général";
        SonsActifs = Config.Bind(section, "SonsActifs", true, "Active les sons perso");
        VolumePourcent = Config.Bind(section, "VolumePourcent", 100, "Volume de tes sons, en % (0 à 200)");
        PorteeSons = Config.Bind(section, "PorteeSons", 30, "Distance d'écoute de tes sons, en mètres");
        AfficherTexte = Config.Bind(section, "AfficherTexte", false, "Affiche à l'écran le nom du son perso qui joue");
        DebugSons = Config.Bind(section, "DebugSons", false, "Écrit dans le journal les sons du jeu entendus (mode vue) et la musique des monstres");
        MotsAttaque = Config.Bind(section, "MotsAttaque", "attack", "Mots (séparés par des virgules) des sons du jeu qui sont des attaques");
        MotsIgnores = Config.Bind(section, "MotsIgnores", "footstep", "Mots des sons du jeu que seul leur sous-dossier remplace (sauf InclurePas)");
        _modeVue = Config.Bind(section, "ModeVue", true, "true : le monstre joue ses sons quand il te repère ; false : ses sons du jeu sont remplacés");

        CustomSounds.Init();
        ModMenu.Init();
        new Harmony("GoofySounds").PatchAll(typeof(Plugin).Assembly);
        StartCoroutine(CustomSounds.ReloadAll());
    }

    private void Update()
    {
        EnemyMusic.Update();
        SightSounds.Update();
    }

    // Texte à l'écran : le nom du son perso en cours.
    private void OnGUI()
    {
        string texte = SoundController.TexteEnCours;
        if (AfficherTexte.Value && texte != null) GUI.Label(new Rect(20f, 20f, 600f, 30f), texte);
    }
}
