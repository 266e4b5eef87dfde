/*
 * Builds the GoofySounds menu with MenuLib. Init puts a button in the main menu and the escape
 * menu, and both open the same main page. The main page's toggles and sliders write straight into
 * Plugin config entries, and it links to a list page with one button per monster name known to
 * CustomSounds. Each of those buttons opens a page bound to that monster's MonsterSettings. Two
 * static fields are shared across pages: a status label, recreated whenever the main page opens,
 * and one preview AudioSource, created once and then reused.
 */
using System.Collections;
using System.IO;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace GoofySounds;

// Le menu GoofySounds dans le menu principal et le menu escape : les réglages généraux, et une page
// PAR monstre : chance, volume, portée, et raccourci vers son dossier.
internal static class ModMenu
{
    /// <summary>
    /// Points at the label made by the latest opening of the main page. SetStatus writes into it
    /// and does nothing while it is null, which is the case before the main page has ever been
    /// opened.
    /// </summary>
    private static REPOLabel _statusLabel;
    /// <summary>
    /// Created lazily by PlayPreview on the Plugin's GameObject and then reused, so starting one
    /// test cuts off the one before.
    /// </summary>
    private static AudioSource _previewSource;

    public static void Init()
    {
        // The Vector2 values place the button in each menu; both buttons call the same OpenPage.
        MenuAPI.AddElementToMainMenu(parent => { MenuAPI.CreateREPOButton("GoofySounds", OpenPage, parent, new Vector2(550f, 22f)); });
        MenuAPI.AddElementToEscapeMenu(parent => { MenuAPI.CreateREPOButton("GoofySounds", OpenPage, parent, new Vector2(126f, 86f)); });
    }

    // ==========================================================================
    // Page principale
    // ==========================================================================
    private static void OpenPage()
    {
        var page = MenuAPI.CreateREPOPopupPage("GoofySounds", REPOPopupPage.PresetSide.Left, false, true, 1.5f);

        page.AddElementToScrollView(sv => MenuAPI.CreateREPOLabel("<b>Sons perso des monstres</b>", sv, Vector2.zero).rectTransform);
        // The callback sets the config entry as soon as the toggle changes. The last argument only
        // sets the shown value when the page is built, and the sliders below follow the same
        // pattern.
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOToggle("Sons perso", b => Plugin.SonsActifs.Value = b,
                                                                 sv, Vector2.zero, "ON", "OFF",
                                                                 Plugin.SonsActifs.Value).rectTransform);

        page.AddElementToScrollView(sv => MenuAPI.CreateREPOSlider("Volume", "Volume de tes sons",
                                                                 v => Plugin.VolumePourcent.Value = v, sv,
                                                                 Vector2.zero, 0, 200, Plugin.VolumePourcent.Value, "", "%").rectTransform);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOSlider("Portée", "Distance d'écoute de tes sons",
                                                                 v => Plugin.PorteeSons.Value = v, sv,
                                                                 Vector2.zero, 5, 100, Plugin.PorteeSons.Value, "", " m").rectTransform);

        page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton("Réglages par monstre >", OpenMonsterListPage, sv, Vector2.zero).rectTransform, 10f);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton("Recharger les sons", Reload, sv, Vector2.zero).rectTransform, 10f);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton("Ouvrir le dossier des sons", () => OpenFolder(CustomSounds.SonsRoot), sv, Vector2.zero).rectTransform);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton("Tester un son au hasard", PlayRandomPreview, sv, Vector2.zero).rectTransform);
        page.AddElementToScrollView(sv =>
        {
            // A new label is made on each opening. It shows the status as it was at that moment,
            // and later SetStatus calls reach only this newest label.
            _statusLabel = MenuAPI.CreateREPOLabel(CustomSounds.Status, sv, Vector2.zero);
            return _statusLabel.rectTransform;
        }, 10f);

        // Onglet « Divers » : tout ce qui n'a pas sa place dans les sons des monstres.
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOLabel("<b>Divers</b>", sv, Vector2.zero).rectTransform, 20f);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOToggle("Texte à l'écran", b => Plugin.AfficherTexte.Value = b,
                                                                 sv, Vector2.zero, "ON", "OFF",
                                                                 Plugin.AfficherTexte.Value).rectTransform);

        // Added with AddElement rather than to the scroll view; it closes only this page.
        page.AddElement(parent => MenuAPI.CreateREPOButton("Retour", () => page.ClosePage(true), parent, new Vector2(77f, 34f)));
        page.OpenPage(false);
    }

    // ==========================================================================
    // Page « Réglages par monstre »
    // ==========================================================================
    private static void OpenMonsterListPage()
    {
        var page = MenuAPI.CreateREPOPopupPage("Monstres", REPOPopupPage.PresetSide.Right, false, false, 1.5f);

        // With no names yet, only the hint label is added and the loop does nothing.
        var monstres = CustomSounds.MonsterNames();
        if (monstres.Count == 0)
            page.AddElementToScrollView(sv => MenuAPI.CreateREPOLabel("Lance une partie pour détecter les monstres", sv, Vector2.zero).rectTransform);
        foreach (var monstre in monstres)
        {
            // The text is computed when the list is built, so changing a monster's toggle shows up
            // here only once the list is reopened.
            page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton(
                                                MonsterButtonText(monstre), () => OpenMonsterPage(monstre), sv, Vector2.zero).rectTransform);
        }
        page.AddElement(parent => MenuAPI.CreateREPOButton("Retour", () => page.ClosePage(true), parent, new Vector2(390f, 34f)));
        page.OpenPage(true);
    }

    private static string MonsterButtonText(string monstre)
    {
        var reglages = MonsterSettings.Get(monstre);
        var n = CustomSounds.ClipsForMonster(monstre).Count;
        // OFF in red wins whatever the clip count. When enabled, 3 clips gives "name (3)" in
        // green, and 0 clips gives the bare name.
        var marque = !reglages.Actif.Value ? " <color=#ff5555>OFF</color>"
                   : (n > 0 ? $" <color=#55ff55>({n})</color>" : "");
        return monstre + marque;
    }

    private static void OpenMonsterPage(string monstre)
    {
        var reglages = MonsterSettings.Get(monstre);
        // Starts null and is set only when the last scroll element is built. The test button's
        // closure reads the variable when clicked, and SetLabel ignores null.
        REPOLabel infoLabel = null;
        var page = MenuAPI.CreateREPOPopupPage(monstre, REPOPopupPage.PresetSide.Right, false, false, 1.5f);

        page.AddElementToScrollView(sv => MenuAPI.CreateREPOToggle("Sons perso", b => reglages.Actif.Value = b,
                                                                 sv, Vector2.zero, "ON", "OFF",
                                                                 reglages.Actif.Value).rectTransform);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOSlider("Chance", "Chance pour ce monstre",
                                                                 v => reglages.Chance.Value = v, sv,
                                                                 Vector2.zero, 0, 100, reglages.Chance.Value, "", "%").rectTransform);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOSlider("Volume", "Volume pour ce monstre",
                                                                 v => reglages.Volume.Value = v, sv,
                                                                 Vector2.zero, 0, 200, reglages.Volume.Value, "", "%").rectTransform);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOSlider("Portée", "0 = portée générale",
                                                                 v => reglages.Portee.Value = v, sv,
                                                                 Vector2.zero, 0, 150, reglages.Portee.Value, "", " m").rectTransform);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton("Ouvrir son dossier", () => OpenFolder(CustomSounds.MonsterFolder(monstre)), sv, Vector2.zero).rectTransform, 10f);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton("Tester un de ses sons", () =>
        {
            var clips = CustomSounds.ClipsForMonster(monstre);
            if (clips.Count == 0) { SetLabel(infoLabel, "Aucun son perso pour ce monstre"); return; }
            // The int overload of Random.Range excludes the upper bound, so with 3 clips the index
            // is 0, 1 or 2. An empty list has already returned above.
            var clip = clips[Random.Range(0, clips.Count)];
            PlayPreview(clip, reglages);
            SetLabel(infoLabel, "Lecture : " + clip.name);
        }, sv, Vector2.zero).rectTransform);
        page.AddElementToScrollView(sv =>
        {
            var n = CustomSounds.ClipsForMonster(monstre).Count;
            // The count is read once at build time. With 0, the label points the user to the
            // _TousLesMonstres folder.
            infoLabel = MenuAPI.CreateREPOLabel(n > 0 ? $"{n} son(s) perso" : "Pas de son perso (utilise _TousLesMonstres)", sv, Vector2.zero);
            return infoLabel.rectTransform;
        }, 10f);

        page.AddElement(parent => MenuAPI.CreateREPOButton("Retour", () => page.ClosePage(true), parent, new Vector2(390f, 34f)));
        page.OpenPage(true);
    }

    private static void SetLabel(REPOLabel label, string text)
    {
        if (label != null && label.labelTMP != null) label.labelTMP.text = text;
    }

    // ==========================================================================
    // Boutons généraux
    // ==========================================================================
    private static void Reload()
    {
        // While a load is running, a click does nothing, so two reload coroutines never overlap.
        if (CustomSounds.IsLoading) return;
        // ModMenu is static and cannot run coroutines itself, so the Plugin's MonoBehaviour hosts
        // it.
        Plugin.Instance.StartCoroutine(ReloadAndRefresh());
    }

    private static IEnumerator ReloadAndRefresh()
    {
        SetStatus("Chargement...");
        // Yielding the enumerator waits for the whole reload before the final status replaces
        // "Chargement...".
        yield return CustomSounds.ReloadAll();
        SetStatus(CustomSounds.Status);
    }

    private static void SetStatus(string text)
    {
        if (_statusLabel != null && _statusLabel.labelTMP != null) _statusLabel.labelTMP.text = text;
    }

    private static void OpenFolder(string path)
    {
        try
        {
            // Creating the folder first means opening never targets a missing path; this also
            // makes empty monster folders on demand.
            Directory.CreateDirectory(path);
            // The local path becomes a file URI for OpenURL. Any failure here or in
            // CreateDirectory is only logged as a warning.
            Application.OpenURL(new System.Uri(path).AbsoluteUri);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Impossible d'ouvrir le dossier : " + e.Message); }
    }

    private static void PlayRandomPreview()
    {
        var clip = CustomSounds.PickAnyClip();
        // A null clip here means nothing is loaded at all, so the status asks for files and a
        // reload.
        if (clip == null) { SetStatus("Aucun son chargé : ajoute des fichiers puis recharge !"); return; }
        // Null settings because this test is not tied to a monster.
        PlayPreview(clip, null);
        SetStatus("Lecture : " + clip.name);
    }

    // Joue un son en aperçu, puis le passe à AttachPerso avec les réglages du monstre.
    private static void PlayPreview(AudioClip clip, MonsterSettings reglages)
    {
        if (_previewSource == null)
        {
            _previewSource = Plugin.Instance.gameObject.AddComponent<AudioSource>();
            _previewSource.spatialBlend = 0f; // entendu partout
            _previewSource.ignoreListenerPause = true; // le test marche même menu ouvert
        }
        // Stopping before swapping the clip cuts off any test still playing. The volume is reset
        // to 1 each time before AttachPerso receives the settings, which are null for the general
        // test.
        _previewSource.Stop();
        _previewSource.volume = 1f;
        _previewSource.clip = clip;
        _previewSource.Play();
        SoundController.AttachPerso(_previewSource, clip, reglages, null);
    }
}
