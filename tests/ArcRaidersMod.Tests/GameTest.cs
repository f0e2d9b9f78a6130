using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArcRaidersMod.Tests
{
    /// <summary>
    /// The plugin is loaded once per test run through the chainloader, as the game loads it; each test starts
    /// in a new level and drives it through the host's calls. Config values a test sets are put back after it.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        static readonly StringWriter log = new StringWriter();
        readonly int logStart;
        readonly List<Action> restore = new List<Action>();
        readonly List<Key> held = new List<Key>();

        static GameTest()
        {
            Console.SetOut(log);
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Chainloader.Start(Setting("PluginFolder"));
        }

        protected GameTest()
        {
            logStart = log.GetStringBuilder().Length;
            SemiFunc.mainMenu = SemiFunc.multiplayer = false;
            UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline = null;
            LevelGenerator.Generate();
            Engine.Frame();
        }

        public void Dispose()
        {
            foreach (var k in held) Keyboard.current.Release(k);
            for (int i = restore.Count - 1; i >= 0; i--) restore[i]();
            Engine.Frame();
        }

        internal static string Setting(string key) =>
            typeof(GameTest).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        protected static BaseUnityPlugin Plugin => UnityEngine.Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsSortMode.None).Single();
        protected string Log => log.ToString().Substring(logStart);
        protected static PlayerController Player => PlayerController.instance;
        protected static GameObject Named(string name) => Engine.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        protected static void Wait(float seconds) => Engine.Run(seconds);
        protected static void Press(Key key) => Keyboard.current.Press(key);
        protected void Hold(Key key) { Keyboard.current.Hold(key); held.Add(key); }
        protected void Release(Key key) { Keyboard.current.Release(key); held.Remove(key); }

        /// <summary>F8 spawns a drone and a crawler; the drone is taken away and the crawler moved to the spot.</summary>
        protected static GameObject CrawlerAt(Vector3 at)
        {
            Press(Key.F8);
            Wait(0.1f);
            UnityEngine.Object.Destroy(Named("ArcSentryDrone"));
            var crawler = Named("ArcCrawler");
            crawler.transform.position = at;
            return crawler;
        }

        protected void Set<T>(string section, string key, T value)
        {
            var entry = Plugin.Config.Bind(section, key, value, "");
            T old = entry.Value;
            restore.Add(() => entry.Value = old);
            entry.Value = value;
        }
    }
}
