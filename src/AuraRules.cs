/*
 * Balance values for the sixteen team auras, indexed 0 to 15, with French labels in Powers.
 * UpdateTeamLinks derives per-aura link flags, which is the linked choice that Amount and Describe
 * switch on. DamageMultiplier and AmplifyHeal turn bonuses into damage and healing results.
 */
using System;

namespace MonsterLure;

internal static class AuraRules
{
    internal const int Count = 16;
    /// <summary>
    /// Caps total damage reduction at 40 %; DamageMultiplier enforces it.
    /// </summary>
    internal const float MaximumDamageReduction = 0.40f;

    internal static readonly string[] Powers =
    {
        "Portage", "Endurance de sprint", "Course", "Régénération",
        "Protection", "Télékinésie", "Soins", "Bouclier",
        "Souffle", "Sixième sens", "Chasseur de trésors", "Bond",
        "Amortissement", "Furtivité", "Dernier rempart", "Fortune"
    };

    /// <summary>
    /// Auras 3 and 7 are intervals in seconds, so linking lowers their value; an unknown index
    /// gives 0.
    /// </summary>
    internal static float Amount(int aura, bool linked) => aura switch
    {
        0 => linked ? .09f : .06f,
        1 => linked ? .12f : .08f,
        2 => linked ? .06f : .04f,
        3 => linked ? 15f : 20f,
        4 => linked ? .06f : .04f,
        5 => linked ? .15f : .10f,
        6 => linked ? .18f : .12f,
        7 => linked ? 20f : 30f,
        8 => linked ? .15f : .10f,
        9 => linked ? 12f : 8f,
        10 => linked ? 9f : 6f,
        11 => linked ? .08f : .05f,
        12 => linked ? .25f : .15f,
        13 => linked ? .15f : .10f,
        14 => linked ? .35f : .25f,
        15 => linked ? 12f : 0f,
        _ => 0f
    };

    internal static string Describe(int aura, bool linked)
    {
        // Fractions become whole percents (.09 → 9), while seconds and metres are truncated (15f →
        // 15); each label uses whichever form fits.
        var percent = (int)Math.Round(Amount(aura, linked) * 100);
        var amount = (int)Amount(aura, linked);
        return aura switch
        {
            0 => $"Force de portage +{percent} %",
            1 => $"Coût du sprint −{percent} %",
            2 => $"Vitesse de sprint +{percent} %",
            3 => $"1 PV / {amount} s, après 10 s sans dégâts",
            4 => $"Dégâts reçus −{percent} %",
            5 => $"Portée de prise +{percent} %",
            6 => $"Soins reçus +{percent} %",
            7 => $"Un coup réduit de 20 %, recharge {amount} s",
            8 => $"Recharge d'endurance +{percent} %",
            9 => $"Alerte des monstres à {amount} m",
            10 => $"Repérage des précieux à {amount} m",
            11 => $"Impulsion de saut +{percent} %",
            12 => $"Dégâts d'impact en chute −{percent} %",
            13 => $"Déplacement accroupi +{percent} %",
            14 => $"Dégâts −20 % sous {percent} % des PV",
            15 => linked
                ? "Repérage des coffres cosmétiques à 12 m"
                : "5 % de coffre UltraRare supplémentaire / équipe",
            _ => ""
        };
    }

    /// <summary>
    /// Reductions multiply, and the result is floored at .60: defense .06, shield, last stand and
    /// impact .25 give .94 × .8 × .8 × .75 ≈ .45, so the method returns .60.
    /// </summary>
    internal static float DamageMultiplier(float defense, bool shield, bool lastStand, float impact)
    {
        var value = (1 - defense) * (shield ? .80f : 1)
                    * (lastStand ? .80f : 1) * (1 - impact);
        return Math.Max(1 - MaximumDamageReduction, value);
    }

    /// <summary>
    /// Links are set for active auras only when at least two auras are active, and counting stops
    /// at two. Both arrays need Count entries.
    /// </summary>
    internal static void UpdateTeamLinks(bool[] active, bool[] links)
    {
        var present = 0;
        for (var i = 0; i < Count && present < 2; i++)
            if (active[i]) present++;

        for (var i = 0; i < Count; i++)
            links[i] = present >= 2 && active[i];
    }

    /// <summary>
    /// Extra healing carries its fraction: 10 at bonus .12 returns 11 and keeps .2 for the next
    /// call. The 1e-6 lets a total just under a whole number count as that number, and Max keeps
    /// the remainder from going negative.
    /// </summary>
    internal static int AmplifyHeal(int amount, float bonus, ref float remainder)
    {
        var total = amount * bonus + remainder;
        var extra = (int)Math.Floor(total + 1e-6f);
        remainder = Math.Max(0f, total - extra);
        return amount + extra;
    }
}
