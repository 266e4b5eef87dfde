/*
 * Loads audio files from a folder tree under the BepInEx config path into clips keyed by lowercase
 * folder name. It links each game Sound object on an enemy to that enemy's name and the field that
 * holds it. For each game sound it then decides whether to keep it, silence it or replace it with
 * a custom clip. Init must run first because it sets SonsRoot. The ReloadAll coroutine fills
 * Clips, and RegisterEnemy fills Registry so that Decide can recognise a sound. Every pick method
 * shares the Active list, which allows one custom clip per enemy at a time and avoids choosing a
 * clip that is still playing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace GoofySounds
{
    /// <summary>
    /// Remplace les sons des monstres par des fichiers choisis par le joueur.
    /// Chaque dossier dans Sons\ correspond a un monstre : ses fichiers (.mp3, .wav, .ogg)
    /// sont choisis au hasard entre eux. Le dossier _TousLesMonstres contient des sons
    /// utilises pour tous les monstres.
    /// </summary>
    internal static class CustomSounds
    {
        /// <summary>Dossier (dans Sons\) dont les fichiers servent pour TOUS les monstres.</summary>
        public const string DossierTous = "_TousLesMonstres";

        /// <summary>
        /// Keys are lowercase "monster" or "monster/subfolder" strings built by KeyFromFolder.
        /// ReloadAll fills the lists, and a reload destroys and replaces every clip in them.
        /// </summary>
        private static readonly Dictionary<string, List<AudioClip>> Clips = new Dictionary<string, List<AudioClip>>();
        /// <summary>
        /// Reflection handle on the enemy's CenterTransform field. It can be null, which is why
        /// RegisterEnemy reads it with ?. and falls back to the Enemy's own transform.
        /// </summary>
        private static readonly FieldInfo CenterTransformField = AccessTools.Field(typeof(Enemy), "CenterTransform");
        /// <summary>
        /// Records of clips handed out by the pick methods. They are used to refuse a second clip
        /// for the same enemy and to skip clips already playing elsewhere; CleanupActive drops
        /// finished entries.
        /// </summary>
        private static readonly List<ActivePlay> Active = new List<ActivePlay>();
        /// <summary>
        /// Keyed by Sound instance, so an entry does not keep its Sound alive.
        /// ConditionalWeakTable.Add throws on an existing key, which is why RegisterEnemy removes
        /// the old entry first.
        /// </summary>
        private static readonly ConditionalWeakTable<Sound, Target> Registry = new ConditionalWeakTable<Sound, Target>();
        /// <summary>
        /// Enemy names seeded by Init from existing folders and extended by EnsureEnemyFolder;
        /// MonsterNames returns them sorted.
        /// </summary>
        private static readonly HashSet<string> KnownEnemies = new HashSet<string>();
        /// <summary>
        /// Names whose _sons_disponibles.txt has already been written during this session.
        /// </summary>
        private static readonly HashSet<string> TxtEcrits = new HashSet<string>();
        /// <summary>
        /// Per concrete component type, the Sound-typed fields found by GetSoundFields.
        /// </summary>
        private static readonly Dictionary<Type, List<FieldInfo>> FieldCache = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>
        /// Matched against the lowercased extension, so "CRY.MP3" is accepted as well.
        /// </summary>
        private static readonly string[] Extensions = { ".mp3", ".wav", ".ogg" };
        private static AudioClip _silence;

        /// <summary>
        /// Set by Init; every path and every folder key is relative to it.
        /// </summary>
        public static string SonsRoot { get; private set; }
        /// <summary>
        /// True while ReloadAll runs; Decide and the pick methods return nothing during that time.
        /// </summary>
        public static bool IsLoading { get; private set; }
        public static int ClipCount { get; private set; }
        public static string Status { get; private set; } = "Pas encore chargé";

        /// <summary>
        /// Stored in Registry for each registered Sound: the enemy name, the field name, the enemy
        /// instance id, and the transforms a replacement should follow.
        /// </summary>
        private class Target
        {
            public string Enemy;
            public string Field;
            public int EnemyId;
            public Transform Follow;
            public Transform Root;
        }

        /// <summary>
        /// Returned by Decide. A null Decision leaves the game sound alone. A Decision with
        /// BaseReduite set carries no clip, and one with Play set records the chosen clip in
        /// Active.
        /// </summary>
        internal class Decision
        {
            public AudioClip Clip;
            public MonsterSettings Reglages;
            public ActivePlay Play;
            public bool BaseReduite;
            public Transform Follow;
            public Transform Root;
        }

        /// <summary>
        /// One handed-out clip. End starts as an estimate and ConfirmPlay recomputes it once the
        /// real AudioSource is known.
        /// </summary>
        internal class ActivePlay
        {
            public int EnemyId;
            public AudioClip Clip;
            public AudioSource Source;
            public float Start;
            public float End;
        }

        /// <summary>Clip silencieux de 10 ms.</summary>
        internal static AudioClip Silence
        {
            get
            {
                // 441 samples at 44100 Hz on one channel last 10 ms. The clip is created once and
                // reused, and Unity's null check recreates it if it was destroyed.
                return _silence != null
                    ? _silence
                    : (_silence = AudioClip.Create("GoofySilence", 441, 1, 44100, false));
            }
        }

        public static void Init()
        {
            SonsRoot = Path.Combine(Paths.ConfigPath, "GoofySounds", "Sons");
            // CreateDirectory also creates SonsRoot and any missing parents, and it does nothing
            // when the folders already exist.
            Directory.CreateDirectory(Path.Combine(SonsRoot, DossierTous));

            // Les monstres deja prepares (dossiers existants)
            foreach (string dir in Directory.GetDirectories(SonsRoot))
            {
                // Only top-level folders count as enemies; the shared folder is excluded.
                string name = Path.GetFileName(dir);
                if (name != DossierTous) KnownEnemies.Add(name);
            }

            string readme = Path.Combine(SonsRoot, "LISEZ-MOI.txt");
            // The readme is written only when it is missing, so edits to an existing one are kept.
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "GoofySounds - Sons perso\r\n" +
                    "========================\r\n" +
                    "\r\n" +
                    "Glisse tes fichiers .mp3, .wav ou .ogg dans ces dossiers :\r\n" +
                    "\r\n" +
                    "  _TousLesMonstres\\        -> joués pour TOUS les monstres\r\n" +
                    "  NomDuMonstre\\            -> joués pour ce monstre\r\n" +
                    "  NomDuMonstre\\nomDuSon\\   -> joués uniquement pour ce son précis\r\n" +
                    "\r\n" +
                    "Les dossiers des monstres sont créés automatiquement quand tu lances une partie.\r\n" +
                    "Chaque dossier de monstre contient un fichier _sons_disponibles.txt avec la liste de ses sons.\r\n" +
                    "\r\n" +
                    "S'il y a plusieurs fichiers dans un dossier, un fichier est choisi au hasard à chaque fois.\r\n" +
                    "Après avoir ajouté des fichiers, clique sur \"Recharger les sons\" dans le menu GoofySounds.\r\n");
            }
        }

        /// <summary>(Re)charge tous les fichiers audio des sous-dossiers de Sons\.</summary>
        public static IEnumerator ReloadAll()
        {
            // A second call while loading is running ends at once instead of loading twice.
            if (IsLoading) yield break;
            IsLoading = true;
            Status = "Chargement...";
            // Music is stopped before the old clips are destroyed below.
            EnemyMusic.StopAll();

            // Libere les anciens clips
            foreach (List<AudioClip> liste in Clips.Values)
                foreach (AudioClip c in liste)
                    if (c != null) UnityEngine.Object.Destroy(c);
            Clips.Clear();
            ClipCount = 0;
            // Active entries reference clips that were just destroyed, so they are dropped as
            // well.
            Active.Clear();

            int erreurs = 0;

            // Fichiers audio de tous les sous-dossiers (cle "dossier" ou "dossier/dossier2", en minuscules)
            List<string> fichiers = Directory.GetFiles(SonsRoot, "*.*", SearchOption.AllDirectories)
                .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();

            // Files are loaded one at a time, and the coroutine waits on each request before
            // moving to the next file.
            foreach (string fichier in fichiers)
            {
                string dossier = Path.GetDirectoryName(fichier);
                // Files at the root give a null key and are skipped. Example: Sons\Bob\Hurt\x.wav
                // gives "bob/hurt", and Sons\Bob\Hurt\Deep\y.wav is folded into that same
                // "bob/hurt" key.
                string cle = KeyFromFolder(dossier);
                if (string.IsNullOrEmpty(cle)) continue;

                AudioClip clip = null;
                // LoadClip runs as a nested coroutine and reports through the callback, which sets
                // clip or leaves it null on failure.
                yield return LoadClip(fichier, c => clip = c);
                if (clip == null) { erreurs++; continue; }

                // The list for a key is created when its first clip loads, so every key in Clips
                // has at least one clip.
                if (!Clips.TryGetValue(cle, out var liste)) Clips[cle] = liste = new List<AudioClip>();
                liste.Add(clip);
                ClipCount++;
            }

            // Son par monstre, action par action (fichier _actions.txt dans le dossier du monstre)
            try { MonsterActions.Load(SonsRoot, GetClips); }
            catch (Exception e) { Plugin.Log.LogWarning("Lecture des _actions.txt : " + e.Message); }

            // The folder count is Clips.Count, which counts only keys that received at least one
            // clip.
            Status = $"{ClipCount} son(s) chargé(s) dans {Clips.Count} dossier(s)" + (erreurs > 0 ? $", {erreurs} erreur(s)" : "");
            Plugin.Log.LogInfo("Sons perso : " + Status);
            foreach (var kv in Clips)
                Plugin.Log.LogInfo($"  - {kv.Key} : {kv.Value.Count} fichier(s)");

            // Cleared only after both the clips and the action rules are in place.
            IsLoading = false;
        }

        private static IEnumerator LoadClip(string path, Action<AudioClip> done)
        {
            AudioType type;
            // The extension filter in ReloadAll means only ".mp3" reaches the default MPEG case.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav": type = AudioType.WAV; break;
                case ".ogg": type = AudioType.OGGVORBIS; break;
                default: type = AudioType.MPEG; break;
            }

            string uri = new Uri(path).AbsoluteUri;
            // The using block disposes the request after the clip has been taken out of it.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, type))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Impossible de charger " + path + " : " + req.error);
                    done(null); yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                // A clip that decoded to zero length is rejected as well as a failed decode.
                if (clip == null || clip.length <= 0f)
                {
                    Plugin.Log.LogWarning("Fichier audio vide ou illisible : " + path);
                    done(null); yield break;
                }
                // The clip takes the file name without its extension, for example "scream" for
                // scream.ogg.
                clip.name = Path.GetFileNameWithoutExtension(path);
                done(clip);
            }
        }

        private static string KeyFromFolder(string folder)
        {
            // Assumes the folder lies under SonsRoot. Example: SonsRoot\Bob\Hurt becomes
            // "Bob\Hurt" once the root prefix and the outer separators are removed.
            string relative = folder.Substring(SonsRoot.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (relative.Length == 0) return null; // fichiers a la racine : ignores
            string[] parties = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first two levels are kept, and the key is lowercased so that Decide's
            // lowercase lookups match it.
            return parties.Length >= 2 ? (parties[0] + "/" + parties[1]).ToLowerInvariant() : parties[0].ToLowerInvariant();
        }

        // ------------------------------------------------------------------ //
        //  Enregistrement des monstres et de leurs sons
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Branche les Sound d'un monstre avec: transform suivi, transform racine, monstre.
        /// </summary>
        public static void RegisterEnemy(EnemyParent enemy)
        {
            if (enemy == null) return;
            string monstre = SafeName(enemy.enemyName);
            // SafeName returns null for a blank name, and such enemies are not registered.
            if (string.IsNullOrEmpty(monstre)) return;

            Transform centre = null;
            try
            {
                // The true argument includes inactive children. Any failure in this block leaves
                // centre null.
                Enemy e = enemy.GetComponentInChildren<Enemy>(true);
                // Uses CenterTransform when it holds a Transform, and otherwise the Enemy
                // component's own transform.
                if (e != null) centre = CenterTransformField?.GetValue(e) as Transform ?? e.transform;
            }
            catch { }

            // The set removes duplicate field names and sorts them for the listing in the text
            // file.
            var champs = new SortedSet<string>();
            AudioMixerGroup mixerDuJeu = null;
            foreach ((Sound sound, string nomChamp, MonoBehaviour comp) in FindSounds(enemy.gameObject))
            {
                champs.Add(nomChamp);
                // The mixer group of the first Sound that has a source is passed on to SightSounds
                // and EnemyMusic.
                if (mixerDuJeu == null && sound.Source != null) mixerDuJeu = sound.Source.outputAudioMixerGroup;
                // Un son peut etre enregistre plusieurs fois : on retire l'ancienne entree.
                Registry.Remove(sound);
                // When no centre was found, Follow falls back to the transform of the component
                // that owns the Sound.
                Registry.Add(sound, new Target
                {
                    Enemy = monstre,
                    Field = nomChamp,
                    EnemyId = enemy.GetInstanceID(),
                    Follow = centre != null ? centre : comp.transform,
                    Root = enemy.transform
                });
            }

            // The folder and its text file are created at most once per enemy name in each
            // session.
            EnsureEnemyFolder(monstre, champs);
            SightSounds.Track(enemy, monstre, centre, mixerDuJeu);
            EnemyMusic.Track(enemy, monstre, centre, mixerDuJeu);
        }

        /// <summary>
        /// Parcourt les prefabs de monstres du directeur et cree les dossiers
        /// de tous les monstres (meme ceux jamais rencontres).
        /// </summary>
        public static void ScanEnemyPrefabs(EnemyDirector director)
        {
            try
            {
                var setups = new List<EnemySetup>();
                // Each difficulty list is read by reflection; a field that is missing or of
                // another type is skipped.
                foreach (string fieldName in new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" })
                {
                    if (AccessTools.Field(typeof(EnemyDirector), fieldName)?.GetValue(director)
                        is IEnumerable<EnemySetup> liste) setups.AddRange(liste);
                }

                // Spawn entries are read by name, so any element type that exposes a Prefab
                // property works.
                FieldInfo spawnObjectsField = AccessTools.Field(typeof(EnemySetup), "spawnObjects");

                // Distinct removes setups that appear in more than one difficulty list.
                foreach (EnemySetup setup in setups.Where(s => s != null).Distinct())
                {
                    if (!(spawnObjectsField?.GetValue(setup) is IEnumerable spawnList)) continue;
                    foreach (object spawnObject in spawnList)
                    {
                        if (spawnObject == null) continue;
                        PropertyInfo prefabProperty = AccessTools.Property(spawnObject.GetType(), "Prefab");
                        GameObject prefab = null;
                        try { prefab = prefabProperty?.GetValue(spawnObject) as GameObject; } catch { }
                        if (prefab == null) continue;

                        EnemyParent parent = prefab.GetComponentInChildren<EnemyParent>(true);
                        if (parent == null) continue;
                        string monstre = SafeName(parent.enemyName);
                        if (string.IsNullOrEmpty(monstre)) continue;
                        // Enemies that already have a folder and a listing file are skipped, which
                        // avoids scanning their prefab.
                        if (KnownEnemies.Contains(monstre) &&
                            File.Exists(Path.Combine(SonsRoot, monstre, "_sons_disponibles.txt"))) continue;

                        // The prefab's sounds are only listed here; nothing is added to Registry.
                        var champs = new SortedSet<string>(FindSounds(prefab).Select(x => x.field));
                        EnsureEnemyFolder(monstre, champs);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Scan des monstres impossible : " + e.Message);
            }
        }

        private static void EnsureEnemyFolder(string name, SortedSet<string> champs)
        {
            // HashSet.Add returns false for a name already handled, so the file is written once
            // per name per session.
            if (!TxtEcrits.Add(name)) return;
            KnownEnemies.Add(name);
            try
            {
                string dir = Path.Combine(SonsRoot, name);
                Directory.CreateDirectory(dir);
                // Overwrites any existing file so that the listing matches the current game
                // fields.
                File.WriteAllText(Path.Combine(dir, "_sons_disponibles.txt"),
                    "Sons du monstre \"" + name + "\"\r\n\r\n" +
                    "Mets tes fichiers (.mp3, .wav, .ogg) directement dans ce dossier :\r\n" +
                    "ils sont joués quand le monstre te repère, te poursuit ou attaque.\r\n" +
                    "(S'il n'y en a pas, ceux de _TousLesMonstres sont utilisés.)\r\n\r\n" +
                    "Pour info, la liste de ses sons dans le jeu :\r\n\r\n  " + string.Join("\r\n  ", champs) + "\r\n");
                Plugin.Log.LogInfo($"Monstre détecté : {name} ({champs.Count} sons)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Impossible de créer le dossier de " + name + " : " + e.Message);
            }
        }

        /// <summary>Tous les champs Sound d'un objet (et de ses composants).</summary>
        private static IEnumerable<(Sound sound, string field, MonoBehaviour comp)> FindSounds(GameObject root)
        {
            // Includes inactive children; null entries in the result are skipped.
            foreach (MonoBehaviour comp in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (comp == null) continue;
                foreach (FieldInfo f in GetSoundFields(comp.GetType()))
                {
                    object value;
                    // A field that throws when read is skipped instead of ending the scan.
                    try { value = f.GetValue(comp); } catch { continue; }
                    if (value is Sound s) { yield return (s, f.Name, comp); continue; }
                    // For collections, each non-null element is yielded under the collection's
                    // field name.
                    if (value is IEnumerable<Sound> liste)
                        foreach (Sound element in liste)
                            if (element != null) yield return (element, f.Name, comp);
                }
            }
        }

        private static List<FieldInfo> GetSoundFields(Type type)
        {
            // Reflection runs only once per component type, and later calls reuse the stored list.
            if (FieldCache.TryGetValue(type, out var cache)) return cache;
            var fields = new List<FieldInfo>();
            // Walks the base types up to MonoBehaviour. DeclaredOnly makes each type report only
            // its own fields, so private fields of base classes are found once each.
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Accepts a single Sound or any type that can be used as IEnumerable<Sound>,
                    // such as Sound[] or List<Sound>.
                    if (f.FieldType == typeof(Sound) || typeof(IEnumerable<Sound>).IsAssignableFrom(f.FieldType))
                        fields.Add(f);
                }
            }
            FieldCache[type] = fields;
            return fields;
        }

        private static string SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Characters not allowed in file names become '_', so "Head/Man" turns into
            // "Head_Man".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        // ------------------------------------------------------------------ //
        //  Decision (lancement des sons, selon les regles et la chance)
        // ------------------------------------------------------------------ //

        public static Decision Decide(Sound sound)
        {
            // A null result means the game plays its own sound unchanged.
            if (!Plugin.SonsActifs.Value || IsLoading || ClipCount == 0 || sound == null) return null;
            if (!Registry.TryGetValue(sound, out Target target)) return null;

            // In this mode no custom clip is chosen here: the result is either null or a Decision
            // that replaces the sound with silence.
            if (Plugin.ModeVue)
            {
                if (Plugin.DebugSons.Value)
                    Plugin.Log.LogInfo($"[son du jeu] {target.Enemy} / {target.Field}");

                var regle = MonsterActions.Get(target.Enemy, target.Field);
                if (regle != null)
                {
                    bool suitJoueur = SightSounds.OnEnemyAction(target.EnemyId, regle);
                    var reglagesMonstre = MonsterSettings.Get(target.Enemy);
                    // On ne touche pas au son du jeu si le monstre n'est pas active : il continue à tout faire
                    if (regle.Remplace && reglagesMonstre.Actif.Value)
                    {
                        // Silence replaces the game sound only while SightSounds reports the enemy
                        // following the player or while a custom clip of this enemy is active.
                        // This Decision leaves Follow and Root unset.
                        if (suitJoueur || IsEnemyPlaying(target.EnemyId)) return new Decision { Clip = Silence, Reglages = reglagesMonstre };
                    }
                    return null;  // son laisse
                }

                // Pas de regle (pas, hurlement, respiration...) : on compte les attaques
                if (IsAttack(target.Field))
                    SightSounds.OnEnemyAttack(target.EnemyId);
                return null;
            }

            var reglages = MonsterSettings.Get(target.Enemy);
            if (!reglages.Actif.Value) return null;

            // The lookup order is the exact sound folder, then the enemy folder, then the shared
            // folder. Example: enemy "Bob" with field "Hurt" tries "bob/hurt", then "bob", then
            // "_touslesmonstres"; the last two are used only if InclurePas is set or the field is
            // not matched by an ignored word.
            string cle = target.Enemy.ToLowerInvariant() + "/" + target.Field.ToLowerInvariant();
            Clips.TryGetValue(cle, out List<AudioClip> liste);
            if (liste == null && (reglages.InclurePas.Value || !IsIgnored(target.Field.ToLowerInvariant())))
            {
                if (!Clips.TryGetValue(target.Enemy.ToLowerInvariant(), out liste))
                    Clips.TryGetValue(DossierTous.ToLowerInvariant(), out liste);
            }
            if (liste == null || liste.Count == 0) return null;

            var dec = new Decision { Reglages = reglages, Follow = target.Follow, Root = target.Root };
            // Chance is a percentage. With a chance of 30, rolls under 30 go on to pick a clip,
            // and a chance of 0 never does.
            if (UnityEngine.Random.Range(0f, 100f) >= EffectiveChance(reglages))
            {
                // The roll failed: BaseReduite is set, Clip is left null, and no ActivePlay is
                // recorded.
                dec.BaseReduite = true;
                return dec;
            }

            CleanupActive();
            // An enemy that already has an active clip gets an empty list. Otherwise, clips
            // currently playing for any enemy are excluded.
            List<AudioClip> choisissables = Active.Any(a => a.EnemyId == target.EnemyId)
                ? new List<AudioClip>()
                : liste.Where(c => c != null && !Active.Any(a => a.Clip == c)).ToList();
            if (choisissables.Count == 0) { dec.BaseReduite = true; return dec; }

            AudioClip clip = choisissables[UnityEngine.Random.Range(0, choisissables.Count)];
            dec.Clip = clip;
            // Provisional end time: a 3 s clip started at time 10 ends at 13.2 until ConfirmPlay
            // recomputes it.
            dec.Play = new ActivePlay { EnemyId = target.EnemyId, Clip = clip, Start = Time.time, End = Time.time + clip.length + 0.2f };
            Active.Add(dec.Play);
            return dec;
        }

        /// <summary>Choisit un son du monstre/dossier, sans tenir compte de la chance ni de l'audibilite.</summary>
        public static AudioClip PickSightClip(string monstreNom, int enemyId, out ActivePlay play)
        {
            play = null;
            // Unlike Decide, this method ignores the chance roll and the enemy's Actif setting.
            if (IsLoading || ClipCount == 0) return null;

            var liste = ClassicClips(monstreNom);
            if (liste.Count == 0) return null;

            CleanupActive();
            // Keeps the rule of one active clip per enemy.
            if (Active.Any(a => a.EnemyId == enemyId)) return null;
            List<AudioClip> choisissables = liste.Where(c => c != null && !Active.Any(a => a.Clip == c)).ToList();
            if (choisissables.Count == 0) return null;

            AudioClip clip = choisissables[UnityEngine.Random.Range(0, choisissables.Count)];
            play = new ActivePlay { EnemyId = enemyId, Clip = clip, Start = Time.time, End = Time.time + clip.length + 0.2f };
            Active.Add(play);
            return clip;
        }

        /// <summary>Sons du monstre pour son comportement classique (pas, rencontre, etc.) : son dossier.</summary>
        public static List<AudioClip> ClassicClips(string monstreNom)
        {
            // Uses only the enemy's own top-level folder, without reserved clips and without
            // subfolder keys. The shared folder is used only when nothing is left.
            List<AudioClip> liste = Clips.TryGetValue(monstreNom.ToLowerInvariant(), out List<AudioClip> c)
                ? c.Where(cl => cl != null && !MonsterActions.IsReserved(monstreNom, cl)).ToList()
                : new List<AudioClip>();
            if (liste.Count == 0 && Clips.TryGetValue(DossierTous.ToLowerInvariant(), out List<AudioClip> tous))
                liste = tous.Where(cl => cl != null).ToList();
            return liste;
        }

        // ---------------- Sons par monstre et par action ---------------- //

        /// <summary>
        /// Choisit un son pour une action d'un monstre (rencontre, poursuite, attaque, coup...).
        /// </summary>
        public static AudioClip PickActionClip(MonsterActions.Rule regle, string monstreNom, int enemyId, out ActivePlay play)
        {
            play = null;
            if (IsLoading || regle == null) return null;

            // The rule's clips come first, and the classic clips are added when Classiques is set;
            // Distinct then drops any clip that appears twice.
            var liste = new List<AudioClip>(regle.Clips);
            if (regle.Classiques) liste.AddRange(ClassicClips(monstreNom));
            liste = liste.Where(c => c != null).Distinct().ToList();
            if (liste.Count == 0) return null;

            CleanupActive();
            // Une autre action est deja en cours avec ce monstre
            if (regle.Prioritaire) StopEnemySounds(enemyId);
            else if (Active.Any(a => a.EnemyId == enemyId)) return null;

            var choisissables = liste.Where(c => !Active.Any(a => a.Clip == c)).ToList();
            // A priority action may reuse a clip even if it is playing for another enemy.
            if (choisissables.Count == 0 && regle.Prioritaire) choisissables = liste;
            if (choisissables.Count == 0) return null;

            AudioClip clip = choisissables[UnityEngine.Random.Range(0, choisissables.Count)];
            play = new ActivePlay { EnemyId = enemyId, Clip = clip, Start = Time.time, End = Time.time + clip.length + 0.2f };
            Active.Add(play);
            return clip;
        }

        /// <summary>Chance par defaut (parametres du monstre).</summary>
        public static float EffectiveChance(MonsterSettings reglages)
        {
            // Returns the configured percentage unchanged; Decide compares it against a roll from
            // 0 to 100.
            return reglages.Chance.Value;
        }

        /// <summary>Ajuste la duree une fois le son joue.</summary>
        public static void ConfirmPlay(ActivePlay play, AudioSource source)
        {
            if (play == null) return;
            // Without a source nothing plays, so the record is dropped and the enemy is free
            // again.
            if (source == null) { Active.Remove(play); return; }
            // Example: a 3 s clip at pitch 2 plays for 1.5 s and ends 1.6 s after now. The 0.05
            // floor keeps the division finite even at pitch 0.
            play.Source = source;
            // La duree reelle depend de la vitesse de lecture (pitch)
            play.End = Time.time + play.Clip.length / Mathf.Max(Mathf.Abs(source.pitch), 0.05f) + 0.1f;
        }

        private static void CleanupActive()
        {
            // An entry is removed when it is past End, its clip was destroyed, it has no source
            // 0.5 s after starting, or its source has stopped and 0.2 s have passed since it
            // started.
            float now = Time.time;
            // Nettoyage strict : on ne garde que les sons encore vraiment en train de jouer
            // (une mauvaise duree ne doit jamais bloquer plus de quelques dixiemes de seconde)
            Active.RemoveAll(a => now > a.End || a.Clip == null
                || (a.Source == null && now - a.Start > 0.5f)
                || (a.Source != null && !a.Source.isPlaying && now - a.Start > 0.2f));
        }

        /// <summary>Vide la liste des sons en cours (changement de niveau / etat de jeu).</summary>
        public static void ClearActive()
        {
            // Unlike StopEnemySounds, nothing is stopped here; the records are only dropped.
            Active.Clear();
        }

        /// <summary>Choisit un son quelconque (tous les monstres confondus), ou null s'il n'y en a pas.</summary>
        public static AudioClip PickAnyClip()
        {
            // Draws from every key together, including subfolder keys and the shared folder.
            var tous = Clips.Values.SelectMany(l => l).Where(c => c != null).ToList();
            return tous.Count > 0 ? tous[UnityEngine.Random.Range(0, tous.Count)] : null;
        }

        /// <summary>Sons disponibles pour un monstre (son dossier + son sous-dossier).</summary>
        public static List<AudioClip> ClipsForMonster(string monstre)
        {
            // Matches "bob" and "bob/anything", but not "bobby".
            string prefixe = monstre.ToLowerInvariant();
            return Clips
                .Where(kv => kv.Key == prefixe || kv.Key.StartsWith(prefixe + "/"))
                .SelectMany(kv => kv.Value)
                .Where(c => c != null).ToList();
        }

        /// <summary>Noms des monstres connus.</summary>
        public static List<string> MonsterNames()
        {
            return KnownEnemies.OrderBy(n => n).ToList();
        }

        public static string MonsterFolder(string monstre)
        {
            return Path.Combine(SonsRoot, monstre);
        }

        /// <summary>Vrai si un son de ce monstre est en cours de lecture.</summary>
        public static bool IsEnemyPlaying(int enemyId)
        {
            // Runs cleanup first, so entries for clips that have finished do not count.
            CleanupActive();
            return Active.Any(a => a.EnemyId == enemyId);
        }

        /// <summary>Stoppe les sons d'un monstre.</summary>
        public static void StopEnemySounds(int enemyId)
        {
            // Copied with ToList because entries are removed from Active inside the loop.
            foreach (ActivePlay a in Active.Where(a => a.EnemyId == enemyId).ToList())
            {
                if (a.Source != null) a.Source.Stop();
                Active.Remove(a);
            }
        }

        /// <summary>Sons d'une cle "monstre" ou "monstre/dossier".</summary>
        public static List<AudioClip> GetClips(string cle)
        {
            // Returns the stored list itself, not a copy, or null when the key has no clips.
            return Clips.TryGetValue(cle.ToLowerInvariant(), out List<AudioClip> liste) ? liste : null;
        }

        private static bool IsAttack(string soundName)
        {
            string name = soundName.ToLowerInvariant();
            // The setting is a comma-separated list matched as substrings: the word "attack"
            // matches a field named "soundAttackBite".
            foreach (string mot in Plugin.MotsAttaque.Value.Split(','))
            {
                string m = mot.Trim().ToLowerInvariant();
                if (m.Length > 0 && name.Contains(m)) return true;
            }
            return false;
        }

        private static bool IsIgnored(string soundName)
        {
            // An empty setting ignores nothing. The caller passes the sound name already
            // lowercased, and each word is lowercased before it is compared.
            string liste = Plugin.MotsIgnores.Value;
            if (string.IsNullOrWhiteSpace(liste)) return false;
            foreach (string mot in liste.Split(','))
            {
                string m = mot.Trim().ToLowerInvariant();
                if (m.Length > 0 && soundName.Contains(m)) return true;
            }
            return false;
        }
    }
}
