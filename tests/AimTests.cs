/*
 * Drives a game session frame by frame and checks three features: Grapple Aim's crosshair colour,
 * range tooltip, rope length, middle click, pull and shot log; Staff Aim's arcing of staff shots
 * onto the crosshair point; and Quiver Toggle. Each test calls Play with the mods to load and any
 * config overrides, builds scenery from box colliders and items from prefabs kept under Prefabs,
 * then steps Frames and asserts. Most tests run one local helper twice: once with the feature on
 * and once after Switch turns it off, so each checks both the feature's result and the game's own.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AimTests : Run
    {
        /// <summary>
        /// Vanilla is the game's own colour: a target in reach, a hook not yet loaded, or the
        /// feature off. Red marks a shot that would miss or could not hold. Green marks a catch in
        /// reach when Color when in range is on.
        /// </summary>
        static readonly Color Vanilla = new Color(1f, 1f, 1f, 0.5f), Red = new Color(1f, 0.15f, 0.15f, 0.8f), Green = new Color(0.4f, 1f, 0.4f, 0.8f);
        Player Me;

        // Grapple Aim reads the other mods once per game; each run is a new game.
        public AimTests()
        {
            // AccessTools.Field finds these private statics by name and gives null for a name it
            // does not find, so SetValue would then throw.
            foreach (var f in new[] { "_archeryLooked", "_epicLootLooked", "_haveHandOffset" })
                AccessTools.Field(typeof(GrappleAim.Plugin), f).SetValue(null, false);
            AccessTools.Field(typeof(GrappleAim.Plugin), "_measuredItem").SetValue(null, null);
        }

        /// <summary>
        /// Settings are written between Start and World. The section matches by suffix and the key
        /// exactly, and First throws when nothing matches, which fails the test.
        /// </summary>
        void Play(string[] mods, params (string section, string key, object value)[] settings)
        {
            Start(mods);
            foreach (var (section, key, value) in settings)
                Host.Config.First(e => e.Key.Section.EndsWith(section) && e.Key.Key == key).Value.BoxedValue = value;
            Me = World();
        }

        static GameObject Box(string name, Vector3 at, Vector3 size, string layer = "Default")
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>
        /// A 40 by 40 by 1 slab centred at z, so its near face is at z minus 0.5: Wall(20) is
        /// struck at 19.5 and Wall(30) at 29.5, figures the log and Staff Aim tests rely on.
        /// </summary>
        static GameObject Wall(float z) => Box("Wall", new Vector3(0f, 1f, z), new Vector3(40f, 40f, 1f));

        /// <summary>
        /// The collider is 1 by 2 by 1 with its centre raised by one, so the body spans y 0 to 2 on
        /// the character layer.
        /// </summary>
        static T Character<T>(string name, float z, Character.Faction faction) where T : Character
        {
            var go = Box(name, new Vector3(0f, 0f, z), new Vector3(1f, 2f, 1f), "character");
            go.GetComponent<BoxCollider>().center = Vector3.up;
            var c = go.AddComponent<T>();
            c.m_faction = faction;
            return c;
        }

        /// <summary>
        /// Prefabs hang under Prefabs without moving. Their spawned copies carry the name plus
        /// (Clone), which is what Live matches.
        /// </summary>
        GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform, false);
            return go;
        }

        /// <summary>
        /// m_spawnOnHit is the object left where the projectile strikes: a GrapplingPoint for the
        /// hook, or the spark prefab whose position Fire reports for the staff.
        /// </summary>
        Attack Shot(string name, float vel, float gravity, GameObject onHit)
        {
            var p = Prefab(name).AddComponent<Projectile>();
            p.m_gravity = gravity;
            p.m_spawnOnHit = onHit;
            return new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "throw", m_projectileVel = vel, m_attackProjectile = p.gameObject };
        }

        /// <summary>
        /// Both hook shots fly at 30 m/s with no gravity and leave a point with a 30 m rope, the
        /// reach the crosshair tests measure against.
        /// </summary>
        Attack HookShot(string name, bool secondary)
        {
            var point = Prefab(name + "_point").AddComponent<GrapplingPoint>();
            point.m_maxLength = 30f;
            point.m_secondary = secondary;
            return Shot(name, 30f, 0f, point.gameObject);
        }

        // The grappling hook: a bow to the game; left click needs loading, middle click not.
        ItemDrop.ItemData Hook(bool equip = true)
        {
            var hook = new ItemDrop.ItemData { m_dropPrefab = Prefab("GrapplingHook") };
            hook.m_shared.m_name = "$item_grapplinghook";
            hook.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            hook.m_shared.m_attack = HookShot("grappling_projectile", false);
            hook.m_shared.m_attack.m_requiresReload = true;
            hook.m_shared.m_attack.m_reloadTime = 0.5f;
            hook.m_shared.m_secondaryAttack = HookShot("grappling_projectile_secondary", true);
            // With equip false a test can change the attack before the first equip. The 30 frames
            // that follow are enough to finish the 0.5 s reload, as the loaded-crosshair test
            // asserts.
            if (equip) Me.EquipItem(hook);
            Frames(30);
            return hook;
        }

        void Click(bool secondary = false)
        {
            Me.SetControls(!secondary, false, secondary, false, false, false);
            Frames(1);
        }

        /// <summary>
        /// Only active clones count, so destroyed copies drop out.
        /// </summary>
        static GameObject[] Live(string name) => FrameLoop.AllGameObjects.Where(g => g.activeInHierarchy && g.name == name + "(Clone)").ToArray();
        /// <summary>
        /// Flying takes the last active projectile in AllGameObjects order, and Caught takes the
        /// first active point. Both give null when none is live.
        /// </summary>
        static Projectile Flying() => FrameLoop.AllGameObjects.Select(g => g.GetComponent<Projectile>()).LastOrDefault(p => p != null && p.gameObject.activeInHierarchy);
        static GrapplingPoint Caught() => FrameLoop.AllGameObjects.Select(g => g.GetComponent<GrapplingPoint>()).FirstOrDefault(p => p != null && p.gameObject.activeInHierarchy);
        static Color Crosshair => Hud.instance.m_crosshair.color;

        static void FlyUntilCaught()
        {
            // Waits at most 100 frames for a point to appear, then fails the test if none did.
            for (int i = 0; i < 100 && Caught() == null; i++) Frames(1);
            Assert.NotNull(Caught());
        }

        [Fact]
        public void GrappleAimTurnsTheCrosshairRedWhereTheHookWouldMiss()
        {
            Play(new string[0]);
            Hook();
            Assert.Equal(Red, Crosshair); // open sky
            var wall = Wall(20f);
            Frames(1);
            Assert.Equal(Vanilla, Crosshair); // a wall in reach
            wall.transform.position = new Vector3(0f, 1f, 40f);
            Frames(1);
            Assert.Equal(Red, Crosshair); // past the 30 m rope
            wall.transform.position = new Vector3(0f, 1f, 20f);
            // The wolf stands at z 10, between the player and the wall, so the aim meets it first.
            Character<Character>("Wolf", 10f, global::Character.Faction.ForestMonsters);
            Frames(1);
            Assert.Equal(Red, Crosshair); // a creature: the hook can't hold
            Switch("Grapple Aim").Value = false;
            Frames(1);
            Assert.Equal(Vanilla, Crosshair);
        }

        [Fact]
        public void TheCrosshairMeetsOnlyWhatTheHookWouldHit()
        {
            Play(new string[0], ("Crosshair", "Only when loaded", true), ("Crosshair", "Color when in range", true));
            var hook = Hook(false);
            // Turned off before the equip, so the friend between player and wall is not counted as
            // something the shot stops on.
            hook.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>().m_hitFriendly = false;
            Me.EquipItem(hook);
            Frames(1);
            Assert.Equal(Vanilla, Crosshair); // not loaded yet
            Frames(30);
            Assert.Equal(Red, Crosshair); // loaded, open sky
            Wall(20f);
            var friend = Character<Player>("Friend", 10f, global::Character.Faction.Players);
            Frames(1);
            Assert.Equal(Green, Crosshair); // the friend is flown past
            friend.m_pvp = Me.m_pvp = true;
            Frames(1);
            Assert.Equal(Red, Crosshair); // an enemy now: the hook hits and can't hold
            friend.m_pvp = Me.m_pvp = false;
            Frames(1);
            Assert.Equal(Green, Crosshair);
            Host.Config.First(e => e.Key.Key == "Color when in range").Value.BoxedValue = false;
            Frames(1);
            Me.UnequipItem(hook);
            Frames(1);
            Assert.Equal(Vanilla, Crosshair); // the game's colour back
        }

        [Fact]
        public void TheCrosshairFollowsTheLaunchAngleAsTheShotDoes()
        {
            Play(new string[0], ("Crosshair", "Color when in range", true));
            var hook = Hook(false);
            // Set before equipping. The ledge box spans y 5 to 15 at z 20.
            hook.m_shared.m_attack.m_launchAngle = -15f;
            Me.EquipItem(hook);
            Box("Ledge", new Vector3(0f, 10f, 20f), new Vector3(40f, 10f, 1f));
            Frames(30);
            Assert.Equal(Green, Crosshair); // level aim, but the shot climbs onto the ledge
            // A real shot must then catch, so the green reading is checked against the actual
            // flight.
            Click();
            FlyUntilCaught();
        }

        [Fact]
        public void TheTooltipTellsTheRangeGrowingWithFlightTime()
        {
            Play(new[] { "epicloot" });
            var hook = Hook();
            // At 30 m/s, a 0.5 s flight reaches 15 m, the first range expected.
            hook.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>().m_ttl = 0.5f;
            // The range is the number on the tooltip's last line. With no match, Groups[1].Value
            // is empty, which the last assert relies on.
            string Range() => Regex.Match(ItemDrop.ItemData.GetTooltip(hook, 1, false, 0f, -1, true), @"\nRange: <color=orange>(\d+) m</color>$").Groups[1].Value;
            Assert.Equal("15", Range());
            // An effect of 100 doubles the flight time and so the range to about 30 m; anything
            // from 29 to 31 is accepted.
            global::EpicLoot.MagicItem.AddEffect(hook, "ModifyGrappleFlightTime", 100f);
            Assert.InRange(int.Parse(Range()), 29, 31);
            Switch("Grapple Aim").Value = false;
            Assert.Equal("", Range());
        }

        [Fact]
        public void AnEnchantedHooksRopeGrowsWithItsFlight()
        {
            Play(new[] { "epicloot" });
            var hook = Hook();
            // The rope is cut to 24 m, short of the 29.5 m to the wall face.
            hook.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>().m_spawnOnHit.GetComponent<GrapplingPoint>().m_maxLength = 24f;
            Wall(30f);
            (Color, bool) Shoot()
            {
                Frames(30);
                var crosshair = Crosshair;
                Click();
                FlyUntilCaught();
                var point = Caught();
                Frames(5);
                // A point that let go is destroyed, and a destroyed Unity object compares equal to
                // null, so held is then false.
                bool held = point != null;
                if (held) Object.Destroy(point.gameObject);
                return (crosshair, held);
            }
            // An effect of 50 lengthens the 24 m rope by half, to 36 m, which is past the wall
            // face.
            global::EpicLoot.MagicItem.AddEffect(hook, "ModifyGrappleFlightTime", 50f);
            Assert.Equal((Vanilla, true), Shoot()); // rope 36 m
            // Clearing the custom data drops the effect, so the rope is 24 m again: the crosshair
            // is red and the point lets go.
            hook.m_customData.Clear();
            Assert.Equal((Red, false), Shoot());
        }

        [Fact]
        public void AMiddleClickFiresOnceAndPullsAtOnce()
        {
            Play(new string[0]);
            Hook();
            Wall(20f);
            (int shots, bool pulling) Hold()
            {
                // The third control is pressed only on the first frame, while the fourth is held
                // for all ten frames.
                for (int i = 0; i < 10; i++)
                {
                    Me.SetControls(false, false, i == 0, true, false, false);
                    Frames(1);
                }
                Me.SetControls(false, false, false, false, false, false);
                // Counts every live projectile: one expected with the aim on, and one per held
                // frame (ten) with it off.
                int shots = FrameLoop.AllGameObjects.Count(g => g.activeInHierarchy && g.GetComponent<Projectile>() != null);
                FlyUntilCaught();
                bool pulling = Caught().IsPulling();
                // Clears the caught points and waits 40 frames, so each run of Hold begins with
                // none live.
                foreach (var p in FrameLoop.AllGameObjects.Where(g => g.GetComponent<GrapplingPoint>() != null && g.activeInHierarchy)) Object.Destroy(p);
                Frames(40);
                return (shots, pulling);
            }
            Assert.Equal((1, true), Hold());
            Switch("Grapple Aim").Value = false;
            Assert.Equal((10, false), Hold());
        }

        [Fact]
        public void ThePullGoesOnWhileThePlayerGetsCloser()
        {
            Play(new string[0]);
            // The Rigidbody supplies the velocity that the loop below uses to move the player.
            var body = Me.gameObject.AddComponent<Rigidbody>();
            Hook();
            Wall(25f);
            bool PullsAfterTwoHalts()
            {
                Me.transform.position = Vector3.zero;
                Click();
                FlyUntilCaught();
                var point = Caught();
                // The player stays still for 15 frames, moves for 10, then stays still for 15
                // more. The pull must outlast both halts with the aim on and stop without it.
                foreach (bool moves in Enumerable.Repeat(false, 15).Concat(Enumerable.Repeat(true, 10)).Concat(Enumerable.Repeat(false, 15)))
                {
                    // Moves the player by its velocity over 0.02 s for each moving frame.
                    if (moves) Me.transform.position += body.linearVelocity * 0.02f;
                    Frames(1);
                }
                bool pulling = point.IsPulling();
                Object.Destroy(point.gameObject);
                Frames(30);
                return pulling;
            }
            Assert.True(PullsAfterTwoHalts());
            Switch("Grapple Aim").Value = false;
            Assert.False(PullsAfterTwoHalts());
        }

        [Fact]
        public void WithBetterArcheryTheHookTakesNoArrowAndFliesFast()
        {
            Play(new[] { "betterarchery" });
            // An ammo item whose drop prefab is its own object, so spent arrows show up as
            // ArrowWood(Clone) for Live to count.
            var arrow = Prefab("ArrowWood").AddComponent<ItemDrop>();
            arrow.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            arrow.m_itemData.m_dropPrefab = arrow.gameObject;
            Hook();
            Wall(20f);
            (int arrows, float speed) Shoot(bool quiver)
            {
                if (quiver) Me.EquipItem(arrow.m_itemData);
                else Me.UnequipItem(arrow.m_itemData);
                Frames(30);
                Click();
                // Speed is read right after the click, from the newest live projectile.
                float speed = Flying().GetVelocity().magnitude;
                FlyUntilCaught();
                Frames(1);
                // One frame after the catch, any leftover arrow clones show whether an arrow was
                // spent.
                int arrows = Live("ArrowWood").Length;
                foreach (var go in Live("ArrowWood").Append(Caught().gameObject)) Object.Destroy(go);
                Frames(1);
                return (arrows, speed);
            }
            // With the aim on, no arrow is spent and the hook flies at 70 with or without a
            // quiver. With it off, a quivered arrow is spent at 70, and without a quiver the hook
            // keeps its own 30.
            Assert.Equal((0, 70f), Shoot(true));
            Assert.Equal((0, 70f), Shoot(false));
            Switch("Grapple Aim").Value = false;
            Assert.Equal((1, 70f), Shoot(true));
            Assert.Equal((0, 30f), Shoot(false));
        }

        [Fact]
        public void LogShotsLogsEachShotCaughtOrMissed()
        {
            Play(new string[0], ("Testing", "Log shots", true));
            Hook();
            Click();
            // 250 frames let the first shot fly its whole time and miss, since nothing stands
            // ahead yet.
            Frames(250);
            Assert.Contains("[Shot] FIRED grappling_projectile", Log);
            Assert.Contains("[Shot] MISSED (flew its full time). Crosshair said: MISS (red); when you clicked: MISS (red)", Log);
            Wall(20f);
            Frames(30);
            Click();
            FlyUntilCaught();
            // With the wall face at 19.5, the rope reads 19.5 of 30. The pattern accepts a catch
            // anywhere from 10.0 to 19.9 m, reached in under a second.
            Assert.Matches(@"\[Shot\] CAUGHT at 1\d\.\d m after 0\.\d\d s \(rope 19\.5 m of max 30\)\. Crosshair said: catch at 18\.0 m", Log);
        }

        // ---- Staff Aim ----

        Transform View(Vector3 at, Vector3 forward)
        {
            // Every test puts it at (0, 1.8, -3) or moves it afterwards, looking along forward.
            var camera = new GameObject("Main Camera").AddComponent<GameCamera>().transform;
            camera.position = at;
            camera.rotation = Quaternion.LookRotation(forward);
            return camera;
        }

        /// <summary>
        /// A two-handed weapon with two projectile attacks, of which only the primary leaves a
        /// spark. The prefab name decides whether Staff Aim acts, as the StaffFireball case checks.
        /// </summary>
        ItemDrop.ItemData Staff(Player owner, string prefab = "StaffThunderBlood", float vel = 40f, float gravity = 5f)
        {
            var staff = new ItemDrop.ItemData { m_dropPrefab = Prefab(prefab) };
            staff.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            staff.m_shared.m_attack = Shot("staff_lightning_projectile", vel, gravity, Prefab("spark"));
            staff.m_shared.m_secondaryAttack = Shot("staff_secondary_projectile", vel, gravity, null);
            owner.EquipItem(staff);
            return staff;
        }

        // Fires and returns the shot's launch velocity and where it struck.
        static (Vector3 velocity, Vector3 hit) Fire(Player shooter, bool secondary = false)
        {
            shooter.StartAttack(null, secondary);
            var velocity = Flying().GetVelocity();
            // Waits at most 50 frames for the projectile to be gone.
            for (int i = 0; i < 50 && Flying() != null; i++) Frames(1);
            var spark = Live("spark").FirstOrDefault();
            // With no spark, as for the secondary attack, the hit reads as the zero vector.
            var hit = spark != null ? spark.transform.position : Vector3.zero;
            // The spark is destroyed so that the next Fire finds only its own.
            Object.Destroy(spark);
            Frames(1);
            return (velocity, hit);
        }

        [Fact]
        public void StaffAimArcsTheShotOntoTheCrosshairPoint()
        {
            Play(new string[0]);
            View(new Vector3(0f, 1.8f, -3f), Vector3.forward);
            Staff(Me);
            Wall(30f);
            var (velocity, hit) = Fire(Me);
            // Only the direction changes: speed stays 40, and the shot is tilted up against
            // gravity.
            Assert.Equal(40f, velocity.magnitude, 3);
            Assert.True(velocity.y > 0f);
            // The view from (0, 1.8, -3) meets the wall face at z 29.5 at height 1.8, where the
            // shot must land within 0.1 m.
            Assert.True(Vector3.Distance(hit, new Vector3(0f, 1.8f, 29.5f)) < 0.1f, hit.ToString());
            Switch("Staff Aim").Value = false;
            (velocity, hit) = Fire(Me);
            // With the aim off, the game fires flat along z at 40, and gravity 5 brings the shot
            // down below y 0.
            Assert.Equal(new Vector3(0f, 0f, 40f), velocity);
            Assert.True(hit.y < 0f, hit.ToString());
        }

        [Fact]
        public void StaffAimFliesStraightAlongTheViewWithNothingToAimAt()
        {
            Play(new string[0]);
            var up = new Vector3(0f, 0.2f, 1f).normalized;
            View(new Vector3(0f, 1.8f, -3f), up);
            Staff(Me);
            // The slab's near face is at z 329.5.
            Box("Far", new Vector3(0f, 70f, 330f), new Vector3(100f, 100f, 1f));
            Assert.True(Vector3.Angle(Fire(Me).velocity, up) < 0.01f); // nothing within 300 m
            Box("Post", new Vector3(0f, 1f, 1f), new Vector3(2f, 4f, 0.1f));
            Assert.True(Vector3.Angle(Fire(Me).velocity, up) < 0.01f); // the point is behind the muzzle
        }

        [Fact]
        public void StaffAimArcsToTheReachableLimits()
        {
            Play(new string[0]);
            var camera = View(new Vector3(0f, 1.8f, -3f), Vector3.forward);
            Staff(Me, vel: 10f, gravity: 10f);
            Wall(30f);
            // The wall, about 32.5 m away, is out of reach, so the expected aim is the 45 degree
            // launch that gives the most range.
            var (velocity, _) = Fire(Me); // 10 m/s reaches 10 m at most
            Assert.Equal(45f, Vector3.Angle(velocity, Vector3.forward), 1);
            Assert.Equal(10f, velocity.magnitude, 3);
            // The roof spans y 11.5 to 12.5 directly over the camera at (0, 1, 1.5), which now
            // looks straight up.
            Box("Roof", new Vector3(0f, 12f, 1.5f), new Vector3(4f, 1f, 4f));
            camera.position = new Vector3(0f, 1f, 1.5f);
            camera.rotation = Quaternion.LookRotation(Vector3.up, Vector3.back);
            // The player looks forward and up, yet the shot is expected to go straight up to the
            // point the camera sees.
            Me.SetLookDir(new Vector3(0f, 0.5f, 1f));
            // At 20 m/s with gravity 5, a shot rises at most 400 / 10 = 40 m, so the roof about 11
            // m up is in reach.
            Staff(Me, vel: 20f);
            (velocity, _) = Fire(Me); // the target straight above the muzzle
            Assert.True(Vector3.Angle(velocity, Vector3.up) < 0.01f, velocity.ToString());
        }

        [Fact]
        public void StaffAimLeavesOtherShotsAlone()
        {
            Play(new string[0]);
            View(new Vector3(0f, 1.8f, -3f), Vector3.forward);
            Wall(30f);
            var straight = new Vector3(0f, 0f, 40f);
            Staff(Me, prefab: "StaffFireball");
            Assert.Equal(straight, Fire(Me).velocity); // not a listed weapon
            Staff(Me);
            Assert.Equal(straight, Fire(Me, true).velocity); // the secondary attack
            // A second Player, not Me, fires the same staff.
            var other = new GameObject("Other").AddComponent<Player>();
            Staff(other);
            Assert.Equal(straight, Fire(other).velocity); // another player's shot
        }

        // ---- Quiver Toggle ----

        [Fact]
        public void QuiverToggleHidesAndShowsQuiversLive()
        {
            Play(new[] { "betterarchery" });
            var other = new GameObject("Other").AddComponent<Player>();
            var arrow = new ItemDrop.ItemData { m_dropPrefab = Prefab("ArrowWood") };
            arrow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            Me.EquipItem(arrow);
            other.EquipItem(arrow.Clone());
            // Each player's quiver object is read from BetterArchery.Patches, keyed by player.
            var quivers = BetterArchery.Patches.QuiverInstances;
            bool[] Shown() => new[] { quivers[Me].activeSelf, quivers[other].activeSelf };
            Assert.Equal(new[] { true, true }, Shown());
            var own = Host.Config.First(e => e.Key.Key == "Show your quiver").Value;
            var others = Host.Config.First(e => e.Key.Key == "Show quivers on other players").Value;
            own.BoxedValue = false;
            Assert.Equal(new[] { false, true }, Shown());
            // Unequipping and equipping again builds a new quiver, which must start hidden.
            Me.UnequipItem(arrow);
            Me.EquipItem(arrow);
            Assert.Equal(new[] { false, true }, Shown()); // rebuilt, still hidden
            others.BoxedValue = false;
            own.BoxedValue = true;
            Assert.Equal(new[] { true, false }, Shown());
            own.BoxedValue = false;
            Switch("Quiver Toggle").Value = false;
            // Turning the switch off shows both quivers after one frame.
            Frames(1);
            Assert.Equal(new[] { true, true }, Shown());
            own.BoxedValue = true;
            own.BoxedValue = false;
            Assert.Equal(new[] { true, true }, Shown()); // switched off, its settings hide nothing
            // Turning it back on hides both at once, with no frame stepped before the assert.
            Switch("Quiver Toggle").Value = true;
            Assert.Equal(new[] { false, false }, Shown());
        }
    }
}
