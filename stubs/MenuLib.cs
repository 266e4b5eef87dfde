// Remplaçant de MenuLib (MenuLib, MenuLib.MonoBehaviors), la bibliothèque de menus d'un autre mod,
// écrit d'après les appels de src/ModMenu.cs : chaque élément est un GameObject sous son parent, un
// clic, une bascule ou un curseur appelle l'action de l'élément. Rien n'est dessiné : l'hôte ouvre le
// menu du jeu (OuvrirMenu) et lit les pages ouvertes (REPOPopupPage.Ouvertes).
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MenuLib
{
    public static class MenuAPI
    {
        private static readonly List<Action<Transform>> Principal = [], Echap = [];
        private static GameObject _menu;

        public static void AddElementToMainMenu(Action<Transform> builder) => Principal.Add(builder);
        public static void AddElementToEscapeMenu(Action<Transform> builder) => Echap.Add(builder);

        // Côté hôte : le jeu ouvre son menu principal ou son menu échap, à la place de tout autre.
        public static Transform OuvrirMenu(bool echap)
        {
            foreach (var page in REPOPopupPage.Ouvertes.ToList()) page.ClosePage(false);
            Object.Destroy(_menu);
            _menu = new GameObject(echap ? "Menu échap" : "Menu principal", typeof(RectTransform));
            foreach (var builder in echap ? Echap : Principal) builder(_menu.transform);
            return _menu.transform;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            // localPosition is ignored in this stub, and the element is only parented. MenuLib
            // places it at that position under the parent.
            var bouton = Element<REPOButton>(text, parent);
            bouton.onClick = onClick;
            return bouton;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition,
                                                  string leftButtonText, string rightButtonText, bool defaultValue)
        {
            var bascule = Element<REPOToggle>(text, parent);
            (bascule.onToggle, bascule.leftButtonText, bascule.rightButtonText, bascule.state) = (onToggle, leftButtonText, rightButtonText, defaultValue);
            return bascule;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
                                                  Vector2 localPosition, int min, int max, int defaultValue, string prefix, string postfix)
        {
            var curseur = Element<REPOSlider>(text, parent);
            (curseur.onValueChanged, curseur.min, curseur.max, curseur.value, curseur.prefix, curseur.postfix) =
                (onValueChanged, min, max, Math.Clamp(defaultValue, min, max), prefix, postfix);
            return curseur;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition) => Element<REPOLabel>(text, parent);

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage,
                                                        bool pageDimmerVisibility, float spacing)
        {
            // The header text only names the object, and presetSide, shouldCachePage,
            // pageDimmerVisibility and spacing are ignored. MenuLib uses them for the page's
            // layout, caching and dimmer.
            var page = new GameObject(headerText, typeof(RectTransform)).AddComponent<REPOPopupPage>();
            page.defilement = new GameObject("Défilement", typeof(RectTransform)).transform;
            page.defilement.SetParent(page.transform);
            return page;
        }

        private static T Element<T>(string text, Transform parent) where T : REPOElement
        {
            var go = new GameObject(text, typeof(RectTransform));
            go.transform.SetParent(parent);
            var element = go.AddComponent<T>();
            element.labelTMP = go.AddComponent<TextMeshProUGUI>();
            element.labelTMP.text = text;
            return element;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class REPOButton : REPOElement
    {
        public Action onClick;
    }

    public class REPOToggle : REPOElement
    {
        internal Action<bool> onToggle;
        public string leftButtonText, rightButtonText;
        public bool state;

        public void SetState(bool value)
        {
            state = value;
            onToggle?.Invoke(value);
        }
    }

    public class REPOSlider : REPOElement
    {
        internal Action<int> onValueChanged;
        public int min, max, value;
        public string prefix, postfix;

        public void SetValue(int nouvelle)
        {
            value = Math.Clamp(nouvelle, min, max);
            onValueChanged?.Invoke(value);
        }
    }

    public class REPOLabel : REPOElement { }

    public class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }

        // Côté hôte : les pages ouvertes, celle du dessus en dernier.
        public static readonly List<REPOPopupPage> Ouvertes = [];
        internal Transform defilement;

        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f) => builder(defilement);
        public void AddElement(Action<Transform> builder) => builder(transform);

        public void OpenPage(bool openOnTop)
        {
            if (!openOnTop) foreach (var page in Ouvertes.ToList()) page.ClosePage(false);
            Ouvertes.Add(this);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            int i = Ouvertes.IndexOf(this);
            if (i < 0) return;
            foreach (var page in Ouvertes.Skip(i).Take(closePagesAddedOnTop ? int.MaxValue : 1).ToList())
            {
                Ouvertes.Remove(page);
                Destroy(page.gameObject);
            }
        }
    }
}
