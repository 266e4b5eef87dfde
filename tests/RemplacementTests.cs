// J4 (remplacement des sons, ModeVue off) et J7 (musique des monstres), puis les règles du remplacement.
using System.Linq;
using GoofySounds;
using Xunit;

public class RemplacementTests
{
    [Fact]
    public void UnSonDuMonstreEstRemplaceSuitLeMonstreEtPrendVolumeEtPortee()
    {
        Jeu.Preparer(false, "Rodeur/soundRoar/r1.wav", "Rodeur/m1.wav");
        // With Preparer's settings, a replaced sound is expected at full volume, with the global
        // 30 m range, on the monster itself.
        Assert.Contains("joue: r1 | volume 1.00 | portée 30 m | sur Rodeur", Jeu.Jouer("apparait Rodeur", "son Rodeur soundRoar"));
        (Plugin.VolumePourcent.Value, MonsterSettings.Get("Rodeur").Portee.Value) = (50, 12);
        // After one second r1 (0.5 s) has ended. soundAttack has no subfolder, so m1 is used, at
        // 50 percent volume and with the monster's 12 m range instead of the global 30 m.
        Assert.Contains("joue: m1 | volume 0.50 | portée 12 m | sur Rodeur", Jeu.Jouer("attendre 1", "son Rodeur soundAttack"));
        // footstep is in MotsIgnores, so the game sound plays unchanged with the AudioSource's
        // default 500 m range.
        Assert.Contains("joue: jeu_footstep | volume 1.00 | portée 500 m | sur Son du jeu", Jeu.Jouer("son Rodeur soundFootstep"));
    }

    [Fact]
    public void LaMusiqueDeLOeilEtDeLaPossessionJoueTantQueDureLEtat()
    {
        Jeu.Preparer(false, "Oeil/_musique/o1.wav", "Oeil/_musique/o2.wav", "Bouche/_possession/p1.wav");
        string premier = Jeu.Jouer("apparait Oeil", "etat Oeil AttachPlayer", "attendre 0.2").Single(s => s.EndsWith("sur Oeil"));
        // o1 and o2 last 0.5 s each. The first sample is taken at 0.2 s and this one at 0.7 s, so
        // the clip playing must have changed.
        string second = Jeu.Jouer("attendre 0.5").Single(s => s.EndsWith("sur Oeil"));
        Assert.NotEqual(premier, second);
        Assert.DoesNotContain(Jeu.Jouer("etat Oeil Idle", "attendre 0.2"), s => s.EndsWith("sur Oeil"));
        // The possession music plays on the player, not on the Bouche.
        Assert.Contains("joue: p1 | volume 1.00 | portée 30 m | sur Joueur", Jeu.Jouer("apparait Bouche", "etat Bouche Possession", "attendre 0.2"));
        Assert.Empty(Jeu.Jouer("disparait Bouche", "attendre 0.2"));
    }

    [Fact]
    public void LeSousDossierPasseAvantLeMonstrePuisTousLesMonstresSaufLesSonsIgnores()
    {
        Jeu.Preparer(false, "Rodeur/soundRoar/r1.wav", "Rodeur/m1.wav", "_TousLesMonstres/t1.wav");
        Assert.Contains("joue: r1 | volume 1.00 | portée 30 m | sur Rodeur", Jeu.Jouer("apparait Rodeur", "son Rodeur soundRoar"));
        // The Oeil has no folder of its own, so it falls back to _TousLesMonstres.
        Assert.Contains("joue: t1 | volume 1.00 | portée 30 m | sur Oeil", Jeu.Jouer("apparait Oeil", "son Oeil soundStare"));
        Assert.Contains("joue: jeu_footstep | volume 1.00 | portée 500 m | sur Son du jeu", Jeu.Jouer("attendre 1", "son Rodeur soundFootstep"));
        MonsterSettings.Get("Rodeur").InclurePas.Value = true;
        // With InclurePas on, footsteps are no longer ignored. They use m1 because Rodeur has no
        // soundFootstep subfolder.
        Assert.Contains("joue: m1 | volume 1.00 | portée 30 m | sur Rodeur", Jeu.Jouer("son Rodeur soundFootstep"));
    }

    [Fact]
    public void SansChanceSansClipLibreOuMonstreCoupeLeSonDuJeuReste()
    {
        Jeu.Preparer(false, "_TousLesMonstres/t1.wav");
        MonsterSettings.Get("Rodeur").Chance.Value = 0;
        // With Chance at 0 the game sound is kept and expected at 0.50 volume, unlike the 1.00 of
        // an ignored sound or a disabled monster.
        Assert.Contains("joue: jeu_roar | volume 0.50 | portée 500 m | sur Son du jeu", Jeu.Jouer("apparait Rodeur", "son Rodeur soundRoar"));
        MonsterSettings.Get("Rodeur").Chance.Value = 100;
        Jeu.Jouer("attendre 1", "apparait Oeil", "son Rodeur soundRoar");
        // Le seul clip joue déjà pour le Rodeur : ni lui ni l'Oeil n'en ont un autre.
        var sons = Jeu.Jouer("son Rodeur soundAttack", "son Oeil soundStare");
        Assert.Contains("joue: jeu_attack | volume 0.50 | portée 500 m | sur Son du jeu", sons);
        Assert.Contains("joue: jeu_stare | volume 0.50 | portée 500 m | sur Son du jeu", sons);
        MonsterSettings.Get("Oeil").Actif.Value = false;
        Assert.Contains("joue: jeu_stare | volume 1.00 | portée 500 m | sur Son du jeu", Jeu.Jouer("attendre 1", "son Oeil soundStare"));
    }
}
