using System.Linq;
using BepInEx.Configuration;
using StarLevelSystem.common;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Boss Stars After Defeat, on Star Level System. Seeds: the first roll of InitState(2) is
    // 0.415, of 3 is 0.829 (then 0.859), of 6 is 0.073.
    public class BossStarsTests : Run
    {
        const string Title = "Boss Stars After Defeat";
        int _spawned;

        ConfigEntry<T> Setting<T>(string section, string key)
        {
            Host.Config.TryGetEntry(Title + " - " + section, key, out ConfigEntry<T> entry);
            return entry;
        }

        // The world with Meadows around the centre (1 km square); the sea beyond.
        void Meadows()
        {
            World();
            new GameObject("Terrain").AddComponent<Heightmap>().m_width = 1000;
        }

        GameObject Item(string name, ItemDrop.ItemData.ItemType type)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type;
            return go;
        }

        CharacterDrop.Drop Trophy(float chance, int amount = 1, bool levelMultiplier = true)
        {
            return new CharacterDrop.Drop { m_prefab = Item("Trophy", ItemDrop.ItemData.ItemType.Trophy), m_chance = chance,
                m_amountMin = amount, m_amountMax = amount, m_levelMultiplier = levelMultiplier };
        }

        // A creature (a boss when it has a defeat key) hitting for 10 unarmed, spawned from its
        // prefab where it stands (each one 10 m from the last unless placed), its level rolled there.
        Humanoid Spawn(string name, string bossKey = null, CharacterDrop.Drop drop = null, Vector3? at = null)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Prefabs.transform);
            prefab.AddComponent<ZNetView>();
            if (drop != null) prefab.AddComponent<CharacterDrop>().m_drops.Add(drop);
            var creature = prefab.AddComponent<Humanoid>();
            creature.m_boss = bossKey != null;
            creature.m_defeatSetGlobalKey = bossKey ?? "";
            creature.m_health = 1000f;
            var fist = Item("Fist", ItemDrop.ItemData.ItemType.OneHandedWeapon).GetComponent<ItemDrop>();
            fist.m_itemData.m_shared.m_damages.m_slash = 10f;
            creature.m_unarmedWeapon = fist;
            return Object.Instantiate(prefab, at ?? new Vector3(10f * ++_spawned, 0f, 20f), Quaternion.identity).GetComponent<Humanoid>();
        }

        // The damage a swing of the attacker does to a dummy right in front of it.
        static float Hit(Humanoid attacker)
        {
            var dummy = new GameObject("Dummy");
            dummy.transform.position = attacker.transform.position + Vector3.forward;
            var target = dummy.AddComponent<Character>();
            target.m_health = 1000f;
            float before = target.GetHealth();
            Assert.True(attacker.StartAttack(null, false));
            return before - target.GetHealth();
        }

        static int Trophies(Character creature)
        {
            return creature.GetComponent<CharacterDrop>().GenerateDropList().Sum(d => d.Value);
        }

        [Fact]
        public void DefeatedBossesRaiseStarsDamageAndTrophiesAndSwitchedOffTheGamesOwnComesBack()
        {
            Start("starlevels");
            Meadows();
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            ValConfig.BossLevelupChances.Value = "100, 100";
            ValConfig.EnemyDamageLevelMultiplier.Value = 0.3f;
            Setting<bool>("Stars", "Log star progression").Value = true;
            Setting<bool>("Trophies", "Log trophy rolls").Value = true;
            Setting<string>("Trophies", "Trophy chance per star (%)").Value = "0, 100";
            foreach (bool on in new[] { true, false })
            {
                Switch(Title).Value = on;
                Frames(1);
                // Roll 41.5: under stage 2's 45% for a star, over Star Level System's own 20%.
                Random.InitState(2);
                Assert.Equal(on ? 2 : 1, Spawn("Boar").GetLevel());
                // An undefeated boss stays plain even when its chances are all 100%.
                Random.InitState(2);
                Assert.Equal(on ? 1 : 3, Spawn("Dragon", "defeated_dragon").GetLevel());

                // 2 stars: x2 instead of Star Level System's 1 + 0.3 x 2, and x1 at sea.
                var greydwarf = Spawn("Greydwarf");
                greydwarf.SetLevel(3);
                Assert.Equal(on ? 20f : 16f, Hit(greydwarf), 3);
                var serpent = Spawn("Serpent", at: new Vector3(2000f, 0f, 0f));
                serpent.SetLevel(3);
                Assert.Equal(on ? 10f : 16f, Hit(serpent), 3);

                // 1 star: the vanilla 20% misses (0.829), the extra roll brings it to 100%, and
                // Star Level System doubles the amount at level 2.
                var neck = Spawn("Neck", drop: Trophy(0.1f));
                neck.SetLevel(2);
                Random.InitState(3);
                Assert.Equal(on ? 2 : 0, Trophies(neck));
                // A 2-star boss: 4 trophies x 3 (Star Level System's ScaleAllLootByLevel) x 1.5^2.
                var bonemass = Spawn("Bonemass", "defeated_bonemass", Trophy(1f, 4, false));
                bonemass.SetLevel(3);
                Assert.Equal(on ? 27 : 12, Trophies(bonemass));
            }
            foreach (string line in new[] {
                "Bosses defeated: 3/8, star progression: Meadows 5*, BlackForest 4*, Swamp base (3*)",
                "Star rolls: Meadows [5*]: 1 new creatures: 1* 1 (100%)",
                "Star roll: boss Dragon level 1 (0*), table base (3*), defeated before: False",
                "Trophy roll: Neck 1*: Trophy vanilla", "extra roll 0.859 vs 1.000 (total 100",
                "Trophy roll: boss Bonemass 2*: Trophy 12 x 2.25 = 27 -> 27" })
            {
                Assert.Contains(line, Log);
            }
            Assert.Equal(1, Log.Split("Star rolls:").Length - 1);
        }

        [Fact]
        public void TheTrophyRateMeetsTheChancePerStarOnStarLevelSystemsLootFactor()
        {
            Start("starlevels");
            Meadows();
            Setting<string>("Trophies", "Trophy chance per star (%)").Value = "10, 15, 20, 45";
            var wolf = Spawn("Wolf", drop: Trophy(0.05f));
            wolf.SetLevel(4);
            Random.InitState(1);
            var drops = Enumerable.Range(0, 2000).SelectMany(_ => wolf.GetComponent<CharacterDrop>().GenerateDropList()).ToList();
            // Vanilla 5% x 4 at level 4, the extra roll after a miss bringing it to 45%.
            Assert.InRange(drops.Count / 2000f, 0.42f, 0.48f);
            Assert.All(drops, d => Assert.Equal(4, d.Value));
        }

        [Fact]
        public void StagesPastTheLastTableUseTheLast()
        {
            Start("starlevels");
            Meadows();
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_frozenking_p3");
            // Roll 7.3: 4 stars in the last creature table, 5 (the most) in the last boss table.
            Random.InitState(6);
            Assert.Equal(5, Spawn("Boar").GetLevel());
            Random.InitState(6);
            Assert.Equal(6, Spawn("Eikthyr", "defeated_eikthyr").GetLevel());
        }

        [Fact]
        public void ATotalDamageFactorOfZeroOrLessIsLeftToStarLevelSystem()
        {
            Start("starlevels");
            Meadows();
            ValConfig.EnemyDamageLevelMultiplier.Value = -0.5f;
            var greydwarf = Spawn("Greydwarf");
            greydwarf.SetLevel(3);
            Assert.Equal(0f, Hit(greydwarf));
        }

        [Fact]
        public void TrophiesAsBeforeClearTheEntriesAndUnreadableChancesGiveNoExtraRoll()
        {
            Start("starlevels");
            Meadows();
            // Stars would double the 50% chance only: the roll 0.829 misses once the entry is cleared.
            var entry = Trophy(0.5f);
            entry.m_levelMultiplierNotAmount = true;
            var wolf = Spawn("Wolf", drop: entry);
            wolf.SetLevel(2);
            Random.InitState(3);
            Assert.Equal(0, Trophies(wolf));
            var own = wolf.GetComponent<CharacterDrop>().m_drops[0];
            Assert.False(own.m_levelMultiplier || own.m_levelMultiplierNotAmount);
            Setting<bool>("Trophies", "Trophies as before Valheim 1.0.20").Value = false;
            entry = Trophy(0.5f);
            entry.m_levelMultiplierNotAmount = true;
            wolf = Spawn("Wolf", drop: entry);
            wolf.SetLevel(2);
            Random.InitState(3);
            Assert.Equal(1, Trophies(wolf));

            // Unreadable text is 0% at every star; readable parts count, the last for more stars.
            var chances = Setting<string>("Trophies", "Trophy chance per star (%)");
            var neck = Spawn("Neck", drop: Trophy(0.1f));
            neck.SetLevel(2);
            chances.Value = "lots";
            Random.InitState(3);
            Assert.Equal(0, Trophies(neck));
            chances.Value = "lots, 100";
            Random.InitState(3);
            Assert.Equal(2, Trophies(neck));
        }
    }
}
