// Stand-in des classes du jeu que le plug-in nomme (espace de noms global) : des monstres sans
// intelligence, dont l'état est donné par l'hôte. Une méthode que le plug-in patche n'est jamais
// mise en ligne, pour que Harmony puisse la modifier.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sound
{
    public AudioClip Clip;
    public AudioSource Source;

    // Joue le clip sur une nouvelle source à cette position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position)
    {
        if (Clip == null) return null;
        Source = new GameObject("Son du jeu") { transform = { position = position } }.AddComponent<AudioSource>();
        Source.clip = Clip;
        Source.Play();
        return Source;
    }
}

public enum EnemyState { Roaming, Chase }

public class Enemy : MonoBehaviour
{
    private Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Roaming;

    private void Awake() => CenterTransform = transform;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class EnemyDirector : MonoBehaviour
{
    public List<EnemySetup> enemiesDifficulty1 = [], enemiesDifficulty2 = [], enemiesDifficulty3 = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class EnemySetup
{
    public List<PrefabRef> spawnObjects = [];
}

public class PrefabRef
{
    public GameObject Prefab { get; set; }
}

public class PlayerAvatar : MonoBehaviour { }

// Un monstre ordinaire, qui n'a que ses sons.
public class EnemyRodeur : MonoBehaviour
{
    public Sound soundRoar, soundAttack, soundFootstep;
}

public class EnemyCeilingEye : MonoBehaviour
{
    public enum State { Idle, AttachPlayer }

    public State currentState;
    public Sound soundStare;
}

public class EnemySlowMouth : MonoBehaviour
{
    public enum State { Idle, Possession, GoBackHome }

    public State currentState;
    public Sound soundSpew;
    private PlayerAvatar attachTarget;

    // En possession, la bouche tient le joueur.
    public void UpdateState(State etat, PlayerAvatar joueur)
    {
        currentState = etat;
        attachTarget = etat == State.Possession ? joueur : null;
    }
}
