/*
 * Checks the Legends Toggle sub-mod and the fixes bundled with it. Legends starts the host with
 * the legends mod present, sets the class and gives the world a single biome. Press fires the
 * ability key for one frame, Hit builds a hit from an attacker, and Save and Saved write and read
 * a skills block in the game's format. Most tests then switch the toggle or one of its options off
 * and show that the added behaviour goes away. Meanwhile the always-on hooks keep saved skills
 * loadable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimLegends;
using Xunit;
using VL = ValheimLegends.ValheimLegends;

namespace Tests
{
    public class LegendsTests : Run
    {
        /// <summary>
        /// Unknown is an id the game has no skill for. It is used to check that unrecognised skills
        /// in a save are carried through.
        /// </summary>
        const int Alteration = VL.AlterationSkillId, Unknown = 900;

        ConfigEntry<bool> Setting(string key)
        {
            Host.Config.TryGetEntry("Legends Toggle - Valheim Legends", key, out ConfigEntry<bool> entry);
            return entry;
        }

        Player Legends(PlayerClass playerClass, Heightmap.Biome biome = Heightmap.Biome.Meadows)
        {
            Start("legends");
            VL.vl_playerClass = playerClass;
            var land = new GameObject("land").AddComponent<Heightmap>();
            // This lone Heightmap gives the world one biome, which the Zone Charge test sets to
            // the Deep North.
            land.m_biome = biome;
            return World();
        }

        static Character Boar(Player player)
        {
            var go = new GameObject("boar");
            // Placed 3 units ahead along the player's look direction, within reach of the
            // abilities that Press fires.
            go.transform.position = player.transform.position + player.GetLookDir() * 3f;
            return go.AddComponent<Character>();
        }

        static HitData Hit(Character attacker, float blunt = 0f, float frost = 0f)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_damage.m_frost = frost;
            hit.SetAttacker(attacker);
            return hit;
        }

        static void Press()
        {
            // Z is the key these tests press. One frame lets the ability run.
            Input.PressKey(KeyCode.Z);
            Frames(1);
        }

        static T Effect<T>(Character character) where T : StatusEffect =>
            character.GetSEMan().GetStatusEffects().OfType<T>().FirstOrDefault();

        static SE_Charm Charm(Character summoner)
        {
            var charm = ScriptableObject.CreateInstance<SE_Charm>();
            charm.summoner = summoner;
            return charm;
        }

        // A skills block as the game saves it: version, count, then type, level (and accumulator from version 2).
        static ZPackage Save(int version, params (int type, float level)[] skills)
        {
            var pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(skills.Length);
            foreach (var (type, level) in skills)
            {
                pkg.Write(type);
                pkg.Write(level);
                // The accumulator is written as 0.5, so a skill carried through a reload can be
                // told from a freshly created one, whose accumulator the asserts show as 0.
                if (version >= 2) pkg.Write(0.5f);
            }
            pkg.SetPos(0);
            return pkg;
        }

        static List<(int type, float level, float acc)> Saved(Skills skills)
        {
            var pkg = new ZPackage();
            skills.Save(pkg);
            pkg.SetPos(0);
            // The read-back always expects version 2, whatever version was loaded.
            Assert.Equal(2, pkg.ReadInt());
            return Enumerable.Range(0, pkg.ReadInt()).Select(_ => (pkg.ReadInt(), pkg.ReadSingle(), pkg.ReadSingle())).ToList();
        }

        [Fact]
        public void LegendsSwitchesOffAndOnLive()
        {
            var player = Legends(PlayerClass.Monk);
            Switch("Safe Tames").Value = false; // it would spare the charmed boar too
            var boar = Boar(player);
            // The Monk ability creates the SE_Monk effect, whose hitCount grows with the player's
            // hits.
            Press();
            var bar = VL.abilitiesStatus.ToList();
            var monk = Effect<SE_Monk>(player);
            boar.Damage(Hit(player, 1f));
            Assert.Equal(1, monk.hitCount);
            // Rested is an unrelated effect that has to survive switching off. The charm makes the
            // player the boar's summoner.
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            player.GetSEMan().AddStatusEffect(rested);
            boar.GetSEMan().AddStatusEffect(Charm(player));

            // Switching off shows a centre message, clears the ability list and its icons by the
            // next frame, and removes the Legends effect while leaving Rested.
            Setting("Enabled").Value = false;
            Assert.Equal("Valheim Legends OFF", MessageHud.instance.m_lastCenterMessage);
            Frames(1);
            Assert.Null(VL.abilitiesStatus);
            Assert.All(bar, icon => Assert.True(icon == null));
            Assert.Null(Effect<SE_Monk>(player));
            Assert.True(player.GetSEMan().HaveStatusEffect(rested.NameHash()));
            // A Legends effect added while the toggle is off is cleared within 25 frames.
            player.GetSEMan().AddStatusEffect(ScriptableObject.CreateInstance<SE_Surge>());
            Frames(25);
            Assert.Null(Effect<SE_Surge>(player));
            // The void hook (abilities, ability bar) is skipped; the bool one answers true: the
            // charmed boar is hit by its summoner.
            Press();
            Assert.Null(Effect<SE_Monk>(player));
            Assert.Null(VL.abilitiesStatus);
            // The boar was at 9 after the first 1-point hit. The summoner's 4 now lands and leaves
            // 5.
            boar.Damage(Hit(player, 4f));
            Assert.Equal(5f, boar.GetHealth());
            // The always-on hooks keep Alteration a skill the game loads.
            player.GetSkills().Load(Save(2, (Alteration, 30f)));
            Assert.Equal(30f, player.GetSkills().GetSkill((Skills.SkillType)Alteration).m_level);

            Setting("Enabled").Value = true;
            Assert.Equal("Valheim Legends ON", MessageHud.instance.m_lastCenterMessage);
            Press();
            // On again, the ability list holds three entries and the ability reports its chi cost.
            Assert.Equal(3, VL.abilitiesStatus.Count);
            Assert.Equal("Chi Blast needs 5 chi", MessageHud.instance.GetLastTopLeftMessage());
            // The summoner's hit on its charmed boar is blocked again, so health stays 5.
            boar.Damage(Hit(player, 4f));
            Assert.Equal(5f, boar.GetHealth());
            Assert.Equal(1, Effect<SE_Monk>(player).hitCount);
        }

        [Fact]
        public void WithoutLegendsTheSwitchDoesNothingAndUnknownSkillsAreKept()
        {
            Start();
            var skills = World().GetSkills();
            skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Swords });
            Assert.Contains("Valheim Legends is not installed; the switch does nothing.", Log);
            // Both saved skills come back with their level and accumulator, even though Legends is
            // absent and nothing defines Alteration.
            skills.Load(Save(2, (1, 20f), (Alteration, 40f)));
            Assert.Equal(new[] { (1, 20f, 0.5f), (Alteration, 40f, 0.5f) }, Saved(skills));
            // An older save has no accumulators.
            skills.Load(Save(1, (Alteration, 40f), (1, 20f)));
            // The skill the game knows is written before the carried one, whatever order the save
            // had.
            Assert.Equal(new[] { (1, 20f, 0f), (Alteration, 40f, 0f) }, Saved(skills));
            // A kept skill that the game has come to know since is written once, with the game's value.
            skills.Load(Save(2, (1, 20f), (Alteration, 40f), (Unknown, 7f)));
            skills.m_skills.Add(new Skills.SkillDef { m_skill = (Skills.SkillType)Alteration });
            skills.GetSkill((Skills.SkillType)Alteration).m_level = 41f;
            // Alteration is written once, with the game's level of 41 and accumulator 0 rather
            // than the carried 0.5.
            Assert.Equal(new[] { (1, 20f, 0.5f), (Alteration, 41f, 0f), (Unknown, 7f, 0.5f) }, Saved(skills));

            // With the toggle switch off, unknown ids are dropped on load instead of carried.
            Switch("Legends Toggle").Value = false;
            skills.Load(Save(2, (1, 20f), (Unknown, 7f)));
            Assert.Equal(new[] { (1, 20f, 0.5f) }, Saved(skills));
        }

        [Fact]
        public void ZoneChargeInTheDeepNorthGivesTheMountainBuff()
        {
            var player = Legends(PlayerClass.Enchanter, Heightmap.Biome.DeepNorth);
            // The start log is expected to report one biome check.
            Assert.Contains("(1 biome checks)", Log);
            Press();
            Assert.Equal("Zone Charge: Mountain charge", MessageHud.instance.GetLastTopLeftMessage());
            // The Deep North counts as mountain for Zone Charge. The buff is removed by hand
            // before the next press.
            player.GetSEMan().RemoveStatusEffect(Effect<SE_BiomeMountain>(player));
            Setting("Zone Charge in the Deep North").Value = false;
            Press();
            // With the option off, the ability fires without a biome buff.
            Assert.Equal("Zone Charge", MessageHud.instance.GetLastTopLeftMessage());
            Assert.Null(Effect<SE_BiomeMountain>(player));
            Setting("Zone Charge in the Deep North").Value = true;
            // With the option back on but the whole toggle off, the ability still gives no buff.
            Switch("Legends Toggle").Value = false;
            Press();
            Assert.Null(Effect<SE_BiomeMountain>(player));
        }

        [Fact]
        public void AMountainBuffAboveOneResistsFrostAtPointEight()
        {
            var player = Legends(PlayerClass.Enchanter);
            var boar = Boar(player);
            player.m_health = 1000f;
            // Adds a mountain buff with the given resist, takes a 10-frost hit and returns the
            // frost left on the hit.
            float Frost(float resist)
            {
                var hit = Hit(boar, frost: 10f);
                player.GetSEMan().AddStatusEffect(SE_BiomeMountain.Create(resist));
                player.Damage(hit);
                player.GetSEMan().RemoveStatusEffect(Effect<SE_BiomeMountain>(player));
                return hit.m_damage.m_frost;
            }
            // A resist of 1.2 is treated as 0.8, so 10 frost becomes 8, while 0.9 applies as given
            // and leaves 9. With the toggle off, 1.2 multiplies the frost up to 12.
            Assert.Equal(8f, Frost(1.2f), 4);
            Assert.Equal(9f, Frost(0.9f), 4);
            Switch("Legends Toggle").Value = false;
            Assert.Equal(12f, Frost(1.2f), 4);
        }

        [Fact]
        public void ChiBlastNeedsFiveChiUnlessBlocking()
        {
            var player = Legends(PlayerClass.Monk);
            Assert.Contains("Chi Blast needs 5 chi.", Log);
            var boar = Boar(player);
            var monk = SE_Monk.Of(player);
            // Four chi is one short, so pressing does nothing and the boar keeps 10 health.
            monk.hitCount = 4;
            Press();
            Assert.Equal(4, monk.hitCount);
            Assert.Equal(10f, boar.GetHealth());
            // The last two control flags put the player into blocking. There the ability spends
            // one chi, from 4 to 3, and gives SE_Surge.
            player.SetControls(false, false, false, false, true, true);
            Press();
            Assert.Equal(3, monk.hitCount);
            Assert.NotNull(Effect<SE_Surge>(player));
            player.SetControls(false, false, false, false, false, false);
            // With 5 chi the blast fires, reports its cost and kills the boar.
            monk.hitCount = 5;
            Press();
            Assert.Equal("Chi Blast (5 chi)", MessageHud.instance.GetLastTopLeftMessage());
            Assert.True(boar.IsDead());

            // With the toggle off the 5-chi floor is gone, and 1 chi is enough.
            Switch("Legends Toggle").Value = false;
            monk.hitCount = 1;
            Press();
            Assert.Equal("Chi Blast (1 chi)", MessageHud.instance.GetLastTopLeftMessage());
        }

        [Fact]
        public void OnlyAFailedHookOnAHitWithoutAttackerLetsTheDamageThrough()
        {
            var player = Legends(PlayerClass.None);
            var boar = Boar(player);
            // A hit with no attacker goes through: 10 − 3 = 7.
            boar.Damage(Hit(null, 3f));
            Assert.Equal(7f, boar.GetHealth());
            // A charm without summoner fails Legends' hook on a hit with an attacker: that passes on.
            boar.GetSEMan().AddStatusEffect(Charm(null));
            // The exception from the charm with no summoner escapes Damage, and the boar stays at
            // 7.
            Assert.Throws<NullReferenceException>(() => boar.Damage(Hit(player, 3f)));
            Assert.Equal(7f, boar.GetHealth());

            Switch("Legends Toggle").Value = false;
            // With the toggle off, a hit with no attacker also throws on that charm.
            Assert.Throws<NullReferenceException>(() => boar.Damage(Hit(null, 3f)));
        }

        [Fact]
        public void CharmLastsLongerWithTheSummonersAlteration()
        {
            var player = Legends(PlayerClass.Enchanter);
            var alteration = player.GetSkills().GetSkill((Skills.SkillType)Alteration);
            // Each call spawns a new boar, charms it and returns the charm's duration once added.
            float Ttl(Character summoner) => Boar(player).GetSEMan().AddStatusEffect(Charm(summoner)).m_ttl;
            alteration.m_level = 50f;
            // At Alteration 50 the summoner's charm lasts 45, half again the 30 that a charm with
            // no summoner gets.
            Assert.Equal(45f, Ttl(player));
            Assert.Equal(30f, Ttl(null));
            // With Charm Scaling off the duration stays at 30.
            Switch("Charm Scaling").Value = false;
            Assert.Equal(30f, Ttl(player));
        }
    }
}
