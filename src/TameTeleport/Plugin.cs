using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace TameTeleport
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.tameteleport";
        public const string Name = "Fentetor's Tame Teleport";
        public const string Version = "1.0.0";

        // Who comes along.
        static ConfigEntry<float> _range;
        /// <summary>
        /// Off also takes tames that follow someone else, as long as they are in range.
        /// </summary>
        static ConfigEntry<bool> _onlyFollowing;

        // Who is coming, and where the teleport started.
        static readonly List<ZDOID> Going = new List<ZDOID>();
        /// <summary>
        /// Only used to tell a real journey from a teleport that left the player in place.
        /// </summary>
        static Vector3 _from;

        static int _solid;
        static ManualLogSource _log;

        void Awake()
        {
            // Kept between 2 and 50 m. It is compared squared: 10 m becomes 100 against
            // sqrMagnitude.
            _range = Config.Bind("General", "Range (m)", 10f,
                new ConfigDescription("Tamed animals within this distance of you when the " +
                    "teleport starts come along.",
                    new AcceptableValueRange<float>(2f, 50f)));
            _onlyFollowing = Config.Bind("General", "Only tames that follow you", true,
                "On: only tames that follow you (told to with E) come along. Off: every " +
                "tamed animal in range, also those told to stay.");
            _solid = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain");
            _log = Logger;
            PatchModule(typeof(Plugin));
        }

        /// <summary>Remembers who is coming the moment the player leaves. A
        /// failed teleport returns false and remembers nothing.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        [HarmonyPostfix]
        static void Leaving(Player __instance, bool __result)
        {
            // A refused teleport returns false and leaves the previous list untouched.
            if (!__result || __instance != Player.m_localPlayer)
                return;
            // A new teleport replaces whatever an earlier one left.
            Going.Clear();
            _from = __instance.transform.position;
            float range2 = _range.Value * _range.Value;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == __instance || !c.IsTamed() || c.IsDead())
                    continue;
                if ((c.transform.position - _from).sqrMagnitude > range2)
                    continue;
                if (_onlyFollowing.Value)
                {
                    MonsterAI ai = c.GetBaseAI() as MonsterAI;
                    // Only tames whose follow target is this player's GameObject.
                    if (ai == null || ai.GetFollowTarget() != __instance.gameObject)
                        continue;
                }
                // The ZDOID is kept rather than the Character. After the trip the animal's object
                // may no longer be loaded, but its ZDO can still be found by id.
                ZNetView nview = c.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                    Going.Add(nview.GetZDO().m_uid);
            }
        }

        /// <summary>
        /// The arrival is the update in which the player stops teleporting:
        /// the prefix notes whether they were teleporting before it.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
        [HarmonyPrefix]
        static void BeforeTeleportUpdate(Player __instance, out bool __state)
        {
            // Harmony hands this out value to the postfix of the same call. The two together
            // detect the update in which teleporting ends.
            __state = __instance.IsTeleporting();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
        [HarmonyPostfix]
        static void AfterTeleportUpdate(Player __instance, bool __state)
        {
            // Only the local player's arrival moves tames, matching the check in Leaving.
            if (__state && !__instance.IsTeleporting()
                && __instance == Player.m_localPlayer)
                Arrived(__instance);
        }

        /// <summary>Hands the tames over where the player now is.</summary>
        static void Arrived(Player player)
        {
            if (Going.Count == 0)
                return;
            // The list is copied and cleared before any early return, so ids never carry over into
            // the next teleport.
            List<ZDOID> ids = new List<ZDOID>(Going);
            Going.Clear();
            // No journey happened: the player is still where they started.
            if ((player.transform.position - _from).sqrMagnitude < 4f)
                return;
            if (ZDOMan.instance == null || ZNetScene.instance == null)
                return;
            long session = ZDOMan.GetSessionID();
            int moved = 0, kept = 0;
            for (int n = 0; n < ids.Count; n++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(ids[n]);
                // Another player's game runs this animal: theirs to move.
                if (zdo == null || (zdo.HasOwner() && zdo.GetOwner() != session))
                {
                    // Left where they are and only counted, for the log.
                    kept++;
                    continue;
                }
                moved++;
                Vector3 to = Spot(player, n, ids.Count);
                // Claimed for this client first, so the new position is kept.
                zdo.SetOwner(session);
                // Moving the ZDO places an animal that is not loaded here. The loaded object, if
                // any, is moved below as well.
                zdo.SetPosition(to);
                GameObject obj = ZNetScene.instance.FindInstance(ids[n]);
                if (obj != null)
                {
                    // An already loaded animal would otherwise stay at its old transform.
                    obj.transform.position = to;
                    // The physics body moves along and stops.
                    Rigidbody body = obj.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.position = to;
                        body.linearVelocity = Vector3.zero;
                    }
                }
            }
            _log?.LogInfo($"{moved} tame" + (moved == 1 ? "" : "s") + " came along"
                + (kept > 0 ? $", {kept} stayed (another player's game runs them)" : ""));
        }

        /// <summary>Behind and slightly each side of the player, so the pack
        /// arrives together without piling into one spot. Where something
        /// solid is in the way, the fallback is closer, beside the player.</summary>
        static Vector3 Spot(Player player, int index, int count)
        {
            Transform view = player.transform;
            Vector3 body = view.position;
            // Spreads the pack around zero, 1.2 m apart. With three tames: -1.2, 0, 1.2. A single
            // tame gets 0.
            float side = (index - (count - 1) * 0.5f) * 1.2f;
            Vector3 target = body - view.forward * 1.5f + view.right * side;
            // Line from 1 m above the player to 0.5 m above the spot. If it is blocked, only a
            // quarter of the side offset is kept (1.2 becomes 0.3 m), with nothing behind.
            if (Physics.Linecast(body + Vector3.up, target + Vector3.up * 0.5f, _solid))
                target = body + view.right * (side * 0.25f);
            RaycastHit hit;
            // Looks 1.5 m above down to 1.5 m below the spot for ground. With none found, the spot
            // is 0.2 m above the player's height.
            if (Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out hit, 3f, _solid))
                target.y = hit.point.y + 0.1f;
            else
                target.y = body.y + 0.2f;
            return target;
        }

        /// <summary>
        /// The list is static, so it is emptied when the module goes away.
        /// </summary>
        void OnDestroy() { Going.Clear(); }
    }
}
