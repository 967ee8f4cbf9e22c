// Stand-in for Valheim Legends (ValheimLegends): its status effects.
using System.Linq;
using UnityEngine;

namespace ValheimLegends
{
    // The Monk's chi, gained by hits.
    public class SE_Monk : StatusEffect
    {
        public const int maxChi = 10;
        public int hitCount;

        public SE_Monk() { name = "SE_VL_Monk"; m_name = "Monk"; }

        public static SE_Monk Of(Player player) =>
            player.GetSEMan().GetStatusEffects().OfType<SE_Monk>().FirstOrDefault()
            ?? (SE_Monk)player.GetSEMan().AddStatusEffect(CreateInstance<SE_Monk>());
    }

    public class SE_Surge : StatusEffect
    {
        public SE_Surge() { name = "SE_VL_Surge"; m_name = "Surge"; m_ttl = 10f; }
    }

    // The Enchanter's charm: the creature counts as tame until it ends; its caster is the summoner.
    public class SE_Charm : StatusEffect
    {
        public static float m_baseTTL = 30f;
        public Character summoner;
        bool m_wasTamed;

        public SE_Charm() { name = "SE_VL_Charm"; m_name = "Charm"; m_ttl = m_baseTTL; }

        public override void Setup(Character character)
        {
            base.Setup(character);
            m_wasTamed = character.IsTamed();
            character.SetTamed(true);
        }

        public override void Stop()
        {
            base.Stop();
            if (m_character != null) m_character.SetTamed(m_wasTamed);
        }
    }

    // Zone Charge's buff of one biome.
    public class SE_Biome : StatusEffect
    {
        public Heightmap.Biome biome;

        public static SE_Biome Create(Heightmap.Biome biome)
        {
            var se = CreateInstance<SE_Biome>();
            se.biome = biome;
            se.name = "SE_VL_Biome" + biome;
            se.m_name = biome + " charge";
            se.m_ttl = 180f;
            return se;
        }
    }

    // Mountain: frost damage times resistModifier.
    public class SE_BiomeMountain : StatusEffect
    {
        public float resistModifier = 1f;

        public static SE_BiomeMountain Create(float resistModifier)
        {
            var se = CreateInstance<SE_BiomeMountain>();
            se.name = "SE_VL_BiomeMountain";
            se.m_name = "Mountain charge";
            se.m_ttl = 180f;
            se.resistModifier = resistModifier;
            return se;
        }

        public override void OnDamaged(HitData hit, Character attacker) => hit.m_damage.m_frost *= resistModifier;
    }
}
