using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace GoofySounds;

// Mode vue : le monstre joue un de ses sons quand il te repère (il se met à te poursuivre), quand il
// attaque, ou quand un son du jeu a une action dans _actions.txt.
internal static class SightSounds
{
    // Par id d'instance de l'ennemi, comme EnemyMusic.
    private static readonly Dictionary<int, Entry> Entries = [];

    private class Entry
    {
        public EnemyParent Parent;
        public string Name;
        public Enemy Enemy;
        public Transform Point;      // d'où viennent ses sons : son centre, sinon le monstre
        public AudioMixerGroup Mixer;
        public bool Poursuit;        // l'état vu au tour précédent
    }

    private delegate AudioClip Choix(out CustomSounds.ActivePlay play);

    public static void Track(EnemyParent parent, string monstre, Transform centre, AudioMixerGroup mixer)
    {
        if (parent == null) return;
        Entries[parent.GetInstanceID()] = new Entry
        {
            Parent = parent,
            Name = monstre,
            Enemy = parent.GetComponentInChildren<Enemy>(true),
            Point = centre != null ? centre : parent.transform,
            Mixer = mixer
        };
    }

    // Un monstre qui passe en poursuite vient de repérer le joueur.
    public static void Update()
    {
        if (!Plugin.ModeVue || !Plugin.SonsActifs.Value) return;
        foreach (var (id, e) in Entries.ToList())
        {
            if (e.Parent == null) { Entries.Remove(id); continue; }
            bool poursuit = SuitJoueur(e);
            if (poursuit && !e.Poursuit) Reperer(id, e);
            e.Poursuit = poursuit;
        }
    }

    public static void OnEnemyAttack(int enemyId)
    {
        if (Entries.TryGetValue(enemyId, out var e) && e.Parent != null) Reperer(enemyId, e);
    }

    // Joue le son de la règle ; rend vrai si le monstre suit le joueur.
    public static bool OnEnemyAction(int enemyId, MonsterActions.Rule regle)
    {
        if (!Entries.TryGetValue(enemyId, out var e) || e.Parent == null) return false;
        var reglages = MonsterSettings.Get(e.Name);
        if (reglages.Actif.Value)
            Jouer(e, reglages, (out CustomSounds.ActivePlay play) => CustomSounds.PickActionClip(regle, e.Name, enemyId, out play));
        return SuitJoueur(e);
    }

    private static bool SuitJoueur(Entry e) => e.Enemy != null && e.Enemy.CurrentState == EnemyState.Chase;

    private static void Reperer(int id, Entry e)
    {
        var reglages = MonsterSettings.Get(e.Name);
        if (!reglages.Actif.Value || EnemyMusic.IsPlaying(id)) return;
        if (Random.Range(0f, 100f) >= CustomSounds.EffectiveChance(reglages)) return;
        Jouer(e, reglages, (out CustomSounds.ActivePlay play) => CustomSounds.PickSightClip(e.Name, id, out play));
    }

    // Le son part d'une nouvelle source 3D au point du monstre, par le mixeur du jeu.
    private static void Jouer(Entry e, MonsterSettings reglages, Choix choisir)
    {
        var clip = choisir(out var play);
        if (clip == null) return;
        var source = new GameObject("GoofySonVue") { transform = { position = e.Point.position } }.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.playOnAwake = false;
        if (e.Mixer != null) source.outputAudioMixerGroup = e.Mixer;
        source.Play();
        SoundController.AttachPerso(source, clip, reglages, e.Point);
        CustomSounds.ConfirmPlay(play, source);
    }
}
