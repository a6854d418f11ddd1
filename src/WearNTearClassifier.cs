using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    ///     Classifies whether a Piece is fully invulnerable by enumerating its
    ///     WearNTear.m_damages fields. Conservative by design: any non-Ignore,
    ///     non-Immune modifier on any field marks the piece as damageable and
    ///     therefore not eligible for the skip.
    /// </summary>
    public static class WearNTearClassifier
    {
        /// <summary>
        ///     Returns true only when every damage field on the given WearNTear's
        ///     DamageModifiers is Ignore or Immune.
        /// </summary>
        public static bool IsFullyInvulnerable(WearNTear wnt)
        {
            // A missing WearNTear counts as damageable, so the update is not skipped.
            if (wnt == null)
                return false;

            var mods = wnt.m_damages;
            // All ten fields must pass. One other modifier, for example Weak on m_fire alone,
            // makes the whole piece damageable.
            return IsZeroOrIgnored(mods.m_blunt) &&
                   IsZeroOrIgnored(mods.m_slash) &&
                   IsZeroOrIgnored(mods.m_pierce) &&
                   IsZeroOrIgnored(mods.m_chop) &&
                   IsZeroOrIgnored(mods.m_pickaxe) &&
                   IsZeroOrIgnored(mods.m_fire) &&
                   IsZeroOrIgnored(mods.m_frost) &&
                   IsZeroOrIgnored(mods.m_lightning) &&
                   IsZeroOrIgnored(mods.m_poison) &&
                   IsZeroOrIgnored(mods.m_spirit);
        }

        /// <summary>
        /// Only Immune and Ignore pass, so Resistant and VeryResistant still count as damageable.
        /// </summary>
        private static bool IsZeroOrIgnored(HitData.DamageModifier mod)
        {
            return mod == HitData.DamageModifier.Immune ||
                   mod == HitData.DamageModifier.Ignore;
        }
    }
}
