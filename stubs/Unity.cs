// Stand-in du moteur Unity (UnityEngine, TMPro) : pas un moteur, seulement les objets, composants et
// appels dont le plug-in et l'exemple se servent. Le temps n'avance que quand l'hôte fait tourner une
// image (Moteur.ImageSuivante).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _dernierId;
        private readonly int _id = ++_dernierId;
        internal bool detruit;

        public string name { get; set; }

        public int GetInstanceID() => _id;

        // Comme dans Unity : un objet détruit vaut null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNul = a is null || a.detruit, bNul = b is null || b.detruit;
            return aNul || bNul ? aNul && bNul : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object autre) => ReferenceEquals(this, autre);
        public override int GetHashCode() => _id;

        // Détruit un GameObject (avec ses enfants et ses composants), un composant ou un clip.
        public static void Destroy(Object obj)
        {
            // In this stub, destruction happens at once, so the object reads as null right after
            // the call. Unity delays Object.Destroy until after the current Update loop.
            if (obj is GameObject go) go.Detruire();
            else if (obj is Component c) c.gameObject.composants.Remove(c);
            if (obj is not null) obj.detruit = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Tous.Where(g => g.activeInHierarchy).SelectMany(g => g.composants).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Tous = [];
        internal readonly List<Component> composants = [];
        private bool _actif = true;

        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            composants.Add(transform);
            Tous.Add(this);
        }

        public bool activeInHierarchy => _actif && !detruit && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake est appelé tout de suite quand l'objet est actif, sinon à sa première activation.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            composants.Add(c);
            if (activeInHierarchy && c is MonoBehaviour mb) mb.Eveiller();
            return c;
        }

        public void SetActive(bool value)
        {
            _actif = value;
            if (activeInHierarchy)
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>()) mb.Eveiller();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return [];
            return composants.OfType<T>()
                .Concat(transform.enfants.ToList().SelectMany(e => e.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal void Detruire()
        {
            foreach (var enfant in transform.enfants.ToList()) Destroy(enfant.gameObject);
            foreach (var c in composants) c.detruit = true;
            transform.SetParent(null);
            Tous.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        private bool _eveille;

        internal void Eveiller()
        {
            if (_eveille) return;
            _eveille = true;
            Appeler("Awake");
        }

        // Appelle un message d'Unity (Awake, Update, OnGUI), même privé, s'il existe.
        internal void Appeler(string message)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        // La coroutine est déroulée d'un coup, sous-coroutines comprises (les requêtes sont déjà finies).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator sous) StartCoroutine(sous);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public class AsyncOperation { }

    public class Transform : Component
    {
        internal readonly List<Transform> enfants = [];
        private Vector3 _local;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            // Only the parents' offsets are added. Unity's Transform also applies each parent's
            // rotation and scale.
            get => parent == null ? _local : parent.position + _local;
            set => _local = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform p)
        {
            var monde = position;
            parent?.enfants.Remove(this);
            parent = p;
            p?.enfants.Add(this);
            position = monde;
        }
    }

    public class RectTransform : Transform { }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => default;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Tirage = new();
        /// <summary>
        /// This excludes max, unlike Unity's float Range, which can also return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Tirage.NextDouble() * (max - min);
        public static int Range(int min, int max) => max > min ? Tirage.Next(min, max) : min;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Application
    {
        /// <summary>
        /// The URL is only printed here; Unity's OpenURL opens it in the system's handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("ouvre: " + url);
    }

    public static class GUI
    {
        internal static readonly List<string> Textes = [];
        /// <summary>
        /// Nothing is drawn: the text is only collected for Moteur.Ecran, whereas Unity draws it in
        /// the rectangle.
        /// </summary>
        public static void Label(Rect position, string text) => Textes.Add(text);
    }

    // Côté hôte : ce que fait la boucle du moteur à chaque image.
    public static class Moteur
    {
        // Le texte dessiné à l'écran par les OnGUI de la dernière image.
        public static string Ecran { get; private set; } = "";

        public static void ImageSuivante(float secondes)
        {
            Time.time += secondes;
            var actifs = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var mb in actifs) mb.Appeler("Update");
            GUI.Textes.Clear();
            foreach (var mb in actifs) mb.Appeler("OnGUI");
            Ecran = string.Join(" / ", GUI.Textes);
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
