// Stand-in for Valheim Legends (ValheimLegends): the Enchanter's and the Monk's abilities and
// VL_Utility.
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimLegends
{
    public static class VL_Utility
    {
        public static float GetPsiBoltCost => ValheimLegends.ChiBlastCost.Value;
    }

    public static class Class_Enchanter
    {
        // Zone Charge: the buff of the biome the player stands in.
        public static void Process_Input(Player player)
        {
            if (!UnityInput.Current.GetKeyDown(ValheimLegends.Ability1_Hotkey.Value)) return;
            var biome = player.GetCurrentBiome();
            StatusEffect buff = null;
            if (biome == Heightmap.Biome.Mountain)
                buff = SE_BiomeMountain.Create(0.6f + 0.006f * ValheimLegends.AlterationLevel(player));
            else if (biome != Heightmap.Biome.DeepNorth && biome != Heightmap.Biome.None)
                buff = SE_Biome.Create(biome);
            if (buff != null) player.GetSEMan().AddStatusEffect(buff, true);
            player.Message(MessageHud.MessageType.TopLeft, buff != null ? "Zone Charge: " + buff.m_name : "Zone Charge");
        }
    }

    public static class Class_Monk
    {
        // Chi Blast spends all chi on a blast at the characters ahead; while blocking, Surge spends 1 chi.
        public static void Process_Input(Player player)
        {
            if (!UnityInput.Current.GetKeyDown(ValheimLegends.Ability1_Hotkey.Value)) return;
            var monk = SE_Monk.Of(player);
            if (monk.hitCount >= 1)
            {
                if (player.IsBlocking())
                {
                    monk.hitCount -= 1;
                    player.GetSEMan().AddStatusEffect(ScriptableObject.CreateInstance<SE_Surge>(), true);
                }
                else
                {
                    var chi = monk.hitCount;
                    monk.hitCount = 0;
                    ChiBlast(player, chi);
                }
            }
            else
                player.Message(MessageHud.MessageType.TopLeft, $"Chi Blast needs {VL_Utility.GetPsiBoltCost:0} chi");
        }

        static void ChiBlast(Player player, int chi)
        {
            var from = player.transform.position;
            foreach (var target in Character.GetAllCharacters().ToArray())
            {
                var to = target.transform.position - from;
                if (target == player || to.magnitude > 10f || Vector3.Dot(to.normalized, player.GetLookDir()) < 0.7f) continue;
                var hit = new HitData { m_point = target.transform.position, m_dir = to.normalized };
                hit.m_damage.m_blunt = 8f * chi;
                hit.SetAttacker(player);
                target.Damage(hit);
            }
            player.Message(MessageHud.MessageType.TopLeft, $"Chi Blast ({chi} chi)");
        }
    }
}
