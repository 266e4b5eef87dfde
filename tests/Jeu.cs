// Le jeu de l'exemple, partagé par tous les tests : le plug-in n'est démarré qu'une fois, comme dans le jeu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GoofySounds;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Jeu
{
    public static readonly string Dossier = Path.Combine(Path.GetTempPath(), "goofy-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Sons = Path.Combine(Dossier, "GoofySounds", "Sons");
    private static Partie _partie;

    public static Partie Partie => _partie ??= new Partie(Dossier);

    // Joue les commandes et rend les sons qui jouent après la dernière.
    public static List<string> Jouer(params string[] commandes)
    {
        foreach (string c in commandes) Partie.Executer(c);
        return Partie.SonsEnCours().ToList();
    }

    // Ce que le plug-in écrit pendant l'action.
    public static string Journal(Action action)
    {
        var avant = Console.Out;
        var texte = new StringWriter();
        Console.SetOut(texte);
        try { action(); } finally { Console.SetOut(avant); }
        return texte.ToString();
    }

    // Un état connu : réglages par défaut, seuls ces fichiers dans Sons/ (« chemin|contenu » pour un
    // fichier texte, sinon un .wav d'une demi-seconde), sons rechargés, nouveau niveau sans son en cours.
    public static void Preparer(bool modeVue, params string[] fichiers)
    {
        _ = Partie;
        foreach (string f in Directory.GetFiles(Sons, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("LISEZ-MOI.txt") && !f.EndsWith("_sons_disponibles.txt")))
            File.Delete(f);
        foreach (string f in fichiers)
        {
            string[] parties = f.Split('|');
            string chemin = Path.Combine(Sons, parties[0]);
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            if (parties.Length > 1) File.WriteAllText(chemin, parties[1]);
            else Wav(chemin, 0.5f);
        }
        (Plugin.SonsActifs.Value, Plugin.VolumePourcent.Value, Plugin.PorteeSons.Value, Plugin.AfficherTexte.Value) = (true, 100, 30, false);
        (Plugin.DebugSons.Value, Plugin.MotsAttaque.Value, Plugin.MotsIgnores.Value) = (false, "attack", "footstep");
        ((ConfigEntry<bool>)typeof(Plugin).GetField("_modeVue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Value = modeVue;
        foreach (string monstre in new[] { "Rodeur", "Oeil", "Bouche" })
        {
            var r = MonsterSettings.Get(monstre);
            (r.Actif.Value, r.Chance.Value, r.Volume.Value, r.Portee.Value, r.InclurePas.Value) = (true, 100, 100, 0, false);
        }
        Plugin.Instance.StartCoroutine(CustomSounds.ReloadAll());
        Jouer("niveau", "attendre 5");
    }

    public static void Wav(string chemin, float secondes)
    {
        int n = (int)(8000 * secondes);
        using var w = new BinaryWriter(File.Create(chemin));
        w.Write("RIFF"u8); w.Write(36 + n); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
        w.Write("data"u8); w.Write(n); w.Write(new byte[n]);
    }
}
