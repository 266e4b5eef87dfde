// J5 (sons quand le monstre repère ou attaque), J6 (_actions.txt), J11 (DebugSons), et leurs règles.
using System.IO;
using System.Linq;
using GoofySounds;
using Xunit;

public class VueTests
{
    [Fact]
    public void UnMonstreQuiRepereOuAttaqueJoueUnDeSesSons()
    {
        // ModeVue is on: v1 is expected when the Rodeur enters Chase and when it plays
        // soundAttack.
        Jeu.Preparer(true, "Rodeur/v1.wav");
        Assert.Contains("joue: v1 | volume 1.00 | portée 30 m | sur Rodeur", Jeu.Jouer("apparait Rodeur", "etat Rodeur Chase", "attendre 0.2"));
        Assert.Contains("joue: v1 | volume 1.00 | portée 30 m | sur Rodeur", Jeu.Jouer("attendre 1", "son Rodeur soundAttack"));
        MonsterSettings.Get("Rodeur").Chance.Value = 0;
        // With Chance at 0, leaving Chase and entering it again plays no v1.
        Assert.DoesNotContain(Jeu.Jouer("attendre 1", "etat Rodeur Roaming", "etat Rodeur Chase", "attendre 0.2"), s => s.StartsWith("joue: v1"));
    }

    [Fact]
    public void UneRegleJoueSesFichiersCoupeLeSonEnCoursEtLesGardePourElle()
    {
        Jeu.Preparer(true, "Rodeur/v1.wav", "Rodeur/cri.wav", "Rodeur/_actions.txt|!soundRoar = cri.wav");
        var sons = Jeu.Jouer("apparait Rodeur", "etat Rodeur Chase", "attendre 0.2");
        Assert.Contains("joue: v1 | volume 1.00 | portée 30 m | sur Rodeur", sons);
        Plugin.DebugSons.Value = true;
        string journal = Jeu.Journal(() => sons = Jeu.Jouer("son Rodeur soundRoar"));
        Assert.Contains("[son du jeu] Rodeur / soundRoar", journal);
        Assert.Contains("joue: cri | volume 1.00 | portée 30 m | sur Rodeur", sons);
        // The rule's cri cuts v1, which was still playing from the Chase.
        Assert.DoesNotContain(sons, s => s.StartsWith("joue: v1"));
        // cri is kept for its rule, so only v1 stays among the classic clips.
        Assert.Equal(["v1"], CustomSounds.ClassicClips("Rodeur").Select(c => c.name));
    }

    [Fact]
    public void LesLignesDActionsDonnentLeursOptionsEtSignalentUnFichierManquant()
    {
        string journal = Jeu.Journal(() => Jeu.Preparer(true, "Rodeur/v1.wav", "Rodeur/x.wav", "Rodeur/_actions.txt|" +
            "# commentaire\n\nsoundRoar, soundAttack = X.OGG\nsoundFootstep = *, manque.wav\n!~soundStare =\nsoundSpew = manque.wav"));
        Assert.Contains("fichier \"manque.wav\" introuvable", journal);
        var roar = MonsterActions.Get("Rodeur", "soundRoar");
        // Both names on one line share a single rule, and the lookup ignores case for both the
        // monster and the sound.
        Assert.Same(roar, MonsterActions.Get("rodeur", "SOUNDATTACK"));
        // X.OGG matches x.wav, so a file named in a rule is found regardless of case and
        // extension.
        Assert.Equal(["x"], roar.Clips.Select(c => c.name));
        // The * turns on Classiques. manque.wav is missing and is only logged, which leaves no
        // clips.
        Assert.True(MonsterActions.Get("Rodeur", "soundFootstep") is { Classiques: true, Clips.Count: 0 });
        // A ! sets Prioritaire and a ~ sets Remplace, even when nothing follows the =.
        Assert.True(MonsterActions.Get("Rodeur", "soundStare") is { Prioritaire: true, Remplace: true, Clips.Count: 0 });
        // A line whose only file is missing gives no rule, unlike the soundFootstep line, which is
        // kept by its *.
        Assert.Null(MonsterActions.Get("Rodeur", "soundSpew"));
        Assert.Null(MonsterActions.Get("Rodeur", "# commentaire"));
    }

    [Fact]
    public void UnSonRemplaceNEstCoupeQuePendantLaPoursuiteEtUneRegleNEstPasUneAttaque()
    {
        Jeu.Preparer(true, "Oeil/o1.wav", "Oeil/_actions.txt|~soundStare =", "Rodeur/v1.wav", "Rodeur/cri.wav", "Rodeur/_actions.txt|soundAttack = cri.wav");
        Assert.Contains("joue: jeu_stare | volume 1.00 | portée 500 m | sur Son du jeu", Jeu.Jouer("apparait Oeil", "son Oeil soundStare"));
        var sons = Jeu.Jouer("attendre 1", "etat Oeil Chase", "attendre 1", "son Oeil soundStare");
        // During Chase, the Oeil's ~ rule replaces the game's stare with GoofySilence. Before the
        // Chase, the game sound played untouched.
        Assert.Contains("joue: GoofySilence | volume 1.00 | portée 30 m | sur Son du jeu", sons);
        Assert.DoesNotContain(sons, s => s.StartsWith("joue: jeu_stare"));
        // A soundAttack rule plays its own file, cri, instead of the classic v1.
        Assert.Contains("joue: cri | volume 1.00 | portée 30 m | sur Rodeur", Jeu.Jouer("apparait Rodeur", "son Rodeur soundAttack"));
    }
}
