/*
 * Tests for three sub-mods run through a shared host: Instant Loot, Floating Loot and Breeding
 * Status. Each test calls Start and World, builds throwaway prefabs with the helpers below,
 * changes settings with Set or Switch, then advances frames and checks world state, the labels
 * drawn this frame or a tame's hover text. Helper prefabs are parented under Prefabs, and item
 * prefabs are also registered in ObjectDB and Localization so that their shown names resolve. The
 * boar prefab is kept in a field, so Boars builds it only once per test instance.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LootTests : Run
    {
        void Set<T>(string section, string key, T value)
        {
            // TryGetEntry is asserted, so a renamed section or key, or a T that does not match the
            // entry's type, fails right here instead of changing nothing; later assertions expect
            // the new value to act at once.
            Assert.True(Host.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
            entry.Value = value;
        }

        GameObject Prefab(string name, params System.Type[] types)
        {
            // The object is parented with worldPositionStays false, so its local transform stays
            // at identity; components are then added in the order the caller gives.
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform, false);
            foreach (var type in types) go.AddComponent(type);
            return go;
        }

        // An item of the object database: a body, a network view, a collider on a child.
        GameObject Item(string name, string shown, bool autoPickup = true)
        {
            var go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
            var drop = go.GetComponent<ItemDrop>();
            // The shared name is a "$" token, and AddWord registers the same key without the "$".
            // The pickup list and the game's messages can then show, for example, "Leather scraps"
            // for Scraps.
            drop.m_itemData.m_shared.m_name = "$item_" + name;
            drop.m_autoPickup = autoPickup;
            Localization.instance.AddWord("item_" + name, shown);
            // The collider sits on a child rather than on the root; GetChild(0) finds it because
            // it is the only child.
            new GameObject("collider").transform.SetParent(go.transform, false);
            go.transform.GetChild(0).gameObject.AddComponent<BoxCollider>();
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        // A creature with these drops is killed where it stands; its body (a ragdoll) is returned.
        Ragdoll Kill(Vector3 at, params (GameObject prefab, int amount)[] drops)
        {
            var boar = new GameObject("Greyling");
            boar.transform.position = at;
            boar.AddComponent<ZNetView>();
            var character = boar.AddComponent<Character>();
            // The death effect spawns a ragdoll prefab that has its own ZNetView. The method later
            // finds that body by its exact position, so two kills in one test must use different
            // points, as every caller does.
            character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("Greyling_ragdoll", typeof(ZNetView), typeof(Ragdoll)) } };
            var table = boar.AddComponent<CharacterDrop>();
            foreach (var (prefab, amount) in drops) table.m_drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = amount, m_amountMax = amount });
            // The return relies on the ragdoll being spawned during this Damage call; Single
            // throws if no ragdoll, or more than one, stands exactly at the point.
            character.Damage(new HitData { m_damage = { m_damage = 1000f } });
            return ZNetScene.instance.GetInstances().Select(v => v.GetComponent<Ragdoll>()).Single(r => r != null && r.transform.position == at);
        }

        /// <summary>
        /// Label takes the last label with the given text because the same text can appear more
        /// than once among one frame's draws (the pickup list test uses Distinct for the same
        /// reason).
        /// </summary>
        static List<GUI.Drawn> Labels() => GUI.DrawnThisFrame.Where(d => d.Kind == GUI.DrawKind.Label).ToList();
        static GUI.Drawn Label(string text) => Labels().Last(d => d.Text == text);

        // ---- Instant Loot ----

        [Fact]
        public void InstantLootDropsAtOnceHoldsItThenListsThePickupsInACorner()
        {
            Start();
            var player = World();
            // The 2.5 m range is the mod's value; the tests below expect the game's 2 m back when
            // the mod or its Enabled setting is off.
            Assert.Equal(2.5f, player.m_autoPickupRange);
            var body = Kill(Vector3.zero, (Item("Scraps", "Leather scraps"), 3));
            Frames(5);
            // Within 5 frames the three drops exist and all are held with m_autoPickup false; they
            // are still there after 50 frames and in the inventory after 55, so the hold ends
            // between those two points.
            Assert.Equal(3, ItemDrop.s_instances.Count);
            Assert.All(ItemDrop.s_instances, i => Assert.False(i.m_autoPickup));
            Frames(45);
            Assert.Equal(3, ItemDrop.s_instances.Count);
            Frames(5);
            Assert.Empty(ItemDrop.s_instances);
            Assert.Equal(3, player.GetInventory().GetAllItems().Count);
            // Held loot that is picked up writes none of the game's top-left messages. The pickup
            // list instead draws the name and "x3" on one row, past the middle of the screen on
            // both axes, at full opacity.
            Assert.Empty(MessageHud.instance.m_topLeftMessages);
            var name = Label("Leather scraps");
            Assert.Equal(Label("x3").Rect.y, name.Rect.y);
            Assert.True(name.Rect.x > Screen.width / 2 && name.Rect.y > Screen.height / 2);
            Assert.Equal(1f, name.Color.a);
            Frames(370);
            // 370 frames later the row is partly transparent, and 40 frames after that it is gone,
            // so the row fades out rather than disappearing at once.
            Assert.InRange(Label("x3").Color.a, 0.01f, 0.99f);
            Frames(40);
            Assert.Empty(Labels());
            // UnityEngine.Object's bool conversion: the body outlives the pickup list row, is gone
            // after Frames(120, 0.5f), and nothing drops a second time.
            Assert.True(body);
            Frames(120, 0.5f);
            Assert.False(body);
            Assert.Empty(ItemDrop.s_instances);
            Assert.Equal(3, player.GetInventory().GetAllItems().Count);
        }

        [Fact]
        public void InstantLootSwitchedOffFreesHeldLootAndLeavesTheGamesTimingRangeAndMessages()
        {
            Start();
            var player = World();
            var scraps = Item("Scraps", "Leather scraps");
            Kill(Vector3.zero, (scraps, 3));
            Frames(5);
            // The sub-mod is switched off while the loot is still held. One frame later the range
            // is the game's 2 m again, and the mod's range setting no longer moves it.
            Switch("Instant Loot").Value = false;
            Frames(1);
            Assert.Equal(2f, player.m_autoPickupRange);
            Set("Instant Loot - 2 - Pickup", "Auto-pickup range (m)", 5f);
            Assert.Equal(2f, player.m_autoPickupRange);
            Frames(1);
            // The freed drops are picked up the game's way, with one "$msg_added" message per
            // item.
            Assert.Equal(3, MessageHud.instance.m_topLeftMessages.Count(m => m == "$msg_added Leather scraps"));
            // A second kill with the mod off follows the game's timing: the inventory still holds
            // only 3 items after 390 frames, holds 6 after 410, the body is gone by then, and no
            // pickup list labels are drawn.
            var body = Kill(Vector3.forward, (scraps, 3));
            Frames(390);
            Assert.Equal(3, player.GetInventory().GetAllItems().Count);
            Frames(20);
            Assert.False(body);
            Assert.Equal(6, player.GetInventory().GetAllItems().Count);
            Assert.Equal(6, MessageHud.instance.m_topLeftMessages.Count(m => m == "$msg_added Leather scraps"));
            Assert.Empty(Labels());
        }

        [Fact]
        public void PickupRangeFollowsTheSettingAndEnabledOffGivesTheGamesBack()
        {
            Start();
            var player = World();
            Set("Instant Loot - 2 - Pickup", "Auto-pickup range (m)", 4f);
            // The range follows the setting at once. Enabled false restores 2 m and drops are not
            // held (they are gone within 100 frames). Enabled true puts back the stored 4 m, not
            // the default.
            Assert.Equal(4f, player.m_autoPickupRange);
            Set("Instant Loot - 1 - Loot", "Enabled", false);
            Assert.Equal(2f, player.m_autoPickupRange);
            Kill(Vector3.zero, (Item("Scraps", "Leather scraps"), 1));
            Frames(100);
            Assert.Empty(ItemDrop.s_instances);
            Set("Instant Loot - 1 - Loot", "Enabled", true);
            Assert.Equal(4f, player.m_autoPickupRange);
        }

        [Fact]
        public void ZeroDelaysDropOnTheNextFrameAndLeaveTheLootFree()
        {
            Start();
            World();
            Set("Instant Loot - 1 - Loot", "Drop delay (s)", 0f);
            Set("Instant Loot - 2 - Pickup", "Auto-pickup delay (s)", 0f);
            Kill(Vector3.zero, (Item("Scraps", "Leather scraps"), 2));
            // With both delays at zero, nothing has dropped yet when Kill returns. The drops
            // appear on the next frame and can be picked up straight away.
            Assert.Empty(ItemDrop.s_instances);
            Frames(1);
            Assert.Equal(2, ItemDrop.s_instances.Count);
            Assert.All(ItemDrop.s_instances, i => Assert.True(i.m_autoPickup));
        }

        [Fact]
        public void OnlyBodyLootThatCouldBePickedUpIsHeldAndABodyWithoutDropsDropsNothing()
        {
            Start();
            var player = World();
            // At x = 50 the player is out of pickup range, so every drop stays countable.
            player.transform.position = new Vector3(50f, 0f, 0f);
            var hook = Item("Hook", "Hook", autoPickup: false);
            var scraps = Item("Scraps", "Leather scraps");
            // The first kill has no drop table. The third body's ZDO is handed to owner 2, and its
            // two scraps never appear.
            var empty = Kill(new Vector3(0f, 0f, 10f));
            Kill(Vector3.zero, (hook, 1), (scraps, 1));
            Kill(Vector3.back, (scraps, 2)).GetComponent<ZNetView>().GetZDO().SetOwner(2L);
            var placed = Object.Instantiate(scraps).GetComponent<ItemDrop>();
            Assert.True(placed.m_autoPickup);
            Frames(100);
            // The 3 instances are the hook and scraps from the locally owned body plus the placed
            // copy. The hook, not auto-pickup from the start, stays false, while the scraps are
            // freed again after the delay. The empty body is removed later, and nothing new drops.
            Assert.Equal(3, ItemDrop.s_instances.Count);
            Assert.All(ItemDrop.s_instances, i => Assert.Equal(i.name != "Hook(Clone)", i.m_autoPickup));
            Frames(120, 0.5f);
            Assert.False(empty);
            Assert.Equal(3, ItemDrop.s_instances.Count);
        }

        [Fact]
        public void EpicLootBodiesRollTheirMagicLootOnceAtOnce()
        {
            Start("epicloot");
            World();
            // A magic drop chance of 100 makes the roll certain. The body has no drop table, so
            // the single Sword within 5 frames comes from that roll, and it is still the only drop
            // once the body is gone.
            EpicLoot.EpicLoot.MagicDropChance.Value = 100f;
            Item("Sword", "Sword").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            var body = Kill(new Vector3(0f, 0f, 20f));
            Frames(5);
            Assert.Equal("Sword(Clone)", Assert.Single(ItemDrop.s_instances).name);
            Frames(120, 0.5f);
            Assert.False(body);
            Assert.Single(ItemDrop.s_instances);
        }

        [Fact]
        public void PickupListMergesCountsKeepsItsLimitAndCornerAndGivesWayToTheGame()
        {
            Start();
            var player = World();
            // With a limit of 2 lines in the top-left corner: the second Scraps pickup merges into
            // "x2" rather than adding a line, and Resin's row is drawn below the Scraps row.
            Set("Instant Loot - 3 - Pickup list", "Corner", InstantLoot.PickupFeed.Corner.TopLeft);
            Set("Instant Loot - 3 - Pickup list", "Max lines", 2);
            var prefabs = new[] { Item("Scraps", "Leather scraps"), Item("Resin", "Resin"), Item("Flint", "Flint") };
            void Pick(GameObject prefab) => player.Pickup(Object.Instantiate(prefab, new Vector3(9f, 0f, 0f), Quaternion.identity));
            Pick(prefabs[0]);
            Pick(prefabs[1]);
            Pick(prefabs[0]);
            Frames(1);
            Assert.Equal(new[] { "Leather scraps", "x2", "Resin", "x1" }, Labels().Select(l => l.Text).Distinct());
            Assert.True(Label("Resin").Rect.y > Label("Leather scraps").Rect.y);
            Assert.True(Label("Leather scraps").Rect.x < Screen.width / 2 && Label("Leather scraps").Rect.y < Screen.height / 2);
            Pick(prefabs[2]);
            Frames(1);
            // The third item keeps Flint and Leather scraps and pushes out Resin, the line that
            // had gone longest without an addition.
            Assert.Equal(new[] { "Flint", "x1", "Leather scraps", "x2" }, Labels().Select(l => l.Text).Distinct());
            // While the user has hidden the HUD, nothing is drawn, and the game's own messages
            // stay empty too. Once the list is disabled, pickups write the game's "$msg_added"
            // message again.
            Hud.instance.m_userHidden = true;
            Frames(1);
            Assert.Empty(Labels());
            Assert.Empty(MessageHud.instance.m_topLeftMessages);
            Set("Instant Loot - 3 - Pickup list", "Enabled", false);
            Pick(prefabs[1]);
            Assert.Equal("$msg_added Resin", MessageHud.instance.GetLastTopLeftMessage());
        }

        // ---- Floating Loot ----

        GameObject Wood()
        {
            // The wood prefab carries the game's Floating with force 0.9 and water offset 0.4;
            // items that receive a Floating of their own are expected to get exactly these values.
            var wood = Item("Wood", "Wood");
            var floating = wood.AddComponent<Floating>();
            floating.m_force = 0.9f;
            floating.m_waterLevelOffset = 0.4f;
            return wood;
        }

        /// <summary>
        /// Drop returns null when the new copy has no Floating component, which is how the tests
        /// read "got no float".
        /// </summary>
        static Floating Drop(GameObject prefab, float y) =>
            Object.Instantiate(prefab, new Vector3(0f, y, 0f), Quaternion.identity).GetComponent<Floating>();

        [Fact]
        public void FloatingLootGivesNewItemsWoodsFloatAndSwitchedOffNone()
        {
            Start();
            World();
            Wood();
            var stone = Item("Stone", "Stone");
            // A stone dropped at a height of 31 gets the wood's force and offset. Moved 2 m lower,
            // it gains upward velocity within one frame. With the sub-mod off, new drops get
            // nothing.
            var floating = Drop(stone, 31f);
            Assert.Equal(0.9f, floating.m_force);
            Assert.Equal(0.4f, floating.m_waterLevelOffset);
            floating.transform.position = new Vector3(0f, 29f, 0f);
            Frames(1);
            Assert.True(floating.GetComponent<Rigidbody>().linearVelocity.y > 0f);
            Switch("Floating Loot").Value = false;
            Assert.Null(Drop(stone, 31f));
        }

        [Fact]
        public void ExcludedHighNonPhysicalAndFloatingItemsGetNoneOfTheirOwn()
        {
            Start();
            World();
            var wood = Wood();
            var stone = Item("Stone", "Stone");
            var coins = Item("Coins", "Coins");
            var mark = Prefab("Mark", typeof(ZNetView), typeof(ItemDrop));
            // The exclusion list is trimmed and empty entries are skipped, and "coins" matches the
            // Coins prefab. Mark has no Rigidbody, so it gets nothing; wood keeps its single
            // Floating. A drop at 80 is accepted and one at 80.5 is not; a limit of 0 lifts the
            // height check, so 500 is accepted.
            Set("Floating Loot - General", "Excluded items", " coins ,, IronScrap");
            Assert.Null(Drop(coins, 31f));
            Assert.NotNull(Drop(stone, 31f));
            Assert.Null(Drop(mark, 31f));
            Assert.Single(Object.Instantiate(wood).GetComponents<Floating>());
            Assert.NotNull(Drop(stone, 80f));
            Assert.Null(Drop(stone, 80.5f));
            Set("Floating Loot - General", "Max height above water (m)", 0f);
            Assert.NotNull(Drop(stone, 500f));
            Set("Floating Loot - General", "Enabled", false);
            Assert.Null(Drop(stone, 31f));
        }

        // ---- Breeding Status ----

        GameObject _boar;

        // Tame boars (fed now unless hungry) at these places; the first one is returned.
        Tameable Boars(bool hungry, params float[] xs)
        {
            // The boar and piglet prefabs are added to ZNetScene's prefabs, so copies of them and
            // a piglet fetched by name with GetPrefab resolve.
            if (_boar == null)
            {
                _boar = Prefab("Boar", typeof(ZNetView), typeof(BaseAI), typeof(Character), typeof(Tameable), typeof(Procreation));
                _boar.GetComponent<Character>().m_name = "Boar";
                var piglet = Prefab("Boar_piglet", typeof(ZNetView), typeof(Character));
                _boar.GetComponent<Procreation>().m_offspring = piglet;
                ZNetScene.instance.m_prefabs.AddRange(new[] { _boar, piglet });
            }
            // All boars stand on the x axis, so the distance between two of them is the difference
            // of their xs.
            var boars = xs.Select(x => Object.Instantiate(_boar, new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Tameable>()).ToList();
            foreach (var boar in boars)
            {
                boar.Tame();
                // Writing the current time as the last feeding makes the boar count as fed; hungry
                // boars skip this.
                if (!hungry) boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            }
            return boars[0];
        }

        /// <summary>
        /// The game's own hover text. The status lines follow it, each after "\n", so with the
        /// status off the text must equal this exactly.
        /// </summary>
        const string Vanilla = "Boar ( $hud_tame, $hud_tamehappy )\n[<color=yellow><b>E</b></color>] $hud_pet";

        [Fact]
        public void BreedingStatusListsWhatBreedingNeedsOnATamesHover()
        {
            Start();
            World();
            // Boars at 0 and 2: 2 animals within 10 m, and a fed partner 2 m away, within 3 m,
            // with 2 of 4 love points.
            var boar = Boars(false, 0f, 2f);
            boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_lovePoints, 2);
            Frames(1, 1.5f);
            Assert.Equal(Vanilla + "\n<color=#ff9ed8>Breeding: love 2/4</color>\n<color=#8fe08f>+ Fed (29s left)</color>"
                + "\n<color=#8fe08f>+ Space: 2/4 within 10 m (incl. young)</color>\n<color=#8fe08f>+ Partner within 3 m</color>", boar.GetHoverText());
            // A longer m_fedDuration makes the remaining time show in whole minutes; switching off
            // either the setting or the sub-mod gives back the plain game text.
            boar.m_fedDuration = 150f;
            Assert.Contains("+ Fed (2 min left)", boar.GetHoverText());
            Set("Breeding Status - General", "Show breeding status", false);
            Assert.Equal(Vanilla, boar.GetHoverText());
            Set("Breeding Status - General", "Show breeding status", true);
            Switch("Breeding Status").Value = false;
            Assert.Equal(Vanilla, boar.GetHoverText());
        }

        [Fact]
        public void APregnantTameShowsOnlyItsPregnancyAndAWildOneNothing()
        {
            Start();
            World();
            var boar = Boars(false, 0f);
            // A pregnant tame shows only the pregnancy line. After 10 s more, it reads "at the
            // next check". Untamed, it shows the game's wild text with no extra lines.
            boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
            Frames(1, 1.5f);
            Assert.Equal(Vanilla + "\n<color=#ff9ed8>Pregnant: offspring in 9s</color>", boar.GetHoverText());
            Frames(1, 10f);
            Assert.EndsWith("\n<color=#ff9ed8>Pregnant: offspring at the next check</color>", boar.GetHoverText());
            boar.GetComponent<Character>().SetTamed(false);
            Assert.Equal("Boar ( $hud_wild )", boar.GetHoverText());
        }

        [Fact]
        public void AHungryAlertedTameAmongTooManyWithoutReadyPartnerShowsEachProblem()
        {
            Start();
            World();
            // Worked count for the first boar: the hungry boars at 0 and 2, the fed ones at 5 and
            // -5, and the piglet 8 m away make 5 within 10 m, against a limit of 4. The boar at 2
            // is hungry and those at ±5 are beyond 3 m, so no partner is ready; a fed boar at 1
            // provides one.
            var boar = Boars(true, 0f, 2f);
            Boars(false, 5f, -5f);
            Object.Instantiate(ZNetScene.instance.GetPrefab("Boar_piglet"), new Vector3(0f, 0f, 8f), Quaternion.identity);
            boar.GetComponent<BaseAI>().SetAlerted(true);
            string text = boar.GetHoverText();
            Assert.Contains("\n<color=#ff7070>- Hungry: feed it to breed</color>\n<color=#ff7070>- Alerted: no breeding during danger</color>"
                + "\n<color=#ff7070>- Too crowded: 5/4 within 10 m (incl. young)</color>\n<color=#ff7070>- No ready partner within 3 m</color>", text);
            Boars(false, 1f);
            Assert.EndsWith("+ Partner within 3 m</color>", boar.GetHoverText());
        }
    }
}
