using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace GoofySounds;

// « La musique » d'un monstre : des fichiers joués l'un après l'autre tant que le monstre est dans un
// état précis. Le mod regarde directement l'état du monstre, sans passer par _actions.txt.
//
// Il y a deux sortes de musique, chacune dans son dossier :
//   - _musique/        : l'œil du plafond, quand il s'accroche au joueur ;
//   - _possession/     : la bouche lente, pendant la possession.
//
// Un son en cours va jusqu'à sa fin avant de passer à un autre.
internal static class EnemyMusic
{
    /// <summary>
    /// Keyed by the enemy's Unity instance id, so calling Track again for the same enemy replaces
    /// its entry instead of adding a second one.
    /// </summary>
    private static readonly Dictionary<int, Entry> Entries = [];

    // Le champ attachTarget est lu par réflexion.
    private static readonly FieldInfo SpewerAttachTarget =
        AccessTools.Field(typeof(EnemySlowMouth), "attachTarget");

    /// <summary>
    /// One tracked enemy. Actif says when its music should play, and Suivre gives the transform the
    /// sound follows, which may be null once the enemy is torn down.
    /// </summary>
    private class Entry
    {
        public EnemyParent Parent;
        public string Name;
        public string Dossier;       // le sous-dossier de la musique (« _musique » ou « _possession »)
        public int Id;
        public AudioMixerGroup Mixer;
        public Func<bool> Actif;
        public Func<Transform> Suivre;
        public AudioSource Source;   // le son en cours sur CET ennemi (null = rien)
    }

    // Ajoute la musique à suivre sur cet ennemi, seulement s'il a le composant qu'il faut.
    // Un ennemi avec un œil du plafond n'est suivi que pour _musique/.
    // centre = le point que le son suit de préférence à la position de l'ennemi.
    public static void Track(EnemyParent parent, string name, Transform centre, AudioMixerGroup mixer)
    {
        // A ceiling eye wins over a slow mouth: the early return means an enemy carrying both is
        // only tracked for _musique/.
        if (parent == null) return;
        var id = parent.GetInstanceID();
        var ceilingEye = parent.GetComponentInChildren<EnemyCeilingEye>(true);
        if (ceilingEye != null)
        {
            // Ces fichiers vivent dans _musique/.
            Add(new Entry
            {
                Parent = parent,
                Name = name,
                Id = id,
                Mixer = mixer,
                Dossier = "_musique",
                Actif = () => ceilingEye != null && ceilingEye.currentState == EnemyCeilingEye.State.AttachPlayer,
                Suivre = () => centre != null ? centre : (ceilingEye != null ? ceilingEye.transform : null)
            });
            // Without this return, an enemy with an eye could also register as a spewer and its
            // entry would be overwritten under the same id.
            return;
        }
        var spewer = parent.GetComponentInChildren<EnemySlowMouth>(true);
        // Ces fichiers vivent dans _possession/.
        if (spewer != null)
            Add(new Entry
            {
                Parent = parent,
                Name = name,
                Id = id,
                Mixer = mixer,
                Dossier = "_possession",
                Actif = () => spewer != null && (spewer.currentState == EnemySlowMouth.State.Possession ||
                                                 // GoBackHome : la musique continue aussi pendant cet état.
                                                 spewer.currentState == EnemySlowMouth.State.GoBackHome),
                Suivre = () => SpewerAttachTarget?.GetValue(spewer) is PlayerAvatar a && a != null ? a.transform :
                    centre != null ? centre :
                    (spewer != null ? spewer.transform : null)
            });
    }

    /// <summary>
    /// The folder is created so the player can see where to drop files. A failure here is ignored
    /// and the entry is still registered.
    /// </summary>
    private static void Add(Entry e)
    {
        try { Directory.CreateDirectory(Path.Combine(CustomSounds.MonsterFolder(e.Name), e.Dossier)); }
        catch { }
        Entries[e.Id] = e;
    }

    // Le son de cet ennemi est-il en train de jouer (musique perso) ?
    public static bool IsPlaying(int enemyId) => Entries.TryGetValue(enemyId, out var e) && e.Source != null;

    /// <summary>
    /// Throttled to one pass every CheckEvery seconds: at 0.1 s that is about 10 checks per second,
    /// whatever the frame rate.
    /// </summary>
    public static void Update()
    {
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + CheckEvery;
        // ToList copies the values first, because the loop removes destroyed enemies from Entries
        // while iterating.
        foreach (var e in Entries.Values.ToList())
        {
            // L'ennemi a été détruit (on change de niveau, le monstre despawn) : on coupe proprement.
            if (e.Parent == null) { Stop(e); Entries.Remove(e.Id); continue; }
            var reglages = MonsterSettings.Get(e.Name);
            bool envie;
            // The global switch and the per-monster switch both gate the music. The enemy's own
            // state is read last, inside the try.
            try { envie = Plugin.SonsActifs.Value && reglages.Actif.Value && e.Actif(); }
            catch { envie = false; } // un ennemi démonté entre deux tours : on arrête
            // Suivre is only called when the music is wanted, so a torn-down enemy never has its
            // transform read needlessly.
            var suivre = envie ? e.Suivre() : null;
            if (envie && suivre != null && suivre.gameObject.activeInHierarchy)
            {
                // A new clip starts when nothing is playing or the last one ended naturally.
                // Otherwise the current clip keeps playing and only its position and settings
                // follow the target.
                if (e.Source == null || e.Source.clip == null || !e.Source.isPlaying) Next(e, reglages, suivre);
                else SoundController.AttachPerso(e.Source, e.Source.clip, reglages, suivre); // on le suit
            }
            else if (e.Source != null) Stop(e);
        }
    }

    // Le précédent vient de finir : on en choisit un autre pour que le changement soit audible.
    // suivre = là d'où le son vient, déjà trouvé par Update.
    private static void Next(Entry e, MonsterSettings reglages, Transform suivre)
    {
        // The previous clip is read before Stop clears Source, so the next pick can avoid
        // repeating it.
        var precedent = e.Source != null ? e.Source.clip : null;
        // A null Source means this is the start of a state rather than a clip ending, which
        // decides whether the enemy's other sounds get cut.
        bool premier = e.Source == null;
        Stop(e, log: false);
        var clips = CustomSounds.GetClips(e.Name + "/" + e.Dossier);
        if (clips == null || clips.Count == 0) return;
        var autres = clips.Where(c => c != null && c != precedent).ToList();
        // If the folder holds only the previous clip, it is allowed again, so a single-file folder
        // simply repeats.
        if (autres.Count == 0) autres = clips.Where(c => c != null).ToList();
        if (autres.Count == 0) return;
        // Au premier son, on coupe les autres sons de cet ennemi.
        if (premier) CustomSounds.StopEnemySounds(e.Id);
        var clip = autres[UnityEngine.Random.Range(0, autres.Count)];
        // The source lives on its own GameObject, which Stop destroys whole.
        var source = new GameObject("GoofySonEtat"){ transform = { position = suivre.position } }.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f; // pas d'effet Doppler (effet sonore lié au mouvement relatif de la source et de l'auditeur)
        source.playOnAwake = false; // la lecture part du Play() ci-dessous
        if (e.Mixer != null) source.outputAudioMixerGroup = e.Mixer;
        source.Play();
        e.Source = source;
        SoundController.AttachPerso(source, clip, reglages, suivre);
        if (Plugin.DebugSons.Value)
            Plugin.Log.LogInfo($"[{e.Dossier}] {e.Name} : \"{clip.name}\"");
    }

    // log = false quand Next remplace le fichier : pas de message « arrêt ».
    private static void Stop(Entry e, bool log = true)
    {
        if (e.Source == null) return;
        if (log && Plugin.DebugSons.Value)
            Plugin.Log.LogInfo($"[{e.Dossier}] {e.Name} : arrêt");
        // Destroying the GameObject rather than the component leaves no empty objects behind in
        // the scene.
        UnityEngine.Object.Destroy(e.Source.gameObject);
        e.Source = null;
    }

    /// <summary>
    /// Stops every sound but keeps the entries, so Update can start the music again as soon as
    /// conditions are met.
    /// </summary>
    public static void StopAll()
    {
        foreach (var e in Entries.Values) Stop(e, log: false);
        // Entries ne se vide pas ici : Update retire les entrées dont l'ennemi a disparu.
    }

    private const float CheckEvery = 0.1f;
    private static float _nextCheck;
}
