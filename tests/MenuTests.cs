// J8 (page GoofySounds), J9 (pages des monstres), J10 (texte à l'écran).
using System.IO;
using System.Linq;
using GoofySounds;
using UnityEngine;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// Reads the saved config file, so each assertion checks that a menu change reached the disk.
    /// </summary>
    private static string Cfg() => File.ReadAllText(Path.Combine(Jeu.Dossier, "GoofySounds.cfg"));

    [Fact]
    public void LaPageGoofySoundsChangeLesReglagesRechargeOuvreEtTeste()
    {
        Jeu.Preparer(false);
        Jeu.Jouer("menu", "clic GoofySounds", "clic Tester un son au hasard");
        Assert.Contains("  Aucun son chargé : ajoute des fichiers puis recharge !", Jeu.Partie.Page());
        // Volume 250 is stored as 200, as checked below, so the slider stops at 200 percent.
        Jeu.Jouer("bascule Sons perso OFF", "curseur Volume 250", "curseur Portée 12");
        Assert.Contains("SonsActifs = false", Cfg());
        Assert.Contains("VolumePourcent = 200", Cfg());
        Assert.Contains("PorteeSons = 12", Cfg());
        // The file is written after Preparer, so it only counts once Recharger les sons reloads
        // the sounds.
        Jeu.Wav(Path.Combine(Jeu.Sons, "Rodeur", "m1.wav"), 0.5f);
        Jeu.Jouer("clic Recharger les sons");
        Assert.Contains("  1 son(s) chargé(s) dans 1 dossier(s)", Jeu.Partie.Page());
        Assert.Contains("joue: m1 | volume 1.00 | portée 12 m | sur BepInEx_Manager", Jeu.Jouer("clic Tester un son au hasard"));
        Assert.Contains("ouvre: file:///", Jeu.Journal(() => Jeu.Jouer("clic Ouvrir le dossier des sons")));
        Jeu.Jouer("clic Retour");
        Assert.StartsWith("page Menu principal", Jeu.Partie.Page());
    }

    [Fact]
    public void LesPagesDesMonstresMontrentEtGardentLeursReglages()
    {
        // Rodeur has one clip at its root and one under soundRoar, which gives the (2) on its
        // button.
        Jeu.Preparer(false, "Rodeur/m1.wav", "Rodeur/soundRoar/r1.wav");
        MonsterSettings.Get("Oeil").Actif.Value = false;
        Jeu.Jouer("menu", "clic GoofySounds", "clic Réglages par monstre >");
        Assert.Contains("  [Rodeur (2)]", Jeu.Partie.Page());
        Assert.Contains("  [Oeil OFF]", Jeu.Partie.Page());
        Jeu.Jouer("clic Rodeur", "curseur Chance 40", "curseur Portée 0", "bascule Sons perso OFF", "clic Tester un de ses sons");
        // Expects Actif before Chance inside the [Rodeur] section, each with its own description
        // line.
        Assert.Contains("[Rodeur]\n\n## Sons perso pour ce monstre\nActif = false\n\n## Chance (en %) qu'un son perso soit joué\nChance = 40", Cfg());
        // Either clip is accepted, since the test does not fix which of the monster's sounds
        // plays.
        Assert.Matches("  Lecture : (m1|r1)", Jeu.Partie.Page());
        Jeu.Jouer("clic Retour", "clic Bouche", "clic Tester un de ses sons");
        Assert.Contains("  Aucun son perso pour ce monstre", Jeu.Partie.Page());
    }

    [Fact]
    public void LeTexteALEcranMontreLeSonPersoTantQuIlJoue()
    {
        Jeu.Preparer(false, "Rodeur/m1.wav");
        Jeu.Jouer("menu", "clic GoofySounds", "bascule Texte à l'écran ON", "apparait Rodeur", "son Rodeur soundRoar");
        Assert.Equal("m1", Moteur.Ecran);
        // The clip lasts half a second, so after one second it has ended and the on-screen text is
        // cleared.
        Jeu.Jouer("attendre 1");
        Assert.Equal("", Moteur.Ecran);
    }
}
