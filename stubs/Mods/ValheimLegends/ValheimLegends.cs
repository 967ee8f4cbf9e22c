// Stand-in for Valheim Legends (ValheimLegends): the plugin, its settings, its Harmony hooks under
// "valheim.torann.valheimlegends", the Alteration skill and the ability bar.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimLegends
{
    public enum PlayerClass { None, Enchanter, Monk }

    [BepInPlugin("ValheimLegends", "Valheim Legends", "0.4.6")]
    public class ValheimLegends : BaseUnityPlugin
    {
        public const string HarmonyId = "valheim.torann.valheimlegends";
        public const int AlterationSkillId = 791;

        public static PlayerClass vl_playerClass;
        public static ConfigEntry<KeyCode> Ability1_Hotkey;
        public static ConfigEntry<float> ChiBlastCost;
        public static Skills.SkillDef AlterationSkillDef;
        // The ability bar: one icon per ability of the local player's class.
        public static List<RectTransform> abilitiesStatus;

        void Awake()
        {
            AlterationSkillDef ??= new Skills.SkillDef { m_skill = (Skills.SkillType)AlterationSkillId, m_description = "Alteration", m_increseStep = 1f };
            Ability1_Hotkey = Config.Bind("Keybinds", "Ability 1", KeyCode.Z, "Key of the first class ability (Enchanter: Zone Charge; Monk: Chi Blast, while blocking Surge).");
            ChiBlastCost = Config.Bind("Monk", "Chi Blast cost", 5f, "Chi that Chi Blast costs.");
            var harmony = new Harmony(HarmonyId);
            foreach (var hooks in new[] { typeof(VL_Damage_Patch), typeof(VL_Player_Update), typeof(VL_IsSkillValid), typeof(VL_GetSkillDef) })
                harmony.PatchAll(hooks);
            abilitiesStatus = null;
            if (Player.m_localPlayer != null) BuildAbilityBar();
        }

        public static float AlterationLevel(Character character) =>
            character?.GetSkills()?.GetSkillList().Find(s => s.m_info == AlterationSkillDef)?.m_level ?? 0f;

        static void BuildAbilityBar()
        {
            abilitiesStatus = new List<RectTransform>();
            for (var i = 0; i < 3; i++)
            {
                var icon = new GameObject("VL_Ability" + (i + 1), typeof(RectTransform));
                if (Hud.instance != null) icon.transform.SetParent(Hud.instance.transform, false);
                // Each icon gets an Image with no sprite, which Unity UI draws as a plain white
                // rectangle; Valheim Legends shows each ability's icon there instead.
                icon.AddComponent<Image>();
                var rect = (RectTransform)icon.transform;
                rect.anchoredPosition = new Vector2(-60f + 60f * i, 120f);
                abilitiesStatus.Add(rect);
            }
        }

        // A hit from a player with the Monk buff gives one chi.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        public static class VL_Damage_Patch
        {
            public static bool Prefix(HitData hit, Character __instance)
            {
                var attacker = hit.GetAttacker();
                if (attacker.IsPlayer() && attacker != __instance
                    && attacker.GetSEMan().GetStatusEffects().OfType<SE_Monk>().FirstOrDefault() is SE_Monk monk)
                    monk.hitCount = Mathf.Min(monk.hitCount + 1, SE_Monk.maxChi);
                // A charmed creature is spared by its summoner's side.
                var charm = __instance.GetSEMan().GetStatusEffects().OfType<SE_Charm>().FirstOrDefault();
                return charm == null || charm.summoner.GetFaction() != attacker.GetFaction();
            }
        }

        // The local player's class abilities, and its ability bar once it is there.
        [HarmonyPatch(typeof(Player), "Update")]
        public static class VL_Player_Update
        {
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (abilitiesStatus == null) BuildAbilityBar();
                if (vl_playerClass == PlayerClass.Enchanter) Class_Enchanter.Process_Input(__instance);
                else if (vl_playerClass == PlayerClass.Monk) Class_Monk.Process_Input(__instance);
            }
        }

        // The game knows only its own skill types; Legends adds Alteration.
        [HarmonyPatch(typeof(Skills), "IsSkillValid")]
        public static class VL_IsSkillValid
        {
            public static void Postfix(Skills.SkillType __0, ref bool __result) => __result |= (int)__0 == AlterationSkillId;
        }

        [HarmonyPatch(typeof(Skills), "GetSkillDef")]
        public static class VL_GetSkillDef
        {
            public static void Postfix(Skills.SkillType __0, ref Skills.SkillDef __result)
            {
                if (__result == null && (int)__0 == AlterationSkillId) __result = AlterationSkillDef;
            }
        }
    }
}
