/*
 * Binds the local BepInEx settings for aura visuals and exposes them as clamped static properties,
 * along with budgets derived from the quality level. Until Initialize binds the entries, each
 * property returns a built-in default, such as Haute quality or Cinematic enabled. Properties read
 * the entry on every access, so a changed value shows up on the next read.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MonsterLure;

internal static class AuraVisualSettings
{
    private static ConfigEntry<AuraQuality>? _quality;
    private static ConfigEntry<bool>? _blenderElements, _cinematic, _sculptedAuras;
    private static ConfigEntry<float>? _cinematicIntensity, _cinematicLocalStrength, _selfInspectionBoost;
    internal static bool SculptedAuras => _sculptedAuras?.Value ?? true;
    /// <summary>
    /// Clamped here as well, so the property stays within 1 to 2 whatever value is stored.
    /// </summary>
    internal static float SelfInspectionBoost => Mathf.Clamp(_selfInspectionBoost?.Value ?? 1.45f, 1f, 2f);
    internal static bool Cinematic => _cinematic?.Value ?? true;
    internal static float CinematicIntensity => Mathf.Clamp(_cinematicIntensity?.Value ?? .9f, 0f, 1.5f);
    internal static float CinematicLocalStrength => Mathf.Clamp01(_cinematicLocalStrength?.Value ?? .65f);
    internal static bool BlenderElements => _blenderElements?.Value ?? true;
    internal static AuraQuality Quality => _quality?.Value ?? AuraQuality.Haute;
    /// <summary>
    /// Haute takes the default arm of each switch: 14 elements, 40 particles, 65 curve points and a
    /// density of 0.9.
    /// </summary>
    internal static int ElementCount => Quality switch { AuraQuality.Basse => 6, AuraQuality.Moyenne => 10, AuraQuality.Ultra => 20, _ => 14 };
    internal static int ParticleLimit => Quality switch { AuraQuality.Basse => 12, AuraQuality.Moyenne => 24, AuraQuality.Ultra => 64, _ => 40 };
    internal static int CurvePoints => Quality switch { AuraQuality.Basse => 25, AuraQuality.Moyenne => 41, AuraQuality.Ultra => 97, _ => 65 };
    internal static float Density => Quality switch { AuraQuality.Basse => .3f, AuraQuality.Moyenne => .6f, AuraQuality.Ultra => 1.25f, _ => .9f };
    /// <summary>
    /// Haute and Ultra both get 0.
    /// </summary>
    internal static float AnimationInterval => Quality switch { AuraQuality.Basse => .05f, AuraQuality.Moyenne => .033f, _ => 0f };
    /// <summary>
    /// Compares the enum's numeric values: true for Haute and any member with a higher underlying
    /// value.
    /// </summary>
    internal static bool Lighting => Quality >= AuraQuality.Haute;

    internal static void Initialize(ConfigFile config)
    {
        // Keys come from nameof, so renaming a property changes its config key, and previously
        // saved values are no longer read.
        _sculptedAuras = config.Bind("Aura Visuals", nameof(SculptedAuras), true, "Styles elementaires : flammes, eau, runes, feuilles, cristaux et fumee. Chaque couleur utilise une composition differente. False retrouve les trainees fines. Necessite Cinematic=true ; applique a la prochaine attribution d aura.");
        _cinematic = config.Bind("Aura Visuals", nameof(Cinematic), true, "Composition d'aura fluide : voiles, trainees et accents 3D. Applique a la prochaine attribution d'aura. False pour le rendu 0.4.23.");
        // AcceptableValueRange restricts the value BepInEx accepts for this entry to between 0 and
        // 1.5.
        _cinematicIntensity = config.Bind("Aura Visuals", nameof(CinematicIntensity), .9f, new ConfigDescription("Intensite des voiles, lumieres et trainees (0 = coupes, 1 = normal). Reglage local immediat, 0 masque aussi les accents 3D.", new AcceptableValueRange<float>(0f, 1.5f)));
        _cinematicLocalStrength = config.Bind("Aura Visuals", nameof(CinematicLocalStrength), .65f, new ConfigDescription("Multiplicateur des effets sur soi (0 = voiles et trainees muets, 1 = pleine intensite). 0 masque aussi les accents 3D sur soi. Ne modifie pas les autres joueurs.", new AcceptableValueRange<float>(0f, 1f)));
        _selfInspectionBoost = config.Bind("Aura Visuals", nameof(SelfInspectionBoost), 1.45f, new ConfigDescription("Renforcement progressif des voiles et trainees quand on regarde son aura vers le bas (1 = intensite habituelle, 1.45 = +45 %, 2 = +100 %). Ne change pas les feuilles ni les autres joueurs.", new AcceptableValueRange<float>(1f, 2f)));
        _blenderElements = config.Bind("Aura Visuals", nameof(BlenderElements), true, "Elements 3D et textures crees dans Blender. Desactiver pour les anciens elements. Applique a la prochaine attribution d'aura.");
        _quality = config.Bind("Aura Visuals", nameof(Quality), AuraQuality.Haute, "Qualite visuelle locale : Basse, Moyenne, Haute, Ultra. Ajuste particules, elements, courbes et lumieres. Application immediate, bonus inchanges.");
    }
}
