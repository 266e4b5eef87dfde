// J1 (démarrage), J2 (chargement des sons), J3 (détection des monstres).
using System.IO;
using System.Linq;
using GoofySounds;
using HarmonyLib;
using Xunit;

public class DemarrageTests
{
    [Fact]
    public void LeDemarrageLieLesReglagesCreeLesDossiersAjouteLeMenuEtPatche()
    {
        // Starts with ModeVue off and no sound file, so only the config, the created folders, the
        // menu and the patches are checked.
        Jeu.Preparer(false);
        string cfg = File.ReadAllText(Path.Combine(Jeu.Dossier, "GoofySounds.cfg"));
        Assert.Contains("ModeVue = false", cfg);
        Assert.Contains("[Rodeur]", cfg);
        Assert.True(File.Exists(Path.Combine(Jeu.Sons, "LISEZ-MOI.txt")));
        Assert.True(Directory.Exists(Path.Combine(Jeu.Sons, CustomSounds.DossierTous)));
        Jeu.Jouer("echap");
        Assert.Contains("[GoofySounds]", Jeu.Partie.Page());
        // Counts every method patched in the whole process, so exactly three are expected overall.
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void LeChargementCompteLesSonsLesDossiersEtLesErreurs()
    {
        // The two half-second wavs load into two folders. The text file casse.wav and the empty
        // vide.ogg fail to decode, giving two errors. perdu.wav sits at the root of Sons and
        // counts as neither.
        string journal = Jeu.Journal(() => Jeu.Preparer(false, "_TousLesMonstres/a.wav", "Rodeur/soundRoar/b.wav",
            "_TousLesMonstres/casse.wav|pas un son", "_TousLesMonstres/vide.ogg|", "perdu.wav"));
        Assert.Equal("2 son(s) chargé(s) dans 2 dossier(s), 2 erreur(s)", CustomSounds.Status);
        Assert.Contains("Sons perso : " + CustomSounds.Status, journal);
        // The generated wav holds 4000 one-byte mono samples at 8000 Hz, so its length is 4000 /
        // 8000 = 0.5 s.
        Assert.Equal(0.5f, CustomSounds.GetClips("Rodeur/soundRoar").Single().length, 3);
    }

    [Fact]
    public void UnNiveauCreeLesDossiersDesMonstresEtUnMonstreQuiApparaitEstSuivi()
    {
        Jeu.Preparer(false, "_TousLesMonstres/a.wav");
        Assert.Contains("soundStare", File.ReadAllText(Path.Combine(Jeu.Sons, "Oeil", "_sons_disponibles.txt")));
        Assert.Contains("soundSpew", File.ReadAllText(Path.Combine(Jeu.Sons, "Bouche", "_sons_disponibles.txt")));
        // Intersect keeps the order of MonsterNames, so this also expects those three names in
        // alphabetical order.
        Assert.Equal(["Bouche", "Oeil", "Rodeur"], CustomSounds.MonsterNames().Intersect(["Bouche", "Oeil", "Rodeur"]));
        Assert.Contains("joue: a | volume 1.00 | portée 30 m | sur Rodeur", Jeu.Jouer("apparait Rodeur", "son Rodeur soundRoar"));
        Jeu.Jouer("apparait Bouche");
        Assert.True(Directory.Exists(Path.Combine(Jeu.Sons, "Bouche", "_possession")));
    }
}
