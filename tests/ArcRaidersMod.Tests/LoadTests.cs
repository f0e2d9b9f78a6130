/*
 * Runs the mod in two ways. A separate host process is fed text commands, to check the first
 * config write and that an edited key is used. The test's own game is used to check that
 * destroying the plugin undoes its camera offset and its render hooks. The in-process test adds
 * the plugin back at the end, so later tests find it loaded.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ArcRaidersMod.Tests
{
    public class LoadTests : GameTest
    {
        /// <summary>Runs the example in a folder of its own with the given commands on its input.</summary>
        static string RunHost(string folder, string input)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Setting("Host") + "\"")
            {
                WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using var host = Process.Start(start);
            host.StandardInput.Write(input);
            host.StandardInput.Close();
            // Output is read to the end before waiting for exit, so a full output pipe cannot
            // block the host while the test waits on it.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }

        [Fact]
        public void Load_WritesEveryEntry_UsesAnEditedValue_AndSurvivesANewLevel()
        {
            // A new, empty folder holds no config, so the first run must write every entry with
            // its default.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string first = RunHost(folder, "level\nshow\n");
            Assert.Contains("ARC Raiders Mod 0.1.1 loaded. F6 = toggle camera, F7 = swap shoulder.", first);
            Assert.DoesNotContain("Patch failed", first);
            Assert.Contains("\n  BepInEx_Manager", first);
            Assert.EndsWith("Plugin object destroyed.", first.Trim());

            string path = Path.Combine(folder, "BepInEx", "config", "arcmod.repo.arcraiders.cfg");
            string cfg = File.ReadAllText(path);
            foreach (string section in new[] { "Camera", "Movement", "Enemies", "Slide", "Weapons", "Robots" })
                Assert.Contains("[" + section + "]", cfg);
            // Each of the 35 entries carries a description, its type, its default and then its key
            // line.
            Assert.Equal(35, Regex.Matches(cfg, @"## .+\n# Setting type: \w+\n# Default value: .+\n\w+ = ").Count);
            Assert.Contains("## Key that toggles first/third person.\n# Setting type: Key\n# Default value: F6\nToggleKey = F6", cfg);

            // The second run reuses the folder and reads this edited file. F9 must then toggle the
            // camera, and the file must keep F9 rather than a restored default.
            File.WriteAllText(path, cfg.Replace("ToggleKey = F6", "ToggleKey = F9"));
            string second = RunHost(folder, "press F9\nwait 0.2\nshow\n");
            Assert.Contains("F9 = toggle camera", second);
            Assert.Contains("Main Camera at (0.00, 1.60, 0.00)", second);
            Assert.Contains("ToggleKey = F9", File.ReadAllText(path));
        }

        [Fact]
        public void Unload_UnhooksTheRenderCallbacks_AndPutsBackACameraStillOffset()
        {
            Wait(0.5f);
            Camera cam = Camera.main;
            Vector3 home = cam.transform.position, during = home, after = home;
            var manager = Plugin.gameObject;
            var pluginType = Plugin.GetType();
            // onPreCull fires for every camera, so the callback acts only for the captured main
            // camera. It destroys the plugin in the middle of a render to record the position just
            // before and just after.
            Camera.CameraCallback quit = c =>
            {
                if (c != cam) return;
                during = c.transform.position;
                UnityEngine.Object.DestroyImmediate(Plugin);
                after = c.transform.position;
            };
            Camera.onPreCull += quit;
            Engine.Frame();
            // The callback is removed before the checks, so the null delegates below can only mean
            // the plugin removed its own hooks.
            Camera.onPreCull -= quit;
            try
            {
                Assert.True((during - home).magnitude > 2f);
                Assert.Equal(home, after);
                Assert.Contains("Plugin object destroyed.", Log);
                Assert.Null(Camera.onPreCull);
                Assert.Null(Camera.onPostRender);
                // After a render pipeline is set, one more frame must record only shots at the
                // home position, so no offset remains on that path either.
                UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline = new UnityEngine.Rendering.RenderPipelineAsset();
                Engine.Frame();
                Assert.All(Engine.Picture, shot => Assert.Equal(home, shot.position));
            }
            finally
            {
                // The next run of the game loads the plugin again.
                new Harmony("arcmod.repo.arcraiders").UnpatchAll("arcmod.repo.arcraiders");
                manager.AddComponent(pluginType);
            }
        }
    }
}
