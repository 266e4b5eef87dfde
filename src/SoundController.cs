using System.Runtime.CompilerServices;
using UnityEngine;

namespace GoofySounds;

// Applique à un son perso le volume et la portée (généraux et du monstre), et le fait suivre le monstre.
internal static class SoundController
{
    // Le volume qu'avait la source quand son clip lui a été donné : un nouvel appel pour le même son
    // (la musique qu'on suit) part de lui, sans multiplier une seconde fois.
    private static readonly ConditionalWeakTable<AudioSource, Depart> Departs = new();
    private static AudioSource _dernier;

    private class Depart
    {
        public AudioClip Clip;
        public float Volume;
    }

    // Le nom du dernier son perso lancé (pas le silence), tant qu'il joue.
    public static string TexteEnCours => _dernier != null && _dernier.isPlaying ? _dernier.clip.name : null;

    public static void AttachPerso(AudioSource source, AudioClip clip, MonsterSettings reglages, Transform suivre)
    {
        if (source == null || clip == null) return;
        if (!Departs.TryGetValue(source, out var depart) || depart.Clip != clip)
        {
            Departs.AddOrUpdate(source, depart = new Depart { Clip = clip, Volume = source.volume });
            if (clip != CustomSounds.Silence) _dernier = source;
        }
        float volumeMonstre = reglages != null ? reglages.Volume.Value / 100f : 1f;
        source.volume = depart.Volume * Plugin.VolumePourcent.Value / 100f * volumeMonstre;
        source.maxDistance = reglages != null && reglages.Portee.Value > 0 ? reglages.Portee.Value : Plugin.PorteeSons.Value;
        // Le son vient du monstre et part avec lui tant qu'il joue.
        if (suivre != null && source.transform.parent != suivre)
        {
            source.transform.SetParent(suivre);
            source.transform.position = suivre.position;
        }
    }
}
