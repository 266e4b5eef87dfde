using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GoofySounds;

// _actions.txt : relie des sons du jeu à des fichiers perso d'un monstre.
//
// Une ligne par action dans le fichier <monstre>/_actions.txt :
//
//   Son-du-jeu = fichier.ogg, fichier 2.ogg     → un de ces fichiers du dossier du monstre
//   Son-du-jeu = *                              → les sons classiques du jeu
//   Son-du-jeu = *, mon-fichier.ogg             → les classiques et un fichier à toi
//   Son 1, Son 2 = ...                          → la même action pour plusieurs sons du jeu
//   !Son-du-jeu = ...                           → action prioritaire
//   ~Son-du-jeu = ...                           → action qui remplace le son du jeu
//
// Les lignes vides et celles qui commencent par # sont ignorées.
internal static class MonsterActions
{
    public const string Fichier = "_actions.txt";

    // monstre (minuscules) → son du jeu (minuscules) → règle.
    private static readonly Dictionary<string, Dictionary<string, Rule>> Rules = new();

    // monstre (minuscules) → fichiers pris par une règle (noms sans extension, minuscules).
    private static readonly Dictionary<string, HashSet<string>> Reserved = new();

    internal class Rule
    {
        public List<AudioClip> Clips = [];   // fichiers perso à jouer
        public bool Classiques;              // lignes « son du jeu = * » : jouer les classiques en plus
        public bool Prioritaire;             // ligne préfixée « ! »
        public bool Remplace;                // ligne préfixée « ~ »
        public string Texte;                 // la ligne du fichier
    }

    // Charge <monstre>/_actions.txt depuis les dossiers déjà chargés.
    public static void Load(string sonsRoot, Func<string, List<AudioClip>> clipsDuDossier)
    {
        // Every load starts from empty, so a rule or file removed from _actions.txt does not
        // survive a reload.
        Rules.Clear();
        Reserved.Clear();
        foreach (var dossier in Directory.GetDirectories(sonsRoot))
        {
            var fichier = Path.Combine(dossier, Fichier);
            if (!File.Exists(fichier)) continue;
            var monstre = Path.GetFileName(dossier).ToLowerInvariant();
            // Clips are matched only among the monster's own folder, which must already be loaded.
            // A missing folder becomes an empty list, so every named file is then reported as not
            // found.
            var clips = clipsDuDossier(monstre) ?? [];
            var table = new Dictionary<string, Rule>();
            var reserves = new HashSet<string>();
            foreach (var ligne in File.ReadAllLines(fichier))
            {
                var l = ligne.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                // Only the first '=' splits the line, so any later '=' becomes part of the file
                // list.
                int i = l.IndexOf('=');
                if (i < 0) continue;
                var sons = l[..i].Trim();
                var fichiers = l[(i + 1)..].Trim();
                var regle = new Rule { Texte = l };
                // The prefixes can be stacked and in any order: "!~Son" sets both flags.
                while (sons.Length > 0 && (sons[0] == '!' || sons[0] == '~')) // une ou plusieurs options : remplacement, priorité…
                {
                    if (sons[0] == '!') regle.Prioritaire = true; else regle.Remplace = true;
                    sons = sons[1..].Trim();
                }
                foreach (var f in fichiers.Split(','))
                {
                    var nom = f.Trim();
                    if (nom.Length == 0) continue;
                    if (nom == "*") { regle.Classiques = true; continue; }
                    var sansExt = Path.GetFileNameWithoutExtension(nom).ToLowerInvariant();
                    // Matching ignores the extension and letter case, so "Cri.OGG" picks up the
                    // clip named "cri".
                    var clip = clips.FirstOrDefault(c => c != null && c.name.ToLowerInvariant() == sansExt);
                    if (clip == null) { Plugin.Log.LogWarning($"[actions] {Path.GetFileName(dossier)} : fichier \"{nom}\" introuvable dans le dossier"); continue; }
                    regle.Clips.Add(clip);
                    reserves.Add(sansExt);
                }
                // A "~" line with no files is kept, because replacing the game's sound with
                // nothing is a rule in its own right.
                if (regle.Clips.Count == 0 && !regle.Classiques && !regle.Remplace) continue; // rien joué ET rien remplacé : la ligne ne fait rien
                foreach (var s in sons.Split(','))
                {
                    var son = s.Trim().ToLowerInvariant();
                    // The same Rule object is shared by every sound named on the line. If a sound
                    // appears again on a later line, the later line wins.
                    if (son.Length > 0) table[son] = regle;
                }
            }
            // A file that yields no rule leaves the monster absent from both tables, so IsReserved
            // returns false for all of its clips.
            if (table.Count > 0)
            {
                Rules[monstre] = table;
                Reserved[monstre] = reserves;
                Plugin.Log.LogInfo($"[actions] {Path.GetFileName(dossier)} : {table.Count} son(s) du jeu avec une action");
            }
        }
    }

    public static Rule Get(string monstre, string sonDuJeu)
    {
        // Both keys are lowercased, matching how Load stored them. Null means no rule, and the
        // game's sound plays as normal.
        return Rules.TryGetValue(monstre.ToLowerInvariant(), out var t)
               && t.TryGetValue(sonDuJeu.ToLowerInvariant(), out var r) ? r : null;
    }

    public static bool IsReserved(string monstre, AudioClip clip) =>
        clip != null && Reserved.TryGetValue(monstre.ToLowerInvariant(), out var s)
                     && s.Contains(clip.name.ToLowerInvariant());
}
