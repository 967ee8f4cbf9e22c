using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // One game run: a fresh config folder, the plugin started through the example's loader, the
    // console log caught, and everything stopped at the end.
    public abstract class Run : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "fentetor-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _console = System.Console.Out;
        protected PelneDex.Plugin Host;

        protected Run()
        {
            Directory.CreateDirectory(Dir);
            System.Console.SetOut(_log);
        }

        protected string Log { get { return _log.ToString(); } }
        protected string CfgPath { get { return Path.Combine(Dir, "fentetor.valheim.combat.cfg"); } }

        protected PelneDex.Plugin Start(params string[] mods)
        {
            Host = Loader.Start(Dir, mods);
            Frames(1);
            return Host;
        }

        protected static void Frames(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++)
            {
                FrameLoop.Step(dt);
            }
        }

        // The world as a loaded game has it (network, scene, zones, object database, HUD) and the
        // local player, spawned. Prefabs live under the inactive Prefabs object.
        protected GameObject Prefabs;

        protected Player World()
        {
            new ZDOMan(1L);
            var game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            game.AddComponent<ZNetScene>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<ObjectDB>();
            game.AddComponent<Hud>();
            game.AddComponent<MessageHud>();
            Prefabs = new GameObject("Prefabs");
            Prefabs.SetActive(false);
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            go.AddComponent<Skills>();
            go.AddComponent<VisEquipment>();
            var player = go.AddComponent<Player>();
            player.SetLocalPlayer();
            player.OnSpawned();
            return player;
        }

        // The switch of a sub-mod in the host's config.
        protected BepInEx.Configuration.ConfigEntry<bool> Switch(string title)
        {
            Host.Config.TryGetEntry(SolveRa.FentetorPlugin.ModulesSection, title, out BepInEx.Configuration.ConfigEntry<bool> entry);
            return entry;
        }

        public void Dispose()
        {
            Loader.Stop();
            System.Console.SetOut(_console);
            Directory.Delete(Dir, true);
        }
    }
}
