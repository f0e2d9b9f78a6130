/*
 * Runs as a BepInEx plugin that binds every tunable setting, applies the Harmony patch classes and
 * drives the per-frame work of the other static classes. Awake must run first: it fills the static
 * ConfigEntry fields that Movement, ThirdPerson and the patches read, installs the camera render
 * callbacks and then patches each class on its own. Each Update restores any cameras still offset,
 * reads the two hotkeys, refreshes the camera state, re-applies the base movement tuning to the
 * current controller and forwards to Extras. OnGUI only forwards to Extras, and OnDestroy removes
 * the camera callbacks.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArcRaidersMod
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ArcRaidersPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "arcmod.repo.arcraiders";
        public const string PluginName = "ARC Raiders Mod";
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// Shared logger, set at the start of Awake so patch and helper code can log through this
        /// plugin.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so the patches and helper classes can read them without holding a plugin
        /// reference; all of them are null until Awake has bound them.
        /// </summary>
        internal static ConfigEntry<bool> CamEnabled, CamStartOn;
        internal static ConfigEntry<Key> CamToggleKey, CamSwapKey;
        internal static ConfigEntry<float> CamDistance, CamShoulder, CamHeight, CamRadius;

        internal static ConfigEntry<float> SlideBoost, SlideDuration, JumpMultiplier;
        internal static ConfigEntry<int> ExtraJumps;
        internal static ConfigEntry<bool> VaultEnabled, VaultAuto;
        internal static ConfigEntry<float> VaultMaxHeight, VaultSpeed;

        internal static ConfigEntry<bool> EnemiesEnabled;
        internal static ConfigEntry<float> EnemyCount, EnemySpeed;

        private Harmony harmony;

        /// <summary>
        /// Binds the config before Extras.Init, ThirdPerson.Hook and the Harmony patches run,
        /// because those read the static entries as soon as they are used.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // Keep the plugin object alive between levels.
            try
            {
                // Unparenting comes before DontDestroyOnLoad, since Unity only keeps root objects
                // across scene loads; any exception here is swallowed so loading still continues.
                gameObject.transform.parent = null;
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(gameObject);
            }
            catch (System.Exception) { }

            CamEnabled = Config.Bind("Camera", "Enabled", true, "Allow the third-person camera.");
            CamStartOn = Config.Bind("Camera", "StartInThirdPerson", true, "Start every session in third-person.");
            CamToggleKey = Config.Bind("Camera", "ToggleKey", Key.F6, "Key that toggles first/third person.");
            CamSwapKey = Config.Bind("Camera", "SwapShoulderKey", Key.F7, "Key that swaps the camera to the other shoulder.");
            CamDistance = Config.Bind("Camera", "Distance", 2.4f, "How far behind the player the camera sits (meters).");
            CamShoulder = Config.Bind("Camera", "ShoulderOffset", 0.55f, "Sideways offset (meters). Positive = right shoulder.");
            CamHeight = Config.Bind("Camera", "HeightOffset", 0.2f, "Extra camera height (meters).");
            CamRadius = Config.Bind("Camera", "CollisionRadius", 0.18f, "Camera collision sphere radius (meters).");

            SlideBoost = Config.Bind("Movement", "SlideSpeedMultiplier", 1.35f, "Initial slide speed multiplier (1 = vanilla).");
            SlideDuration = Config.Bind("Movement", "SlideDurationMultiplier", 1.4f, "Slide duration multiplier (1 = vanilla).");
            JumpMultiplier = Config.Bind("Movement", "JumpForceMultiplier", 1.1f, "Jump force multiplier (1 = vanilla).");
            ExtraJumps = Config.Bind("Movement", "ExtraJumps", 0, "Minimum number of extra air jumps (0 = none, 1 = double jump).");
            VaultEnabled = Config.Bind("Movement", "VaultEnabled", true, "Press jump next to a ledge to vault over it.");
            VaultAuto = Config.Bind("Movement", "VaultWhileHoldingJump", true, "Also vault when you hold jump while running into a ledge.");
            VaultMaxHeight = Config.Bind("Movement", "VaultMaxHeight", 1.4f, "Highest ledge you can vault (meters above your feet).");
            VaultSpeed = Config.Bind("Movement", "VaultSpeed", 6.5f, "Vault climbing speed.");

            EnemiesEnabled = Config.Bind("Enemies", "Enabled", true, "Apply enemy tuning (only has an effect when you are the host).");
            EnemyCount = Config.Bind("Enemies", "CountMultiplier", 1.5f, "Multiplier for the number of enemies per level (1 = vanilla).");
            EnemySpeed = Config.Bind("Enemies", "SpeedMultiplier", 1.2f, "Multiplier for enemy pathfinding speed (1 = vanilla).");

            Extras.Init(Config, Logger);

            // The start-in-third-person setting only seeds the toggle once; after that the hotkey
            // flips ThirdPerson.Active directly.
            ThirdPerson.Active = CamStartOn.Value;
            ThirdPerson.Hook();

            harmony = new Harmony(PluginGuid);
            System.Type[] patches =
            {
                typeof(PC_Start),
                typeof(PC_FixedUpdate),
                typeof(ED_AmountSetup),
                typeof(NMA_UpdateAgent),
                typeof(NMA_OverrideAgent)
            };
            // Each class is patched separately with its own try, so one target method that fails
            // to resolve is logged and the others are still applied.
            for (int i = 0; i < patches.Length; i++)
            {
                try { harmony.CreateClassProcessor(patches[i]).Patch(); }
                catch (System.Exception e) { Log.LogError("Patch failed: " + patches[i].Name + " : " + e.Message); }
            }

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. "
                + CamToggleKey.Value + " = toggle camera, " + CamSwapKey.Value + " = swap shoulder.");
        }

        private void OnDestroy()
        {
            Log.LogWarning("Plugin object destroyed.");
            ThirdPerson.Unhook();
        }

        /// <summary>
        /// Order matters: cameras left offset are restored first, then input can change the toggle,
        /// then Tick sets the enabled flag that this frame's render callbacks read.
        /// </summary>
        private void Update()
        {
            ThirdPerson.RestoreAll();

            try
            {
                // Keyboard.current is null when the Input System has no keyboard, so the hotkeys
                // are skipped rather than throwing.
                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    if (kb[CamToggleKey.Value].wasPressedThisFrame)
                    {
                        ThirdPerson.Active = !ThirdPerson.Active;
                        // Zeroing the smoothed length makes the camera ease out from the eye
                        // position after a toggle instead of jumping straight to full distance.
                        ThirdPerson.ResetSmoothing();
                    }
                    if (kb[CamSwapKey.Value].wasPressedThisFrame)
                    {
                        // Writes the config entry itself, so the next camera computation reads the
                        // flipped sign. For example, 0.55 becomes -0.55 and the camera moves from
                        // the right shoulder to the left.
                        CamShoulder.Value = -CamShoulder.Value;
                    }
                }
            }
            catch (System.Exception) { }

            ThirdPerson.Tick();
            // Called every frame with whatever controller is current, so a controller created
            // after a level change gets the movement tuning even if the Start postfix was missed.
            Movement.ApplyBase(PlayerController.instance);
            Extras.Update();
        }

        private void OnGUI()
        {
            Extras.OnGui();
        }
    }
}
