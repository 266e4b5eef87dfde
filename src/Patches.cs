using HarmonyLib;
using UnityEngine;

namespace GoofySounds;

// Les points d'entrée dans le jeu : un niveau qui commence, un monstre qui apparaît, un son joué.
[HarmonyPatch(typeof(EnemyDirector), "Awake")]
internal static class EnemyDirectorPatch
{
    // Nouveau niveau : les dossiers de tous les monstres, et plus aucun son en cours.
    private static void Postfix(EnemyDirector __instance)
    {
        CustomSounds.ScanEnemyPrefabs(__instance);
        CustomSounds.ClearActive();
    }
}

[HarmonyPatch(typeof(EnemyParent), "Awake")]
internal static class EnemyParentPatch
{
    private static void Postfix(EnemyParent __instance) => CustomSounds.RegisterEnemy(__instance);
}

[HarmonyPatch(typeof(Sound), nameof(Sound.Play))]
internal static class SoundPlayPatch
{
    // Le son perso prend la place de celui du jeu, sur la source que le jeu vient de lancer.
    private static void Postfix(Sound __instance, AudioSource __result)
    {
        if (__result == null) return;
        var decision = CustomSounds.Decide(__instance);
        if (decision == null) return;
        if (decision.Clip != null)
        {
            __result.Stop();
            __result.clip = decision.Clip;
            __result.Play();
            SoundController.AttachPerso(__result, decision.Clip, decision.Reglages, decision.Follow);
            CustomSounds.ConfirmPlay(decision.Play, __result);
        }
        // Pas de chance ou rien à choisir : le son du jeu, en plus bas.
        else if (decision.BaseReduite) __result.volume *= 0.5f;
    }
}
