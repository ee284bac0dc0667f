/*
 * Saves the mobile touch-control layout as indented JSON in Unity's persistent data folder, and
 * keeps the last config saved, loaded or reset in a static property. Configs read from disk or
 * passed to SaveLayout go through NormalizeConfig first. It adds any built-in buttons that are
 * missing and moves controls that still sit on a position from an older layout version's table to
 * the current default. It then clamps position, scale, opacity, dead zone and ghost alpha into
 * fixed ranges. The event fires once per save, reset or load, including loads that fall back to
 * defaults. Two helpers convert between pixel and 0..1 screen coordinates.
 */
using System;
using System.IO;
using UnityEngine;

namespace DALROVO.Mobile
{
    public static class MobileLayoutPersistence
    {
        /// <summary>
        /// File name only; LayoutFilePath joins it with Application.persistentDataPath, so each
        /// device and install has one layout file.
        /// </summary>
        private const string LayoutFileName = "mobile_layout.json";
        private const string DefaultProfileKey = "MobileLayoutProfile";
        /// <summary>
        /// NormalizeConfig stamps this on every config it returns. A config with a smaller value
        /// goes through MigrateKnownDefaultFields once; after it is saved again with this number,
        /// migration is skipped.
        /// </summary>
        public const int CurrentLayoutVersion = 8;
        /// <summary>
        /// Lower and upper bounds used by NormalizeScale for both buttons and the joystick; a scale
        /// of 3 is saved as 1.2.
        /// </summary>
        public const float MinControlScale = 0.25f;
        public const float MaxControlScale = 1.2f;
        /// <summary>
        /// Lower bound for button and joystick opacity; the upper bound is fixed at 1 in
        /// NormalizeOpacity.
        /// </summary>
        public const float MinControlOpacity = 0.35f;
        /// <summary>
        /// Range applied by NormalizeDeadZone after a missing or non-positive value has been
        /// replaced with 0.10.
        /// </summary>
        public const float MinJoystickDeadZone = 0.05f;
        public const float MaxJoystickDeadZone = 0.40f;
        /// <summary>
        /// Upper clamp for homeGhostAlpha; the lower bound is 0.
        /// </summary>
        public const float MaxHomeGhostAlpha = 0.6f;

        private static string LayoutFilePath => Path.Combine(Application.persistentDataPath, LayoutFileName);

        /// <summary>
        /// Fires after SaveLayout and ResetToDefault as well as after LoadLayout, so listeners see
        /// every change to CurrentConfig made through these methods. The argument is the same
        /// instance CurrentConfig holds, so listeners that edit it change the shared config.
        /// </summary>
        public static event Action<MobileLayoutConfig> OnLayoutLoaded;

        /// <summary>
        /// Null until the first SaveLayout, LoadLayout or ResetToDefault call. Afterwards it holds
        /// the live object, not a copy.
        /// </summary>
        public static MobileLayoutConfig CurrentConfig { get; private set; }

        /// <summary>
        /// Normalizes the given object in place, stamps lastModified with Unix seconds, publishes
        /// it and writes it to disk. CurrentConfig is replaced before the write, so the in-memory
        /// layout and the event still carry the new values when the write throws; the failure is
        /// only logged. A null config returns at once, leaving the file, CurrentConfig and
        /// listeners untouched.
        /// </summary>
        public static void SaveLayout(MobileLayoutConfig config)
        {
            if (config == null) return;
            config = NormalizeConfig(config);

            config.lastModified = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            CurrentConfig = config;

            try
            {
                // The second argument asks JsonUtility for indented output.
                string json = JsonUtility.ToJson(config, true);
                File.WriteAllText(LayoutFilePath, json);
            }
            catch (Exception e)
            {
                Debug.LogError($"[MobileLayoutPersistence] Save failed: {e.Message}");
            }

            OnLayoutLoaded?.Invoke(CurrentConfig);
        }

        /// <summary>
        /// Returns the config and also stores it in CurrentConfig. With no file it builds defaults
        /// without writing them, so the file only appears after a save or reset. A read or parse
        /// exception is logged and also yields defaults, and the file on disk is left as it was.
        /// Each call ends with exactly one event invocation.
        /// </summary>
        public static MobileLayoutConfig LoadLayout()
        {
            if (!File.Exists(LayoutFilePath))
            {
                CurrentConfig = CreateDefaultConfig();
                OnLayoutLoaded?.Invoke(CurrentConfig);
                return CurrentConfig;
            }

            try
            {
                string json = File.ReadAllText(LayoutFilePath);
                // Parsed data passes through NormalizeConfig, which also migrates files written
                // with an older layoutVersion before they are published.
                CurrentConfig = NormalizeConfig(JsonUtility.FromJson<MobileLayoutConfig>(json));
                OnLayoutLoaded?.Invoke(CurrentConfig);
                return CurrentConfig;
            }
            catch (Exception e)
            {
                Debug.LogError($"[MobileLayoutPersistence] Load failed: {e.Message}");
                CurrentConfig = CreateDefaultConfig();
                OnLayoutLoaded?.Invoke(CurrentConfig);
                return CurrentConfig;
            }
        }

        /// <summary>
        /// Setting CurrentConfig here is followed by SaveLayout, which normalizes the same
        /// defaults, stamps the time, overwrites the file and raises the event.
        /// </summary>
        public static void ResetToDefault()
        {
            CurrentConfig = CreateDefaultConfig();
            SaveLayout(CurrentConfig);
        }

        /// <summary>
        /// Edits and returns the passed object, so callers that keep a reference see the repaired
        /// values; only a null input yields a fresh default config. The order matters. Missing
        /// default buttons are appended first, so every button gets the later passes. Migration
        /// runs on the raw stored values before clamping, so it compares exactly what was saved.
        /// The version is written last, so a config is migrated only once.
        /// </summary>
        public static MobileLayoutConfig NormalizeConfig(MobileLayoutConfig config)
        {
            MobileLayoutConfig defaults = CreateDefaultConfig();
            if (config == null)
            {
                return defaults;
            }

            // Blank or whitespace-only names fall back to the default profile name.
            if (string.IsNullOrWhiteSpace(config.profileName))
            {
                config.profileName = defaults.profileName;
            }

            if (config.buttons == null)
            {
                config.buttons = new System.Collections.Generic.List<ButtonLayoutData>();
            }

            // Adds a copy of each default button whose ID is absent; matching is by ID only, so
            // extra or duplicate entries already in the list are kept and each is normalized
            // later.
            foreach (ButtonLayoutData fallback in defaults.buttons)
            {
                if (!HasButton(config.buttons, fallback.buttonID))
                {
                    config.buttons.Add(CloneButton(fallback));
                }
            }

            // Runs only for configs stamped below CurrentLayoutVersion. A file missing the field
            // would deserialize as 0 and also be migrated.
            if (config.layoutVersion < CurrentLayoutVersion)
            {
                MigrateKnownDefaultFields(config, defaults);
            }

            // Null entries are skipped and left in the list. FindButton returns null for IDs not
            // in the defaults, and NormalizeButton then falls back to (0,0), scale 1 and opacity
            // 1.
            for (int i = 0; i < config.buttons.Count; i++)
            {
                ButtonLayoutData button = config.buttons[i];
                if (button == null) continue;

                ButtonLayoutData fallback = FindButton(defaults.buttons, button.buttonID);
                NormalizeButton(button, fallback);
            }

            // A missing joystick gets its own copy of the default one before clamping.
            if (config.joystick == null)
            {
                config.joystick = CloneJoystick(defaults.joystick);
            }

            NormalizeJoystick(config.joystick, defaults.joystick);
            config.joystickDeadZone = NormalizeDeadZone(config.joystickDeadZone);
            // Any finite alpha is clamped to 0..0.6, so -1 becomes 0 and 0.9 becomes 0.6. NaN or
            // infinity takes the default config's value, which CreateDefaultConfig leaves at the
            // field's initial value.
            config.homeGhostAlpha = IsFinite(config.homeGhostAlpha)
                ? Mathf.Clamp(config.homeGhostAlpha, 0f, MaxHomeGhostAlpha)
                : defaults.homeGhostAlpha;
            config.layoutVersion = CurrentLayoutVersion;
            return config;
        }

        /// <summary>
        /// Moves a button only where its saved values still equal an older default. Customised
        /// values survive, and only IDs present in the defaults are considered. Example: a version
        /// 6 file with Pause at (0.948, 0.91) matches the version 5 and 6 tables, so it moves to
        /// (0.948, 0.82). Pause at (0.5, 0.5) stays where it is.
        /// </summary>
        private static void MigrateKnownDefaultFields(MobileLayoutConfig config, MobileLayoutConfig defaults)
        {
            foreach (ButtonLayoutData button in config.buttons)
            {
                if (button == null) continue;
                ButtonLayoutData defaultButton = FindButton(defaults.buttons, button.buttonID);
                if (defaultButton == null) continue;

                if (ShouldMigrateDefaultPosition(button.buttonID, button.normalizedPosition))
                {
                    button.normalizedPosition = defaultButton.normalizedPosition;
                }

                // Only the version 4 table records scale and opacity. Those were 0.8 for Pause,
                // Inventory, Confirm and Cancel and 1 for the rest, with opacity 1. A matching
                // value is swapped for the current default, for example Jump scale 1 becomes 0.95.
                if (TryGetLayoutVersion4Default(button.buttonID, out _, out float oldScale, out float oldOpacity))
                {
                    if (Approximately(button.scale, oldScale))
                    {
                        button.scale = defaultButton.scale;
                    }

                    if (Approximately(button.opacity, oldOpacity))
                    {
                        button.opacity = defaultButton.opacity;
                    }
                }
            }
        }

        /// <summary>
        /// True when the position lies within 0.0001 per axis of that ID's entry in any of the
        /// seven older tables. The || chain stops at the first match, and an ID missing from a
        /// table simply fails that term.
        /// </summary>
        private static bool ShouldMigrateDefaultPosition(MobileButtonID buttonID, Vector2 position)
        {
            return TryGetLegacyDefaultPosition(buttonID, out Vector2 legacy) && Approximately(position, legacy)
                || TryGetLayoutVersion2DefaultPosition(buttonID, out Vector2 version2) && Approximately(position, version2)
                || TryGetLayoutVersion3DefaultPosition(buttonID, out Vector2 version3) && Approximately(position, version3)
                || TryGetLayoutVersion4Default(buttonID, out Vector2 version4, out _, out _) && Approximately(position, version4)
                || TryGetLayoutVersion5DefaultPosition(buttonID, out Vector2 version5) && Approximately(position, version5)
                || TryGetLayoutVersion6DefaultPosition(buttonID, out Vector2 version6) && Approximately(position, version6)
                || TryGetLayoutVersion7DefaultPosition(buttonID, out Vector2 version7) && Approximately(position, version7);
        }

        /// <summary>
        /// Each table method sets position to (0,0) for IDs it does not list. Its return expression
        /// repeats the same ID set as its switch, so callers only compare positions for listed IDs.
        /// This table has no entry for Attack or Pause.
        /// </summary>
        private static bool TryGetLegacyDefaultPosition(MobileButtonID buttonID, out Vector2 position)
        {
            switch (buttonID)
            {
                case MobileButtonID.Jump: position = new Vector2(0.80f, 0.15f); break;
                case MobileButtonID.Dash: position = new Vector2(0.95f, 0.25f); break;
                case MobileButtonID.Skill: position = new Vector2(0.80f, 0.25f); break;
                case MobileButtonID.SecondaryAttack: position = new Vector2(0.70f, 0.30f); break;
                case MobileButtonID.Ultimate: position = new Vector2(0.75f, 0.50f); break;
                case MobileButtonID.Interact: position = new Vector2(0.65f, 0.15f); break;
                case MobileButtonID.Inventory: position = new Vector2(0.85f, 0.92f); break;
                case MobileButtonID.Confirm: position = new Vector2(0.97f, 0.87f); break;
                case MobileButtonID.Cancel: position = new Vector2(0.91f, 0.87f); break;
                default: position = default; break;
            }

            return buttonID == MobileButtonID.Jump || buttonID == MobileButtonID.Dash || buttonID == MobileButtonID.Skill
                || buttonID == MobileButtonID.SecondaryAttack || buttonID == MobileButtonID.Ultimate
                || buttonID == MobileButtonID.Interact || buttonID == MobileButtonID.Inventory
                || buttonID == MobileButtonID.Confirm || buttonID == MobileButtonID.Cancel;
        }

        /// <summary>
        /// Adds Pause to the legacy set; Attack is still absent, so Attack positions are never
        /// matched against this table.
        /// </summary>
        private static bool TryGetLayoutVersion2DefaultPosition(MobileButtonID buttonID, out Vector2 position)
        {
            switch (buttonID)
            {
                case MobileButtonID.Jump: position = new Vector2(0.78f, 0.16f); break;
                case MobileButtonID.Dash: position = new Vector2(0.95f, 0.45f); break;
                case MobileButtonID.Skill: position = new Vector2(0.82f, 0.42f); break;
                case MobileButtonID.SecondaryAttack: position = new Vector2(0.70f, 0.34f); break;
                case MobileButtonID.Ultimate: position = new Vector2(0.68f, 0.56f); break;
                case MobileButtonID.Interact: position = new Vector2(0.58f, 0.14f); break;
                case MobileButtonID.Pause: position = new Vector2(0.95f, 0.92f); break;
                case MobileButtonID.Inventory: position = new Vector2(0.84f, 0.92f); break;
                case MobileButtonID.Confirm: position = new Vector2(0.95f, 0.74f); break;
                case MobileButtonID.Cancel: position = new Vector2(0.84f, 0.74f); break;
                default: position = default; break;
            }

            return buttonID == MobileButtonID.Jump || buttonID == MobileButtonID.Dash || buttonID == MobileButtonID.Skill
                || buttonID == MobileButtonID.SecondaryAttack || buttonID == MobileButtonID.Ultimate
                || buttonID == MobileButtonID.Interact || buttonID == MobileButtonID.Pause
                || buttonID == MobileButtonID.Inventory || buttonID == MobileButtonID.Confirm
                || buttonID == MobileButtonID.Cancel;
        }

        /// <summary>
        /// The first table that covers all eleven button IDs.
        /// </summary>
        private static bool TryGetLayoutVersion3DefaultPosition(MobileButtonID buttonID, out Vector2 position)
        {
            switch (buttonID)
            {
                case MobileButtonID.Attack: position = new Vector2(0.90f, 0.10f); break;
                case MobileButtonID.Jump: position = new Vector2(0.76f, 0.16f); break;
                case MobileButtonID.Dash: position = new Vector2(0.94f, 0.48f); break;
                case MobileButtonID.Skill: position = new Vector2(0.76f, 0.43f); break;
                case MobileButtonID.SecondaryAttack: position = new Vector2(0.62f, 0.37f); break;
                case MobileButtonID.Ultimate: position = new Vector2(0.62f, 0.58f); break;
                case MobileButtonID.Interact: position = new Vector2(0.56f, 0.12f); break;
                case MobileButtonID.Pause: position = new Vector2(0.93f, 0.92f); break;
                case MobileButtonID.Inventory: position = new Vector2(0.79f, 0.92f); break;
                case MobileButtonID.Confirm: position = new Vector2(0.93f, 0.70f); break;
                case MobileButtonID.Cancel: position = new Vector2(0.79f, 0.70f); break;
                default: position = default; break;
            }

            return buttonID == MobileButtonID.Attack || buttonID == MobileButtonID.Jump || buttonID == MobileButtonID.Dash
                || buttonID == MobileButtonID.Skill || buttonID == MobileButtonID.SecondaryAttack || buttonID == MobileButtonID.Ultimate
                || buttonID == MobileButtonID.Interact || buttonID == MobileButtonID.Pause
                || buttonID == MobileButtonID.Inventory || buttonID == MobileButtonID.Confirm
                || buttonID == MobileButtonID.Cancel;
        }

        /// <summary>
        /// Also returns the scale and opacity used in that version. Scale and opacity are computed
        /// for any ID, but callers ignore them when the method returns false.
        /// </summary>
        private static bool TryGetLayoutVersion4Default(MobileButtonID buttonID, out Vector2 position, out float scale, out float opacity)
        {
            switch (buttonID)
            {
                case MobileButtonID.Attack: position = new Vector2(0.90f, 0.16f); break;
                case MobileButtonID.Jump: position = new Vector2(0.74f, 0.16f); break;
                case MobileButtonID.Dash: position = new Vector2(0.93f, 0.405f); break;
                case MobileButtonID.Skill: position = new Vector2(0.74f, 0.43f); break;
                case MobileButtonID.SecondaryAttack: position = new Vector2(0.58f, 0.37f); break;
                case MobileButtonID.Ultimate: position = new Vector2(0.58f, 0.64f); break;
                case MobileButtonID.Interact: position = new Vector2(0.50f, 0.125f); break;
                case MobileButtonID.Pause: position = new Vector2(0.93f, 0.875f); break;
                case MobileButtonID.Inventory: position = new Vector2(0.74f, 0.875f); break;
                case MobileButtonID.Confirm: position = new Vector2(0.93f, 0.64f); break;
                case MobileButtonID.Cancel: position = new Vector2(0.79f, 0.64f); break;
                default: position = default; break;
            }

            scale = buttonID == MobileButtonID.Pause || buttonID == MobileButtonID.Inventory
                || buttonID == MobileButtonID.Confirm || buttonID == MobileButtonID.Cancel ? 0.8f : 1f;
            opacity = 1f;

            return buttonID == MobileButtonID.Attack || buttonID == MobileButtonID.Jump || buttonID == MobileButtonID.Dash
                || buttonID == MobileButtonID.Skill || buttonID == MobileButtonID.SecondaryAttack || buttonID == MobileButtonID.Ultimate
                || buttonID == MobileButtonID.Interact || buttonID == MobileButtonID.Pause
                || buttonID == MobileButtonID.Inventory || buttonID == MobileButtonID.Confirm
                || buttonID == MobileButtonID.Cancel;
        }

        /// <summary>
        /// Pause and Inventory at y 0.91 here and in version 6; the version 7 table moves them to
        /// 0.82.
        /// </summary>
        private static bool TryGetLayoutVersion5DefaultPosition(MobileButtonID buttonID, out Vector2 position)
        {
            switch (buttonID)
            {
                case MobileButtonID.Attack: position = new Vector2(0.936f, 0.14f); break;
                case MobileButtonID.Jump: position = new Vector2(0.81f, 0.14f); break;
                case MobileButtonID.Dash: position = new Vector2(0.925f, 0.37f); break;
                case MobileButtonID.Skill: position = new Vector2(0.78f, 0.37f); break;
                case MobileButtonID.SecondaryAttack: position = new Vector2(0.684f, 0.14f); break;
                case MobileButtonID.Ultimate: position = new Vector2(0.635f, 0.37f); break;
                case MobileButtonID.Interact: position = new Vector2(0.558f, 0.14f); break;
                case MobileButtonID.Pause: position = new Vector2(0.948f, 0.91f); break;
                case MobileButtonID.Inventory: position = new Vector2(0.846f, 0.91f); break;
                case MobileButtonID.Confirm: position = new Vector2(0.930f, 0.64f); break;
                case MobileButtonID.Cancel: position = new Vector2(0.790f, 0.64f); break;
                default: position = default; break;
            }

            return buttonID == MobileButtonID.Attack || buttonID == MobileButtonID.Jump || buttonID == MobileButtonID.Dash
                || buttonID == MobileButtonID.Skill || buttonID == MobileButtonID.SecondaryAttack || buttonID == MobileButtonID.Ultimate
                || buttonID == MobileButtonID.Interact || buttonID == MobileButtonID.Pause
                || buttonID == MobileButtonID.Inventory || buttonID == MobileButtonID.Confirm
                || buttonID == MobileButtonID.Cancel;
        }

        /// <summary>
        /// Matches version 7 for every ID except Pause and Inventory, so both tables can match
        /// different buttons in the same file.
        /// </summary>
        private static bool TryGetLayoutVersion6DefaultPosition(MobileButtonID buttonID, out Vector2 position)
        {
            switch (buttonID)
            {
                case MobileButtonID.Attack: position = new Vector2(0.940f, 0.14f); break;
                case MobileButtonID.Jump: position = new Vector2(0.87f, 0.13f); break;
                case MobileButtonID.Dash: position = new Vector2(0.94f, 0.29f); break;
                case MobileButtonID.Skill: position = new Vector2(0.86f, 0.29f); break;
                case MobileButtonID.SecondaryAttack: position = new Vector2(0.80f, 0.15f); break;
                case MobileButtonID.Ultimate: position = new Vector2(0.78f, 0.30f); break;
                case MobileButtonID.Interact: position = new Vector2(0.73f, 0.14f); break;
                case MobileButtonID.Pause: position = new Vector2(0.948f, 0.91f); break;
                case MobileButtonID.Inventory: position = new Vector2(0.846f, 0.91f); break;
                case MobileButtonID.Confirm: position = new Vector2(0.930f, 0.64f); break;
                case MobileButtonID.Cancel: position = new Vector2(0.790f, 0.64f); break;
                default: position = default; break;
            }

            return buttonID == MobileButtonID.Attack || buttonID == MobileButtonID.Jump || buttonID == MobileButtonID.Dash
                || buttonID == MobileButtonID.Skill || buttonID == MobileButtonID.SecondaryAttack || buttonID == MobileButtonID.Ultimate
                || buttonID == MobileButtonID.Interact || buttonID == MobileButtonID.Pause
                || buttonID == MobileButtonID.Inventory || buttonID == MobileButtonID.Confirm
                || buttonID == MobileButtonID.Cancel;
        }

        /// <summary>
        /// Same positions as CreateDefaultConfig except Confirm and Cancel. Version 7 files with
        /// untouched Confirm or Cancel therefore move to the current defaults, and the other
        /// buttons are rewritten with identical values.
        /// </summary>
        private static bool TryGetLayoutVersion7DefaultPosition(MobileButtonID buttonID, out Vector2 position)
        {
            switch (buttonID)
            {
                case MobileButtonID.Attack: position = new Vector2(0.940f, 0.14f); break;
                case MobileButtonID.Jump: position = new Vector2(0.87f, 0.13f); break;
                case MobileButtonID.Dash: position = new Vector2(0.94f, 0.29f); break;
                case MobileButtonID.Skill: position = new Vector2(0.86f, 0.29f); break;
                case MobileButtonID.SecondaryAttack: position = new Vector2(0.80f, 0.15f); break;
                case MobileButtonID.Ultimate: position = new Vector2(0.78f, 0.30f); break;
                case MobileButtonID.Interact: position = new Vector2(0.73f, 0.14f); break;
                case MobileButtonID.Pause: position = new Vector2(0.948f, 0.82f); break;
                case MobileButtonID.Inventory: position = new Vector2(0.846f, 0.82f); break;
                case MobileButtonID.Confirm: position = new Vector2(0.930f, 0.64f); break;
                case MobileButtonID.Cancel: position = new Vector2(0.790f, 0.64f); break;
                default: position = default; break;
            }

            return buttonID == MobileButtonID.Attack || buttonID == MobileButtonID.Jump || buttonID == MobileButtonID.Dash
                || buttonID == MobileButtonID.Skill || buttonID == MobileButtonID.SecondaryAttack || buttonID == MobileButtonID.Ultimate
                || buttonID == MobileButtonID.Interact || buttonID == MobileButtonID.Pause
                || buttonID == MobileButtonID.Inventory || buttonID == MobileButtonID.Confirm
                || buttonID == MobileButtonID.Cancel;
        }

        /// <summary>
        /// A missing, zero, negative, NaN or infinite value becomes 0.10 before clamping. For
        /// example, -1 gives 0.10, 0.02 gives 0.05 and 0.5 gives 0.40.
        /// </summary>
        private static float NormalizeDeadZone(float value)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                value = 0.10f;
            }

            return Mathf.Clamp(value, MinJoystickDeadZone, MaxJoystickDeadZone);
        }

        /// <summary>
        /// Removes only the file: CurrentConfig and listeners are not touched. The next LoadLayout
        /// builds defaults. File.Delete exceptions are not caught here and reach the caller.
        /// </summary>
        public static void DeleteSavedLayout()
        {
            if (File.Exists(LayoutFilePath))
            {
                File.Delete(LayoutFilePath);
            }
        }

        /// <summary>
        /// Builds a fresh object graph on every call. Callers may therefore change it freely, and
        /// NormalizeConfig can use it as a private fallback list. homeGhostAlpha and
        /// joystickDeadZone are not set here and keep their field initial values.
        /// </summary>
        private static MobileLayoutConfig CreateDefaultConfig()
        {
            return new MobileLayoutConfig
            {
                layoutVersion = CurrentLayoutVersion,
                profileName = "Default",
                buttons = new System.Collections.Generic.List<ButtonLayoutData>
                {
                    new ButtonLayoutData { buttonID = MobileButtonID.Attack, normalizedPosition = new Vector2(0.940f, 0.14f), scale = 1.00f, opacity = 0.82f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Jump, normalizedPosition = new Vector2(0.870f, 0.13f), scale = 0.95f, opacity = 0.78f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Dash, normalizedPosition = new Vector2(0.940f, 0.29f), scale = 0.95f, opacity = 0.78f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Skill, normalizedPosition = new Vector2(0.860f, 0.29f), scale = 0.92f, opacity = 0.72f },
                    new ButtonLayoutData { buttonID = MobileButtonID.SecondaryAttack, normalizedPosition = new Vector2(0.80f, 0.15f), scale = 0.90f, opacity = 0.68f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Ultimate, normalizedPosition = new Vector2(0.78f, 0.30f), scale = 0.90f, opacity = 0.72f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Interact, normalizedPosition = new Vector2(0.73f, 0.14f), scale = 0.90f, opacity = 0.72f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Pause, normalizedPosition = new Vector2(0.948f, 0.82f), scale = 0.80f, opacity = 0.50f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Inventory, normalizedPosition = new Vector2(0.846f, 0.82f), scale = 0.80f, opacity = 0.50f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Confirm, normalizedPosition = new Vector2(0.91f, 0.18f), scale = 0.80f, opacity = 1f },
                    new ButtonLayoutData { buttonID = MobileButtonID.Cancel, normalizedPosition = new Vector2(0.84f, 0.18f), scale = 0.80f, opacity = 1f }
                },
                joystick = new JoystickLayoutData { normalizedPosition = new Vector2(0.15f, MinControlScale), scale = 1.00f, opacity = 1.00f }
            };
        }

        /// <summary>
        /// Linear scan that ignores null entries; true as soon as any entry has the ID.
        /// </summary>
        private static bool HasButton(System.Collections.Generic.List<ButtonLayoutData> buttons, MobileButtonID buttonID)
        {
            foreach (ButtonLayoutData button in buttons)
            {
                if (button != null && button.buttonID == buttonID)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first entry with the ID, so when a list holds duplicates the later ones are
        /// never chosen as a match. Returns null when none matches.
        /// </summary>
        private static ButtonLayoutData FindButton(System.Collections.Generic.List<ButtonLayoutData> buttons, MobileButtonID buttonID)
        {
            foreach (ButtonLayoutData button in buttons)
            {
                if (button != null && button.buttonID == buttonID)
                {
                    return button;
                }
            }

            return null;
        }

        /// <summary>
        /// A NaN or infinite axis replaces the whole position with the fallback's, or with (0,0)
        /// when there is none. Finite positions are clamped per axis, so (1.3, -0.2) becomes (1,
        /// 0). Scale and opacity use the same fallback, or 1 when there is none.
        /// </summary>
        private static void NormalizeButton(ButtonLayoutData button, ButtonLayoutData fallback)
        {
            if (!IsFinite(button.normalizedPosition))
            {
                button.normalizedPosition = fallback != null ? fallback.normalizedPosition : Vector2.zero;
            }
            else
            {
                button.normalizedPosition = Clamp01(button.normalizedPosition);
            }

            button.scale = NormalizeScale(button.scale, fallback != null ? fallback.scale : 1f);
            button.opacity = NormalizeOpacity(button.opacity, fallback != null ? fallback.opacity : 1f);
        }

        /// <summary>
        /// Same rules as NormalizeButton, applied to the single joystick entry.
        /// </summary>
        private static void NormalizeJoystick(JoystickLayoutData joystick, JoystickLayoutData fallback)
        {
            if (!IsFinite(joystick.normalizedPosition))
            {
                joystick.normalizedPosition = fallback != null ? fallback.normalizedPosition : Vector2.zero;
            }
            else
            {
                joystick.normalizedPosition = Clamp01(joystick.normalizedPosition);
            }

            joystick.scale = NormalizeScale(joystick.scale, fallback != null ? fallback.scale : 1f);
            joystick.opacity = NormalizeOpacity(joystick.opacity, fallback != null ? fallback.opacity : 1f);
        }

        /// <summary>
        /// Only non-positive or non-finite values are replaced by the fallback, and the result is
        /// clamped. A scale of 0 with fallback 0.95 gives 0.95, while 0.1 is kept and raised to
        /// 0.25.
        /// </summary>
        private static float NormalizeScale(float value, float fallback)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                value = fallback;
            }

            return Mathf.Clamp(value, MinControlScale, MaxControlScale);
        }

        /// <summary>
        /// Same pattern as NormalizeScale, with the range 0.35..1. An opacity of 0.2 is positive,
        /// so it is raised to 0.35 rather than replaced by the fallback.
        /// </summary>
        private static float NormalizeOpacity(float value, float fallback)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                value = fallback;
            }

            return Mathf.Clamp(value, MinControlOpacity, 1f);
        }

        private static Vector2 Clamp01(Vector2 value)
        {
            return new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
        }

        /// <summary>
        /// False when either component is NaN or infinity.
        /// </summary>
        private static bool IsFinite(Vector2 value)
        {
            return IsFinite(value.x) && IsFinite(value.y);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Per-axis absolute difference, inclusive at 0.0001. It compares against the fixed table
        /// literals, so a position that drifted by more than that through editing no longer counts
        /// as an old default.
        /// </summary>
        private static bool Approximately(Vector2 a, Vector2 b)
        {
            return Mathf.Abs(a.x - b.x) <= 0.0001f && Mathf.Abs(a.y - b.y) <= 0.0001f;
        }

        private static bool Approximately(float a, float b)
        {
            return Mathf.Abs(a - b) <= 0.0001f;
        }

        /// <summary>
        /// Copies the four fields into a new instance, so a config never shares ButtonLayoutData
        /// objects with the defaults list it was repaired from.
        /// </summary>
        private static ButtonLayoutData CloneButton(ButtonLayoutData source)
        {
            return new ButtonLayoutData
            {
                buttonID = source.buttonID,
                normalizedPosition = source.normalizedPosition,
                scale = source.scale,
                opacity = source.opacity
            };
        }

        /// <summary>
        /// Same field-by-field copy for the joystick data.
        /// </summary>
        private static JoystickLayoutData CloneJoystick(JoystickLayoutData source)
        {
            return new JoystickLayoutData
            {
                normalizedPosition = source.normalizedPosition,
                scale = source.scale,
                opacity = source.opacity
            };
        }

        /// <summary>
        /// Divides by the current pixel size of the screen without clamping. On 1920x1080, (960,
        /// 270) gives (0.5, 0.25), and points off screen give values outside 0..1.
        /// </summary>
        public static Vector2 ScreenToNormalized(Vector2 screenPos)
        {
            return new Vector2(screenPos.x / Screen.width, screenPos.y / Screen.height);
        }

        /// <summary>
        /// Inverse of ScreenToNormalized for the current screen size, so stored layouts scale with
        /// resolution. On 1920x1080, (0.5, 0.25) gives (960, 270).
        /// </summary>
        public static Vector2 NormalizedToScreen(Vector2 normalized)
        {
            return new Vector2(normalized.x * Screen.width, normalized.y * Screen.height);
        }
    }
}
