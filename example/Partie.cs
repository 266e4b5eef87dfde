// Le jeu de l'exemple : un joueur, trois monstres (Rodeur, Oeil, Bouche) et le menu, menés par les
// commandes tapées (voir le README). C'est aussi par lui que les tests jouent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;
using static System.FormattableString;
using Object = UnityEngine.Object;

/// <summary>
/// Partie keeps the spawned monsters by the name typed in the command, the current level's
/// director, the player and the open menu's root. Each Executer call changes these and then runs
/// one frame.
/// </summary>
public class Partie
{
    private static readonly string[] Monstres = ["Rodeur", "Oeil", "Bouche"];
    /// <summary>
    /// Holds the monsters spawned by apparait, keyed by their typed name, so each name holds at
    /// most one object. The director's prefab copies are not stored here.
    /// </summary>
    private readonly Dictionary<string, GameObject> _enJeu = [];
    /// <summary>
    /// The field initializer runs before the constructor body, so the player object exists before
    /// any plug-in wakes. It is only handed to EnemySlowMouth.UpdateState.
    /// </summary>
    private readonly PlayerAvatar _joueur = new GameObject("Joueur").AddComponent<PlayerAvatar>();
    private GameObject _directeur;
    private Transform _menu;

    // Comme BepInEx : chaque classe [BepInPlugin] devient un composant de son objet à lui.
    public Partie(string dossierConfig)
    {
        // This must be set before any plug-in component is added, because BaseUnityPlugin's
        // constructor combines it with the GUID to get the .cfg path.
        Paths.ConfigPath = System.IO.Path.GetFullPath(dossierConfig);
        var hote = new GameObject("BepInEx_Manager");
        // The host object is active, so AddComponent calls each plug-in's Awake right away.
        // Settings are bound and patches applied during this loop.
        foreach (var type in typeof(GoofySounds.Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            hote.AddComponent(type);
    }

    public void Executer(string ligne)
    {
        // Example: for "bascule Sons actifs ON", mots[0] is "bascule", reste is "Sons actifs ON",
        // texte is "Sons actifs" and valeur is "ON". With one word after the command, dernier is
        // -1, so texte and valeur are both the whole rest.
        string[] mots = ligne.Trim().Split(' ', 2);
        string reste = mots.Length > 1 ? mots[1].Trim() : "";
        int dernier = reste.LastIndexOf(' ');
        string texte = dernier > 0 ? reste[..dernier] : reste, valeur = reste[(dernier + 1)..];
        switch (mots[0])
        {
            case "niveau": Niveau(); break;
            case "apparait":
                // GetValueOrDefault gives null for a new name, and Destroy ignores null. A
                // repeated apparait destroys the old monster before building its replacement.
                Object.Destroy(_enJeu.GetValueOrDefault(reste));
                (_enJeu[reste] = Construire(reste)).SetActive(true);
                break;
            // An unknown name throws KeyNotFoundException from the indexer, and Program prints
            // that message.
            case "disparait": Object.Destroy(_enJeu[reste]); _enJeu.Remove(reste); break;
            case "son": JouerSon(texte, valeur); break;
            case "etat": ChangerEtat(_enJeu[texte], valeur); break;
            case "attendre":
                // Parsed with the invariant culture, so the decimal separator is always a dot.
                // Frames of 0.1 s run until under 0.001 s is left. "attendre 0.25" runs three
                // frames (0.25, 0.15 and 0.05 left), so 0.3 s passes.
                for (float t = float.Parse(reste, System.Globalization.CultureInfo.InvariantCulture); t > 0.001f; t -= 0.1f)
                    Moteur.ImageSuivante(0.1f);
                break;
            // Opening a menu closes every popup page and rebuilds the menu from its registered
            // builders. _menu keeps the root that Dessus falls back on.
            case "menu": _menu = MenuAPI.OuvrirMenu(false); break;
            case "echap": _menu = MenuAPI.OuvrirMenu(true); break;
            case "clic": Element<REPOButton>(reste).onClick(); break;
            // Only the exact word ON turns the toggle on; any other word turns it off.
            case "bascule": Element<REPOToggle>(texte).SetState(valeur == "ON"); break;
            // A value that is not an integer throws FormatException. The slider clamps the rest to
            // its min and max.
            case "curseur": Element<REPOSlider>(texte).SetValue(int.Parse(valeur)); break;
            default: throw new ArgumentException("commande inconnue : " + mots[0]);
        }
        // The closing zero-second frame lets every active behaviour's Update and OnGUI see the
        // change before Program reads sounds and screen text.
        Moteur.ImageSuivante(0f);
    }

    // Un niveau commence : ceux du niveau d'avant disparaissent, le directeur des monstres s'éveille.
    private void Niveau()
    {
        // Append adds the previous director, which is null on the first level and ignored by
        // Destroy.
        foreach (var go in _enJeu.Values.Append(_directeur)) Object.Destroy(go);
        _enJeu.Clear();
        _directeur = new GameObject("EnemyDirector");
        // The director stays inactive while its lists are filled. Its Awake, which the plug-in
        // patches to scan prefabs, therefore runs only at SetActive(true), once all three lists
        // hold a monster.
        _directeur.SetActive(false);
        var directeur = _directeur.AddComponent<EnemyDirector>();
        var listes = new[] { directeur.enemiesDifficulty1, directeur.enemiesDifficulty2, directeur.enemiesDifficulty3 };
        // Rodeur goes to difficulty 1, Oeil to 2 and Bouche to 3, one setup each. These prefab
        // copies stay inactive.
        for (int i = 0; i < Monstres.Length; i++)
            listes[i].Add(new EnemySetup { spawnObjects = [new PrefabRef { Prefab = Construire(Monstres[i]) }] });
        _directeur.SetActive(true);
    }

    // Un monstre tout prêt mais inactif ; chacun de ses Sound tient un clip du jeu d'une seconde.
    private static GameObject Construire(string nom)
    {
        var go = new GameObject(nom);
        // The object is made inactive before any component is added, so no Awake runs while it is
        // half-built. The caller activates it.
        go.SetActive(false);
        go.AddComponent<Enemy>();
        go.AddComponent<EnemyParent>().enemyName = nom;
        // An unknown name throws here, after the GameObject already exists.
        Component comportement = nom switch
        {
            "Oeil" => go.AddComponent<EnemyCeilingEye>(),
            "Bouche" => go.AddComponent<EnemySlowMouth>(),
            "Rodeur" => go.AddComponent<EnemyRodeur>(),
            _ => throw new ArgumentException("monstre inconnu : " + nom)
        };
        // Every public Sound field gets a one-second mono clip of 44100 samples at 44100 Hz. The
        // first five characters of the field name are dropped, so soundRoar gives the clip
        // jeu_roar.
        foreach (var champ in comportement.GetType().GetFields().Where(f => f.FieldType == typeof(Sound)))
            champ.SetValue(comportement, new Sound { Clip = AudioClip.Create("jeu_" + champ.Name[5..].ToLowerInvariant(), 44100, 1, 44100, false) });
        return go;
    }

    private void JouerSon(string nom, string champ)
    {
        var go = _enJeu[nom];
        // The first behaviour under the monster that has a public Sound field of that name plays
        // it at the monster's position. First throws when nothing matches.
        go.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType().GetField(champ)?.GetValue(c)).OfType<Sound>().First()
            .Play(go.transform.position);
    }

    private void ChangerEtat(GameObject go, string etat)
    {
        // Eye states are tried first, then mouth states through UpdateState, which also holds the
        // player in Possession. Any other name goes to the generic EnemyState, where an unknown
        // name makes Enum.Parse throw.
        var oeil = go.GetComponentInChildren<EnemyCeilingEye>(true);
        var bouche = go.GetComponentInChildren<EnemySlowMouth>(true);
        if (oeil != null && Enum.TryParse(etat, out EnemyCeilingEye.State etatOeil)) oeil.currentState = etatOeil;
        else if (bouche != null && Enum.TryParse(etat, out EnemySlowMouth.State etatBouche)) bouche.UpdateState(etatBouche, _joueur);
        else go.GetComponentInChildren<Enemy>(true).CurrentState = Enum.Parse<EnemyState>(etat);
    }

    // La page du dessus, sinon le menu ouvert.
    private Transform Dessus() => REPOPopupPage.Ouvertes.Count > 0 ? REPOPopupPage.Ouvertes[^1].transform : _menu;

    /// <summary>
    /// A label matches when, with its tags stripped, it equals the text or starts with the text
    /// followed by a space. It throws when no page or menu is open or nothing matches.
    /// </summary>
    private T Element<T>(string texte) where T : REPOElement =>
        Dessus()?.gameObject.GetComponentsInChildren<T>().FirstOrDefault(e => Sans(e.labelTMP.text) == texte || Sans(e.labelTMP.text).StartsWith(texte + " "))
        ?? throw new ArgumentException("pas d'élément « " + texte + " » ici");

    /// <summary>
    /// Removes everything from &lt; to the next &gt;, such as rich-text tags.
    /// </summary>
    private static string Sans(string texte) => Regex.Replace(texte, "<[^>]*>", "");

    /// <summary>
    /// Lists each playing source on an active object, with volume to two decimals and range in
    /// whole metres, named after the top of its hierarchy. Invariant always prints a dot as the
    /// decimal separator.
    /// </summary>
    public IEnumerable<string> SonsEnCours() =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).Select(s =>
            Invariant($"joue: {s.clip.name} | volume {s.volume:0.00} | portée {s.maxDistance:0} m | sur {Racine(s.transform).gameObject.name}"));

    private static Transform Racine(Transform t) => t.parent == null ? t : Racine(t.parent);

    public string Page()
    {
        var dessus = Dessus();
        // Returns null when neither a popup nor a menu is open; Program then prints nothing.
        if (dessus == null) return null;
        // Elements appear in hierarchy order. A toggle shows its left text when on and its right
        // text when off.
        var lignes = dessus.gameObject.GetComponentsInChildren<REPOElement>().Select(e => e switch
        {
            REPOButton => $"  [{Sans(e.labelTMP.text)}]",
            REPOToggle b => $"  {Sans(b.labelTMP.text)}: {(b.state ? b.leftButtonText : b.rightButtonText)}",
            REPOSlider c => $"  {Sans(c.labelTMP.text)}: {c.prefix}{c.value}{c.postfix}",
            _ => "  " + Sans(e.labelTMP.text)
        });
        // The "page <name>" header comes before the elements.
        return string.Join("\n", lignes.Prepend("page " + dessus.gameObject.name));
    }
}
