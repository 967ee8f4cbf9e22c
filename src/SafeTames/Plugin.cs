using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace SafeTames
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.safetames";
        public const string Name = "Fentetor's Safe Tames";
        public const string Version = "1.0.0";

        /// <summary>The weapon an attack is made with.</summary>
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// One entry per melee swing in progress, true when the weapon only
        /// hurts tames (the Butcher Knife). The finalizer takes the entry off
        /// whatever way the call ends.
        /// </summary>
        static readonly Stack<bool> Swings = new Stack<bool>();

        /// <summary>
        /// The number of butcher-knife swings on the stack. While it is above zero, any player's
        /// hit on a tame passes.
        /// </summary>
        static int _butcher;

        void Awake() { PatchModule(typeof(Plugin)); }

        void OnDestroy()
        {
            // Both are static, so they are reset with the module.
            Swings.Clear();
            _butcher = 0;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyPrefix]
        static void SwingStart(Attack __instance)
        {
            ItemDrop.ItemData weapon = Weapon(__instance);
            bool hurts = weapon?.m_shared != null && weapon.m_shared.m_tamedOnly;
            // The swing is pushed even when false, so each finalizer pop matches its own prefix.
            Swings.Push(hurts);
            if (hurts) _butcher++;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyFinalizer]
        static void SwingEnd()
        {
            // Harmony runs finalizers even when DoMeleeAttack throws, so the count cannot stay
            // raised.
            if (Swings.Count > 0 && Swings.Pop()) _butcher--;
        }

        /// <summary>
        /// A hit on a tame from a player or another tame does nothing,
        /// unless it is a player's Butcher Knife swing, so butchering works
        /// as it always did.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        static bool Hit(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance.IsPlayer()
                || !__instance.IsTamed())
                return true;
            Character attacker = hit.GetAttacker();
            // Hits with no attacker, self-hits and wild attackers keep their normal effect.
            if (attacker == null || attacker == __instance
                || (!attacker.IsPlayer() && !attacker.IsTamed()))
                return true;
            // Returning false skips Damage entirely. A tame's hit on a tame is always blocked.
            return _butcher > 0 && attacker.IsPlayer();
        }
    }
}
