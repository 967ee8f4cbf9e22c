/*
 * Exercises four gear sub-mods through the shared Run harness: each test starts the host, gets a
 * player, builds items and creatures from bare GameObjects, then runs frames and flips config
 * entries while it asserts weapon-loaded state, health, positions, log lines and status-effect
 * counts. Item, Blade, Reloading and Creature set only the fields these tests depend on. Switch or
 * Setting turns a sub-mod or one of its options off partway through a test, so one setup checks
 * both the patched behaviour and the game's own.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace Tests
{
    // Keep Loaded, Safe Tames, Tame Teleport and Cape Feather Fall.
    public class GearTests : Run
    {
        /// <summary>
        /// Starts the host first and only then builds the world, returning the player that World
        /// yields. Every test begins here.
        /// </summary>
        Player Play()
        {
            Start();
            return World();
        }

        /// <summary>
        /// The drop prefab is a new GameObject parked under Prefabs, so the item's prefab name is
        /// exactly the string given. Shared data defaults to a horizontal attack. The optional
        /// setup callback runs last, so it can override type, attack kind or damage.
        /// </summary>
        ItemDrop.ItemData Item(string prefab, Type type, Action<ItemDrop.ItemData.SharedData> setup = null)
        {
            var drop = new GameObject(prefab);
            drop.transform.SetParent(Prefabs.transform);
            var item = new ItemDrop.ItemData { m_dropPrefab = drop };
            item.m_shared.m_itemType = type;
            item.m_shared.m_attack.m_attackType = Attack.AttackType.Horizontal;
            setup?.Invoke(item.m_shared);
            return item;
        }

        /// <summary>
        /// A one-handed weapon with slash damage only. tamedOnly sets the shared flag that the
        /// butcher-knife tests use to hurt a tame while Safe Tames is on.
        /// </summary>
        ItemDrop.ItemData Blade(string prefab, float slash, bool tamedOnly = false) =>
            Item(prefab, Type.OneHandedWeapon, s => { s.m_damages.m_slash = slash; s.m_tamedOnly = tamedOnly; });

        /// <summary>
        /// A bow-type item that needs reloading and fires projectiles. Tests vary the prefab, skill
        /// and name to check which weapons Keep Loaded recognises.
        /// </summary>
        ItemDrop.ItemData Reloading(string prefab, Skills.SkillType skill, string name = "")
        {
            return Item(prefab, Type.Bow, s =>
            {
                s.m_skillType = skill;
                s.m_name = name;
                s.m_attack.m_requiresReload = true;
                s.m_attack.m_attackType = Attack.AttackType.Projectile;
            });
        }

        // A creature (a Humanoid with MonsterAI and a body box), tamed or wild, following someone or not.
        static Humanoid Creature(Vector3 at, bool tamed, GameObject follow = null)
        {
            // Uses the character layer and a body box lifted one unit, so that a swing from the
            // origin finds the creature's body.
            var go = new GameObject("Wolf") { layer = LayerMask.NameToLayer("character") };
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().center = Vector3.up;
            // Passing null gives a tame with no follow target. Tame Teleport treats such tames
            // according to its followers-only option.
            go.AddComponent<MonsterAI>().SetFollowTarget(follow);
            var creature = go.AddComponent<Humanoid>();
            creature.SetTamed(tamed);
            return creature;
        }

        /// <summary>
        /// A box collider on the named layer, used either as ground to land on or as a wall behind
        /// the arrival point.
        /// </summary>
        static void Solid(Vector3 center, Vector3 size, string layer)
        {
            var go = new GameObject(layer) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// If nothing is bound under that section and key, the entry comes back null and the
        /// caller's Value access throws. A renamed option therefore fails the test instead of
        /// passing silently.
        /// </summary>
        ConfigEntry<T> Setting<T>(string section, string key)
        {
            Host.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// A tolerance of 0.01 units absorbs float rounding in the computed arrival points.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

        /// <summary>
        /// Raises only the first control flag and runs one frame. The Safe Tames asserts read
        /// health straight afterwards, so the hit must land within this frame.
        /// </summary>
        static void Swing(Player player)
        {
            player.SetControls(true, false, false, false, false, false);
            Frames(1);
        }

        // ---- Keep Loaded ----

        static void Load(Player player, ItemDrop.ItemData weapon)
        {
            player.EquipItem(weapon);
            // The time argument lets the reload finish within this single frame, and the assert
            // below requires that it did.
            Frames(1, 3f);
            Assert.True(player.IsWeaponLoaded());
        }

        /// <summary>
        /// Swaps to the other weapon and straight back before any frame runs, then lets one frame
        /// pass. The result shows whether the loaded state survived the round trip.
        /// </summary>
        static bool LoadedWhenTakenBack(Player player, ItemDrop.ItemData weapon, ItemDrop.ItemData other)
        {
            player.EquipItem(other);
            player.EquipItem(weapon);
            Frames(1);
            return player.IsWeaponLoaded();
        }

        [Fact]
        public void KeepLoadedCrossbowComesBackLoaded()
        {
            var player = Play();
            var bow = Reloading("CrossbowArbalest", Skills.SkillType.Crossbows);
            var axe = Blade("AxeBronze", 5f);
            Load(player, bow);
            Assert.True(LoadedWhenTakenBack(player, bow, axe));
            // With Keep Loaded switched off, the same round trip ends unloaded. This shows the
            // first result comes from the sub-mod and not from the game.
            Switch("Keep Loaded").Value = false;
            Load(player, bow);
            Assert.False(LoadedWhenTakenBack(player, bow, axe));
        }

        [Fact]
        public void WithTheSettingOffACrossbowReloadsAndAMarkServesOnce()
        {
            var player = Play();
            var bow = Reloading("CrossbowArbalest", Skills.SkillType.Crossbows);
            var axe = Blade("AxeBronze", 5f);
            // The per-weapon option, as opposed to the whole-sub-mod switch used in the previous
            // test.
            var keep = Setting<bool>("Keep Loaded - General", "Crossbows stay loaded");
            Load(player, bow);
            player.EquipItem(axe);
            // Turned off after the bow was put away loaded but before it is taken back. The mark
            // left when it was put away is ignored, and the bow comes back unloaded.
            keep.Value = false;
            player.EquipItem(bow);
            Frames(1);
            Assert.False(player.IsWeaponLoaded());
            // With the option on again, a round trip from the now unloaded bow still ends
            // unloaded: the earlier mark is not reused.
            keep.Value = true;
            Assert.False(LoadedWhenTakenBack(player, bow, axe));
        }

        [Fact]
        public void GrapplingHooksByPrefabOrNameStayLoadedOthersAsTheGameHasThem()
        {
            var player = Play();
            var axe = Blade("AxeBronze", 5f);
            // One hook is recognised by prefab name and one by its item name token. The third has
            // a prefab that differs only in letter case and uses the Bows skill.
            var byPrefab = Reloading("GrapplingHook", Skills.SkillType.None);
            var byName = Reloading("Hook", Skills.SkillType.None, "$item_GRAPPLE");
            var lower = Reloading("grapplinghook", Skills.SkillType.Bows);
            foreach (var hook in new[] { byPrefab, byName, lower })
            {
                Load(player, hook);
                // Expected true for the first two hooks and false for the lower-case one, which is
                // left to behave like any other reloading weapon.
                Assert.Equal(hook != lower, LoadedWhenTakenBack(player, hook, axe));
            }
            // A grappling item that needs no reload, marked in an earlier session, is never loaded.
            var plain = Item("GrapplingRope", Type.OneHandedWeapon);
            // Plants the keep-loaded mark in custom data, as a save from an earlier session would
            // carry it. The item needs no reload, so the mark alone must not make it count as
            // loaded.
            plain.m_customData["welravan_keeploaded"] = "1";
            player.EquipItem(plain);
            Frames(1);
            Assert.False(player.IsWeaponLoaded());
        }

        [Fact]
        public void AnotherPlayersWeaponIsNotKeptLoaded()
        {
            var player = Play();
            // A second Player. SetLocalPlayer decides whose weapon swaps the sub-mod acts on.
            var other = new GameObject("Other").AddComponent<Player>();
            var bow = Reloading("CrossbowArbalest", Skills.SkillType.Crossbows);
            var axe = Blade("AxeBronze", 5f);
            // The local player changes between steps. Other loads the bow while it is local, puts
            // it away while player is local, then takes it back as local again. No mark is left at
            // put-away, so the bow comes back unloaded.
            other.SetLocalPlayer();
            Load(other, bow);
            player.SetLocalPlayer();
            other.EquipItem(axe);
            other.SetLocalPlayer();
            other.EquipItem(bow);
            Frames(1);
            Assert.False(other.IsWeaponLoaded());
        }

        // ---- Safe Tames ----

        [Fact]
        public void SafeTamesSparesTamesFromAPlayersSwing()
        {
            // The tame and the wild creature stand 1.5 units ahead on either side, with another
            // player just beyond them, so a single swing reaches all three.
            var player = Play();
            var tame = Creature(new Vector3(0.5f, 0f, 1.5f), true);
            var wild = Creature(new Vector3(-0.5f, 0f, 1.5f), false);
            var other = new GameObject("Other").AddComponent<Player>();
            other.transform.position = new Vector3(0f, 0f, 1.8f);
            player.EquipItem(Blade("SwordIron", 4f));
            Swing(player);
            // The asserts read 10 as untouched health and 6 as one 4-point slash. Only the tame is
            // spared; the wild creature and the other player take the hit.
            Assert.Equal(10f, tame.GetHealth());
            Assert.Equal(6f, wild.GetHealth());
            Assert.Equal(6f, other.GetHealth());
            // With Safe Tames off, the next swing lands on the tame too, taking it from 10 to 6.
            Switch("Safe Tames").Value = false;
            Swing(player);
            Assert.Equal(6f, tame.GetHealth());
        }

        [Fact]
        public void TameBitesSpareTamesTheButcherKnifeDoesNot()
        {
            var player = Play();
            // The biter is a tame 1.5 units beyond the victim and is turned back toward it, so its
            // bite reaches the victim.
            var tame = Creature(new Vector3(0f, 0f, 1.5f), true);
            var biter = Creature(new Vector3(0f, 0f, 3f), true);
            biter.EquipItem(Blade("Bite", 3f));
            biter.SetLookDir(Vector3.back);
            // The attack starts, yet the victim stays at 10: tame-on-tame bites are spared.
            Assert.True(biter.StartAttack(null, false));
            Assert.Equal(10f, tame.GetHealth());
            // The butcher knife carries tamedOnly, so the player's swing hurts the tame even with
            // Safe Tames on: 10 minus 4 leaves 6.
            player.EquipItem(Blade("KnifeButcher", 4f, true));
            Swing(player);
            Assert.Equal(6f, tame.GetHealth());
        }

        [Fact]
        public void HitsWithoutAttackerFromTheWildOrFromItselfStillHurtATame()
        {
            Play();
            var tame = Creature(new Vector3(0f, 0f, 5f), true);
            var wild = Creature(new Vector3(0f, 0f, 6.5f), false);
            // A hit with no attacker and a hit whose attacker is the tame itself both count: 10 −
            // 1 − 2 = 7.
            tame.Damage(new HitData { m_damage = { m_blunt = 1f } });
            var self = new HitData { m_damage = { m_blunt = 2f } };
            self.SetAttacker(tame);
            tame.Damage(self);
            Assert.Equal(7f, tame.GetHealth());
            // The wild creature, 1.5 units away and facing back, bites for 3 and takes the tame
            // from 7 to 4.
            wild.EquipItem(Blade("Bite", 3f));
            wild.SetLookDir(Vector3.back);
            Assert.True(wild.StartAttack(null, false));
            Assert.Equal(4f, tame.GetHealth());
        }

        [Fact]
        public void AButcherSwingThatThrowsLeavesNoPassBehind()
        {
            var player = Play();
            var tame = Creature(new Vector3(0f, 0f, 1.5f), true);
            var knife = Blade("KnifeButcher", 4f, true);
            // With no hit effect, the butcher swing throws a NullReferenceException after its
            // damage lands. The logged exception and the tame's health of 6 confirm both.
            knife.m_shared.m_hitEffect = null;
            player.EquipItem(knife);
            Swing(player);
            Assert.Contains("NullReferenceException", Log);
            Assert.Equal(6f, tame.GetHealth());
            // An area effect owned by the same player, set on the tame after the failed swing. If
            // the exception had left the butcher's allowance in place, the 4 fire damage would
            // lower the tame below 6. Staying at 6 shows Safe Tames still spares it.
            var blast = new GameObject("Blast").AddComponent<Aoe>();
            blast.Setup(player, Vector3.zero, 0f, new HitData { m_damage = { m_fire = 4f } }, null, null);
            blast.transform.position = tame.GetCenterPoint();
            Frames(1);
            Assert.Equal(6f, tame.GetHealth());
        }

        // ---- Tame Teleport ----

        static readonly Vector3 Far = new Vector3(100f, 0f, 0f);

        static void Teleport(Player player, Vector3 to)
        {
            // The request must be accepted. Three frames then let the player and followers settle
            // before the player's position is checked.
            Assert.True(player.TeleportTo(to, Quaternion.identity, true));
            Frames(3, 1f);
            Near(to, player.transform.position);
        }

        [Fact]
        public void TameTeleportFollowersArriveBehindThePlayerOnTheGround()
        {
            var player = Play();
            // A ground slab with centre 4.5 and height 1, so its top is at y 5, right under the
            // arrival point.
            Solid(new Vector3(100f, 4.5f, 0f), new Vector3(20f, 1f, 20f), "terrain");
            var left = Creature(new Vector3(2f, 0f, 0f), true, player.gameObject);
            var right = Creature(new Vector3(-2f, 0f, 3f), true, player.gameObject);
            var staying = Creature(new Vector3(0f, 0f, 3f), true);
            var far = Creature(new Vector3(30f, 0f, 0f), true, player.gameObject);
            Teleport(player, new Vector3(100f, 5f, 0f));
            // Followers land 1.5 units behind the player, 0.6 to either side of it, at 5.1, just
            // above the slab top. The tame with no follow target and the follower 30 units off
            // keep their places.
            Near(new Vector3(99.4f, 5.1f, -1.5f), left.transform.position);
            // This check reads the Rigidbody position, so the move has to reach the physics body
            // and not only the transform.
            Near(new Vector3(100.6f, 5.1f, -1.5f), right.GetComponent<Rigidbody>().position);
            Near(new Vector3(0f, 0f, 3f), staying.transform.position);
            Near(new Vector3(30f, 0f, 0f), far.transform.position);
            // The log counts only the two followers that moved.
            Assert.Contains("2 tames came along", Log);
            Switch("Tame Teleport").Value = false;
            // With Tame Teleport off, the next teleport leaves left where its earlier arrival put
            // it.
            Teleport(player, -Far);
            Near(new Vector3(99.4f, 5.1f, -1.5f), left.transform.position);
        }

        [Fact]
        public void WithOnlyFollowersOffStayingTamesInRangeComeToo()
        {
            var player = Play();
            // With this option off, tames with no follow target or following someone else come
            // along when close enough. The one 30 units off still stays.
            Setting<bool>("Tame Teleport - General", "Only tames that follow you").Value = false;
            var staying = Creature(new Vector3(0f, 0f, 3f), true);
            var others = Creature(new Vector3(0f, 0f, -3f), true, new GameObject("Friend"));
            var far = Creature(new Vector3(30f, 0f, 0f), true);
            Teleport(player, Far);
            // Checked loosely, to within 2 units of the destination.
            Assert.True(Vector3.Distance(staying.transform.position, Far) < 2f);
            Assert.True(Vector3.Distance(others.transform.position, Far) < 2f);
            Near(new Vector3(30f, 0f, 0f), far.transform.position);
        }

        [Fact]
        public void ARefusedTeleportKeepsWhoIsComingAndOneInPlaceMovesNobody()
        {
            var player = Play();
            var tame = Creature(new Vector3(2f, 0f, 0f), true, player.gameObject);
            // The first request is accepted. A second one to -Far, made while the first is
            // pending, is refused.
            Assert.True(player.TeleportTo(Far, Quaternion.identity, false));
            // Moving the tame 140 units away after the first call does not drop it. The set chosen
            // at that call is kept, and the tame still arrives 1.5 behind the player at Far.
            tame.transform.position = new Vector3(-40f, 0f, 0f);
            Assert.False(player.TeleportTo(-Far, Quaternion.identity, false));
            Frames(2, 1f);
            Near(Far + new Vector3(0f, 0.2f, -1.5f), tame.transform.position);
            // A tame already beside the destination, and a teleport to where the player already
            // stands, move nobody. The log then holds only the arrival line from the first
            // teleport.
            tame.transform.position = Far + Vector3.right * 3f;
            Teleport(player, Far);
            Near(Far + Vector3.right * 3f, tame.transform.position);
            Assert.Single(Log.Split('\n'), l => l.Contains("came along"));
        }

        [Fact]
        public void ATameOfAnotherSessionStays()
        {
            var player = Play();
            var mine = Creature(new Vector3(2f, 0f, 0f), true, player.gameObject);
            var theirs = Creature(new Vector3(-2f, 0f, 0f), true, player.gameObject);
            // Another owner id marks this tame as run by another player's game. It is left behind
            // and reported apart from the tames that came along.
            theirs.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
            Teleport(player, Far);
            // The remaining tame lands 0.6 to the side on x, 0.2 up and 1.5 behind.
            Near(Far + new Vector3(-0.6f, 0.2f, -1.5f), mine.transform.position);
            Near(new Vector3(-2f, 0f, 0f), theirs.transform.position);
            Assert.Contains("1 tame came along, 1 stayed (another player's game runs them)", Log);
        }

        [Fact]
        public void SomethingSolidBehindPutsTamesBesideThePlayer()
        {
            var player = Play();
            // A thin wall 1.5 units behind the destination, where followers would otherwise land.
            // They are put instead 0.15 to either side of the player, level with it.
            Solid(Far + new Vector3(0f, 1f, -1.5f), new Vector3(4f, 2f, 0.4f), "static_solid");
            var left = Creature(new Vector3(2f, 0f, 0f), true, player.gameObject);
            var right = Creature(new Vector3(-2f, 0f, 0f), true, player.gameObject);
            Teleport(player, Far);
            Near(Far + new Vector3(-0.15f, 0.2f, 0f), left.transform.position);
            Near(Far + new Vector3(0.15f, 0.2f, 0f), right.transform.position);
        }

        // ---- Cape Feather Fall ----

        static readonly int SlowFallHash = "SlowFall".GetStableHashCode();

        /// <summary>
        /// Registers an effect named SlowFall in ObjectDB so the cape code can find it. The effect
        /// is returned so a test can also attach it to a cape as its own equip effect.
        /// </summary>
        static StatusEffect SlowFall()
        {
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = "SlowFall";
            ObjectDB.instance.m_StatusEffects.Add(effect);
            return effect;
        }

        /// <summary>
        /// Counts by name hash rather than by instance, so a second SlowFall from a cape's own
        /// effect would show as 2.
        /// </summary>
        static int SlowFalls(Character who) => who.GetSEMan().GetStatusEffects().Count(se => se.NameHash() == SlowFallHash);

        [Fact]
        public void CapeOfTheCallerGivesFeatherFall()
        {
            var player = Play();
            SlowFall();
            var cape = Item("CapeDeepNorthMage", Type.Shoulder);
            player.EquipItem(cape);
            // The mage cape grants SlowFall on equip and loses it on unequip, with no frame run in
            // between.
            Assert.Equal(1, SlowFalls(player));
            player.UnequipItem(cape);
            Assert.Equal(0, SlowFalls(player));
            player.EquipItem(cape);
            // Switching the sub-mod off removes the effect within a frame. Switching it back on
            // restores the effect at once.
            Switch("Cape Feather Fall").Value = false;
            Frames(1);
            Assert.Equal(0, SlowFalls(player));
            Switch("Cape Feather Fall").Value = true;
            Assert.Equal(1, SlowFalls(player));
        }

        [Fact]
        public void ACapeSwitchedOnLiveGivesItAtOnce()
        {
            var player = Play();
            SlowFall();
            player.EquipItem(Item("CapeWolf", Type.Shoulder));
            Assert.Equal(0, SlowFalls(player));
            // The wolf cape is off by default, so nothing is granted until its per-cape option
            // turns on. The option then adds or removes the effect without the cape being equipped
            // again.
            var wolf = Setting<bool>("Cape Feather Fall - Capes", "Wolf Fur Cape");
            wolf.Value = true;
            Assert.Equal(1, SlowFalls(player));
            wolf.Value = false;
            Assert.Equal(0, SlowFalls(player));
        }

        [Fact]
        public void TheFeatherCapesOwnEffectIsNotDoubledAndCreaturesGetNone()
        {
            var player = Play();
            var effect = SlowFall();
            // A cape whose own equip effect is SlowFall leaves the count at 1. Swapping to the
            // mage cape with the same effect does not add a second.
            player.EquipItem(Item("CapeFeather", Type.Shoulder, s => s.m_equipStatusEffect = effect));
            Assert.Equal(1, SlowFalls(player));
            player.EquipItem(Item("CapeDeepNorthMage", Type.Shoulder, s => s.m_equipStatusEffect = effect));
            Assert.Equal(1, SlowFalls(player));
            // A creature that equips the mage cape gets no SlowFall.
            var troll = Creature(new Vector3(5f, 0f, 5f), false);
            troll.EquipItem(Item("CapeDeepNorthMage", Type.Shoulder));
            Assert.Equal(0, SlowFalls(troll));
        }
    }
}
