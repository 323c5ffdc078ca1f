/*
 * Lets the local player order tamed creatures of a chosen kind within range to follow or stay,
 * with a key, a second key or the mouse wheel choosing which kind from a configured list. Awake
 * applies the Harmony patches and binds the settings. The Player.Update prefix reads keys each
 * frame, moves currentCreatureIndex through trainables, and on the pack key calls
 * Local_CommandWolves. That method plays or routes a call sound, collects matching tamed
 * creatures, then hands them to a coroutine that runs UpdateWolfAI on one creature per frame.
 * Other patches mute camera zoom while selecting, register the sound RPC and take console commands
 * that change settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using System.Linq;
using Object = UnityEngine.Object;
using static BepInEx.Utility;

namespace soldavex.ValheimMods
{
    /// <summary>
    /// Both the client and the dedicated-server processes load the plugin, so static code here must
    /// cope with a server that has no local player and no audio listener.
    /// </summary>
    [BepInPlugin("soldavex.valheim_mod.wolfpack", "Wolfpack", "1.0.3")]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class WolfPack : BaseUnityPlugin
    {
        public static String Mod = "WolfPack";

        /// <summary>
        /// Its Id is what OnDestroy passes to UnpatchAll, so only the patches this plugin applied
        /// are removed.
        /// </summary>
        private readonly Harmony harmony = new Harmony("soldavex.valheim_mod.wolfpack");
        /// <summary>
        /// Set first thing in Awake; static handlers, the console patch and Local_CommandWolves
        /// reach instance methods and StartCoroutine through it, so none of them may run before
        /// Awake.
        /// </summary>
        private static WolfPack _modinstance;
        public static WolfPack Instance
        {
            get { return _modinstance; }
        }

        public static Logging Log = null;

        public WolfPack()
        {
        }
        //-------------------------------------------------
        public static String followZDOstring = "follow";
        /// <summary>
        /// The next pack action: true for follow, false for stay. In single-key mode it flips after
        /// every action, so the first press after start is follow. In two-key mode it is set by
        /// whichever key was pressed.
        /// </summary>
        private static volatile bool packFollow = true;
        /// <summary>
        /// Pluralized display name of the selected entry, e.g. "Wolves", used in the follow/stay
        /// and selection messages; stays null until a non-empty list is loaded.
        /// </summary>
        private static string creatureMessage = null;
        /// <summary>
        /// Index into trainables; the key and wheel handlers wrap it within the list and
        /// LoadTrainableCreatureList resets it to 0.
        /// </summary>
        private static int currentCreatureIndex = 0;
        /// <summary>
        /// Lowercased, trimmed patterns from TrainableCreatures; an entry may begin and/or end with
        /// '*'.
        /// </summary>
        private static List<String> trainables = new List<String>();
        /// <summary>
        /// Sign of the wheel step last acted on. A further step in the same direction is ignored
        /// until this goes back to 0; a step the other way acts at once.
        /// </summary>
        private static float lastMouseWheelDelta = 0f;
        /// <summary>
        /// Idle frames left, counted down while the selector key is held without scrolling, before
        /// lastMouseWheelDelta is cleared.
        /// </summary>
        private static int frameDelay = 0;
        /// <summary>
        /// Source of the random factor for a stayed creature's first wander interval in
        /// UpdateWolfAI.
        /// </summary>
        private static System.Random rand = new System.Random();

        //
        // RPC block
        //
        private static List<String> RPCs = new List<string>();
        /// <summary>
        /// Keeps the server from registering the WolfCall handler again on each new connection;
        /// clients try on every connection and the catch in the patch absorbs a failure.
        /// </summary>
        private static bool serverIsRegistered = false;

        //
        // CONFIG block
        //

        public static DelegatedConfigEntry<int> debugLevel = null;
        public static DelegatedConfigEntry<KeyboardShortcut> packBehaviorKey = null;
        public static DelegatedConfigEntry<KeyboardShortcut> characterSelectorKey = null;
        public static DelegatedConfigEntry<KeyboardShortcut> packStayKey = null;
        public static DelegatedConfigEntry<string> trainableCreatures = null;
        public static DelegatedConfigEntry<int> detectionRange = null;
        public static ConfigEntry<bool> twoKeyAction = null;
        public static ConfigEntry<string> wolfCallSound = null;
        public static ConfigEntry<bool> useSound = null;
        public static ConfigEntry<int> minimumCreatureLevel = null;
        public static ConfigEntry<int> scrollDelay = null;
        public static ConfigEntry<bool> useMouseWheel = null;
        public static ConfigEntry<bool> logCreatures = null;
        public static ConfigEntry<string> notifications = null;
        public static ConfigEntry<int> strictObedience = null;

        /// <summary>
        /// Left Alt is the modifier for all three default shortcuts, giving Alt+T (pack), Alt+U
        /// (selector) and Alt+Y (stay).
        /// </summary>
        private static KeyCode[] keyModifiers = new KeyCode[] { KeyCode.LeftAlt };
        private static KeyboardShortcut packBehaviorKeyDefault = new KeyboardShortcut(KeyCode.T, keyModifiers);
        private static KeyboardShortcut characterSelectorKeyDefault = new KeyboardShortcut(KeyCode.U, keyModifiers);
        private static KeyboardShortcut packStayKeyDefault = new KeyboardShortcut(KeyCode.Y, keyModifiers);

        /// <summary>
        /// Handler given to debugLevel; copies the new level to Log so it takes effect at once. It
        /// expects e to be a SettingChangedEventArgs, which the cast relies on.
        /// </summary>
        private static void ChangeLog(System.Object s, EventArgs e)
        {
            SettingChangedEventArgs config = e as SettingChangedEventArgs;
            Log.Debug(String.Format("ChangeLog {0} to {1}", config.ChangedSetting.Definition.Key, config.ChangedSetting.BoxedValue));
            Log.LogLevel = debugLevel.Value;
        }

        /// <summary>
        /// Rebuilds trainables from the new setting, which also resets the selection to the first
        /// entry.
        /// </summary>
        private static void ChangeTrainables(System.Object s, EventArgs e)
        {
            SettingChangedEventArgs config = e as SettingChangedEventArgs;
            Log.Debug(String.Format("ChangeInt {0} to {1}", config.ChangedSetting.Definition.Key, config.ChangedSetting.BoxedValue));
            _modinstance.LoadTrainableCreatureList(WolfPack.trainableCreatures.Value);
        }

        /// <summary>
        /// Clips keyed by lowercased file name, e.g. "whistle.wav". Filled by the Co_LoadAudio
        /// coroutine, so a call made before loading finishes finds no clip and plays nothing.
        /// </summary>
        public static Dictionary<String, AudioClip> audioClips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Keyed by the lowercased Notifications value; the setting's acceptable list (Center,
        /// TopLeft) keeps the lookup in NotifyCreatureChange on a known key.
        /// </summary>
        private static Dictionary<string, MessageHud.MessageType> notifyLocation = new Dictionary<string, MessageHud.MessageType>()
        { {"topleft",MessageHud.MessageType.TopLeft}, {"center", MessageHud.MessageType.Center } };


        /// <summary>
        /// True only when no text field, menu, map, inventory, store, cutscene or free camera is
        /// using input, so shortcuts don't fire while typing. It also returns false while
        /// TextViewer.instance is still null.
        /// </summary>
        private static bool OkToKey(Player player)
        {
            return !player.InPlaceMode()
                && !Chat.instance.HasFocus()
                && !Console.IsVisible()
                && TextViewer.instance != null
                && !TextViewer.instance.IsVisible()
                && !player.InCutscene()
                && !GameCamera.InFreeFly()
                && !Minimap.IsOpen()
                && !Menu.IsVisible()
                && !TextInput.IsVisible()
                && !InventoryGui.IsVisible()
                && !StoreGui.IsVisible();
        }

        /// <summary>
        /// Runs before each camera update. On the first frame the selector key is held in wheel
        /// mode it saves the zoom sensitivity and sets it to 0, so the wheel picks creatures
        /// without zooming; on the first frame after release it puts the saved value back.
        /// keyWasDown makes the save happen once, so the 0 never overwrites the stored sensitivity.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class Camera_Update_Patch
        {
            private static bool keyWasDown = false;
            private static float zoomSensitivity = 0f;

            /// <summary>
            /// Harmony fills ___m_zoomSens from the instance field named m_zoomSens; being ref,
            /// writes go straight to the camera.
            /// </summary>
            private static void Prefix(GameCamera __instance, float dt, ref float ___m_zoomSens)
            {
                if (useMouseWheel.Value && characterSelectorKey.Value.IsPressed())
                {
                    if (!keyWasDown)
                    {
                        zoomSensitivity = ___m_zoomSens;
                        ___m_zoomSens = 0f;
                        keyWasDown = true;
                    }
                }
                else
                {
                    if (keyWasDown)
                    {
                        ___m_zoomSens = zoomSensitivity;
                        keyWasDown = false;
                    }
                }
            }
        }

        /// <summary>
        /// Collects .wav, .mp3 and .wma files from the folder holding the plugin DLL (not
        /// subfolders) and starts loading them. audioClips is cleared first, so a rerun of
        /// ConfigureMod rebuilds the set instead of adding duplicate keys.
        /// </summary>
        private void LoadAudioResources()
        {
            var dllAssembly = Assembly.GetExecutingAssembly();
            var mod = new FileInfo(dllAssembly.Location);
            var modFilePath = mod.DirectoryName;
            var fileArray = new String[0];
            var extensions = new List<String>() { "*.wav", "*.mp3", "*.wma" };
            audioClips.Clear();

            foreach (var extension in extensions)
            {
                // AddRangeToArray returns a new array, so the result must be reassigned each pass.
                fileArray = fileArray.AddRangeToArray(Directory.GetFiles(mod.DirectoryName, extension, SearchOption.TopDirectoryOnly));
            }
            StartCoroutine(this.Co_LoadAudio(modFilePath, fileArray));
        }

        /// <summary>
        /// Loads one file at a time; yielding the WWW request makes Unity resume the coroutine once
        /// that download completes. The name key strips the folder plus one separator: with
        /// filePath ".../wp" and file ".../wp/Horn1.wav", clipName is "Horn1.wav", stored as
        /// "horn1.wav".
        /// </summary>
        private IEnumerator Co_LoadAudio(String filePath, String[] audioFiles)
        {
            WWW request = null;
            for (int i = 0; i < audioFiles.Length; i++)
            {
                string clipUri = new System.Uri(audioFiles[i]).AbsoluteUri;
                string clipName = audioFiles[i].Substring(filePath.Length + 1);
                Log.Debug("Loading audio clip " + clipName);
                try
                {
                    request = new WWW(clipUri);
                }
                catch (Exception e)
                {
                    Log.Warning("Can't find audio resource: " + e.Message);
                }
                // Waits for the load to finish. If the constructor threw, request still holds the
                // previous file's request, or null for the first file.
                yield return request;
                if (request != null)
                {
                    try
                    {
                        // Asks for a 3D, non-streamed clip; a failure here or a duplicate key in
                        // Add is caught and logged, and the loop moves on to the next file.
                        AudioClip anAudioClip = request.GetAudioClip(true, false);
                        audioClips.Add(clipName.ToLower(), anAudioClip);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Failed to load clip " + clipUri + ": " + e.Message);
                    }
                }
                else
                {
                    Log.Warning("Failed to get URL for " + clipUri);
                }
            }
        }

        /// <summary>
        /// Called from Awake and again by the "config" console command after the file is reloaded.
        /// Log is created before any setting is bound, and debugLevel is applied right away so the
        /// rest of setup logs at the configured level.
        /// </summary>
        private void ConfigureMod()
        {
            Log = Logging.GetLogger(Logging.INFO, Mod);
            ServerConfiguration.Instance.Setup(Config, this);

            debugLevel = new DelegatedConfigEntry<int>(ChangeLog, false);
            debugLevel.ConfigEntry = Config.Bind("Utility", "LogLevel", Logging.INFO, new ConfigDescription(
            "Controls the level of information contained in the log", new AcceptableValueRange<int>(Logging.ERROR, Logging.TRACE)));
            Log.LogLevel = debugLevel.Value;

            detectionRange = new DelegatedConfigEntry<int>(true);
            detectionRange.ConfigEntry = Config.Bind("General", "DetectionRange", 50, new ConfigDescription(
            "Tame creatures beyond this distance will not be affected. Min 1; Max 150", new AcceptableValueRange<int>(1, 150)));

            trainableCreatures = new DelegatedConfigEntry<string>(ChangeTrainables, true);
            trainableCreatures.ConfigEntry = Config.Bind("General", "TrainableCreatures", "wolf", 
                "List of creatures that will be called to Follow or Stay, separated by commas, e.g., wolf,boar,lox. " +
                    "Accepts an asterisk (*) as the first and/or last character in a parital name to match every creature who's name starts* with, *ends with or *contains* that text.");

            packBehaviorKey = new DelegatedConfigEntry<KeyboardShortcut>(false);
            packBehaviorKey.ConfigEntry = Config.Bind("General", "PackBehaviorShortcut", packBehaviorKeyDefault, 
                "Keyboard shortcut toggles pack to Follow or Stay. If UseTwoKeys is set to true, only calls creatures to Follow.");

            packStayKey = new DelegatedConfigEntry<KeyboardShortcut>(false);
            packStayKey.ConfigEntry = Config.Bind("General", "AlternateStayShortcut", packStayKeyDefault, 
                "Keyboard shortcut to cause pack to Stay. Only used if UseTwoKeys is set to True");

            characterSelectorKey = new DelegatedConfigEntry<KeyboardShortcut>(false);
            characterSelectorKey.ConfigEntry = Config.Bind("General", "CreatureSelectorShortcut", characterSelectorKeyDefault, 
                "Keyboard shortcut to rotate through TrainableCreatures list. If UseMouseWheel is set to True, hold this key down and use the mouse " +
                "wheel to change creatures. If UseMouseWheel is set to False, press this key to cycle between creatures");

            twoKeyAction = Config.Bind("General", "UseTwoKeys", false, "True or False to use separate keys for Follow and Stay. If set to True, will " +
                "use the shortcut defined in AlternateStayShortcut to cause pack to Stay");

            minimumCreatureLevel = Config.Bind("General", "MinimumCreatureLevel", 0, new ConfigDescription(
                "Lowest level (in 'stars') of creature affected, e.g., 0 = no stars, 1 = 1 star, 2 = 2 stars. NOTE: applied to all creatures. Min 0; Max 2", new AcceptableValueRange<int>(0, 2)));

            useMouseWheel = Config.Bind("General", "UseMouseWheel", true, "Set to True or False to use mouse wheel to switch between called creatures. When " +
                "set to True, hold the CreatureSelectorShortcut while spinning the mouse wheel.");

            notifications = Config.Bind("General", "Notifications", "Center", new ConfigDescription(
                "Area where creature selection notifications appear. Can be 'TopLeft' or 'Center'. Default is Center", new AcceptableValueList<String>("Center", "TopLeft")));

            strictObedience = Config.Bind("General", "StrictObedience", 10, new ConfigDescription(
                "Max distance 'Stayed' creatures will stray. Set to 0 for NO wandering. Default is 10. Min 0; Max 20", new AcceptableValueRange<int>(0, 20)));

            scrollDelay = Config.Bind("Utility", "MouseWheelLatency", 3, new ConfigDescription(
                "Controls how sensitive the mouse wheel is when selecting creatures. Increase if too sensitive, decrease if too sluggish. Min 0; Max 10", new AcceptableValueRange<int>(0, 10)));

            logCreatures = Config.Bind("Utility", "LogCreatureNames", false, 
                "If set to True, will write all located creature names to the logger. Intended for temporary use to identify creature names to add to the TrainableCreatureList.");

            useSound = Config.Bind("Audio", "UseSound", true, 
                "True or False to enable wolf follow sound effect");

            wolfCallSound = Config.Bind("Audio", "PackCallSound", "Whistle.wav", 
                "Audio file played when creatures are called to Follow. [Choose Whistle.wav, Horn1.wav, or Horn2.wav]");

            // Must follow the TrainableCreatures binding so the list reflects the value read from
            // the file.
            LoadTrainableCreatureList(trainableCreatures.Value);

            // Clips are loaded only if sound is enabled when this runs.
            if (useSound.Value) LoadAudioResources();
        }
        /// <summary>
        /// Splits on commas, drops empty pieces, lowercases and trims: "Wolf, Boar,,lox" gives
        /// ["wolf", "boar", "lox"] and the message "Wolves".
        /// </summary>
        private void LoadTrainableCreatureList(string trainable)
        {
            trainables.Clear();
            string[] strings = trainable.ToLower().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in strings)
                trainables.Add(s.Trim());
            // A new list starts at its first entry; an empty one keeps the last message.
            currentCreatureIndex = 0;
            if (trainables.Count > 0) creatureMessage = WolfUtils.Pluralizer(trainables[0]);
        }

        /// <summary>
        /// _modinstance is set before patching and configuring because patches and setting handlers
        /// reach the plugin through it.
        /// </summary>
        private void Awake()
        {
            _modinstance = this;
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            ConfigureMod();
            Log.Debug("awake");
        }

        private void OnDestroy()
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// Registers the WolfCall handler whenever a connection is made, on the server once
        /// (tracked by serverIsRegistered) and on a client at each connection; any exception from
        /// Register is logged as a warning rather than breaking the connection.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        class ZNet_OnNewConnection_Patch
        {
            static void Postfix(ZNetPeer peer, ZNet __instance)
            {
                if (Log.LogLevel >= Logging.DEBUG)
                {
                    Log.Debug("OnNewConnection_Patch");
                }
                if (!__instance.IsServer() || !serverIsRegistered)
                {
                    try
                    {
                        // The <ZDOID, string> signature must match the object array sent in
                        // Local_CommandWolves: caller's ZDOID, then clip name.
                        ZRoutedRpc.instance.Register<ZDOID, string>("WolfCall", RPC_WolfCall);
                        if (__instance.IsServer()) serverIsRegistered = true;
                    }
                    catch (Exception)
                    {
                        Log.Warning("Attempt to re-register RPCs");
                    }
                }
            }
        }

        /// <summary>
        /// Only writes a debug line.
        /// </summary>
        private static void KeypressEntryPoint()
        {
            Log.Debug("KeypressEntryPoint");
        }

        /// <summary>
        /// Per-frame input handler, acting only for the local player and only when OkToKey allows.
        /// Selection is handled first, then the pack shortcut, so a selection change in the same
        /// frame applies to that action.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        public class Player_Update_Patch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && OkToKey(__instance))
                {
                    // Without the wheel, each press advances with wraparound: with 3 entries,
                    // index 2 becomes (2+1) % 3 = 0.
                    if (!useMouseWheel.Value)
                    {
                        if (characterSelectorKey.IsKeyPressed())
                        {
                            if (trainables.Count > 0)
                            {
                                currentCreatureIndex = ++currentCreatureIndex % trainables.Count;
                                NotifyCreatureChange(__instance);
                            }
                        }
                    }
                    else
                    {
                        // Wheel mode acts only while the selector key is down; the camera patch
                        // has zoom muted for the same period.
                        if (characterSelectorKey.IsKeyDown())
                        {
                            float deltaMouseWheel = Input.mouseScrollDelta.y;
                            Log.Debug(String.Format("Character selector key pressed with mouse wheel enabled: mouse scroll delta:{0}", deltaMouseWheel));
                            if (deltaMouseWheel != 0f)
                            {
                                //
                                // Valheim has an annoying habit of using oversensitive scroll increments. So we 
                                // manage the frame rate for scrolling ourselves.
                                //

                                //
                                // Check to see if we're scrolling up while it's currently not scrolling up
                                //
                                if (deltaMouseWheel > 0f && lastMouseWheelDelta <= 0f)
                                {
                                    // Scrolling up from the last entry wraps to 0; otherwise it
                                    // advances one. The lastMouseWheelDelta check means a run of
                                    // upward frames moves only one entry.
                                    currentCreatureIndex = currentCreatureIndex >= (trainables.Count - 1) ? 0 : ++currentCreatureIndex;
                                }

                                //
                                // Check to see if we're scrolling down while it's currently not scrolling down
                                //
                                if (deltaMouseWheel < 0f && lastMouseWheelDelta >= 0f)
                                {
                                    // Scrolling down from 0 wraps to the last entry; otherwise it
                                    // steps back one.
                                    currentCreatureIndex = currentCreatureIndex <= 0 ? (trainables.Count - 1) : --currentCreatureIndex;
                                }

                                //
                                // Set the frame latency between scrolling and notifying
                                //
                                lastMouseWheelDelta = deltaMouseWheel;
                                // Each scroll frame restarts the countdown. With MouseWheelLatency
                                // 3 the idle frames go 3→2, 2→1, 1→0, and the fourth clears
                                // lastMouseWheelDelta, so the next same-direction step counts.
                                frameDelay = scrollDelay.Value;

                                // Called on every scrolling frame, so the message repeats even
                                // when the step was ignored.
                                NotifyCreatureChange(__instance);
                            }
                            else
                            {
                                //
                                // Once the key is pressed, we count down the frame latency until 
                                // readying notifying of another mouse wheel change
                                //
                                if (frameDelay > 0) frameDelay--; else lastMouseWheelDelta = 0f;
                            }
                        }
                    }

                    // In two-key mode follow wins if both keys are pressed in the same frame; in
                    // single-key mode the pack key alone acts and packFollow decides which order
                    // is given.
                    bool packAction = false;
                    if (twoKeyAction.Value)
                    {
                        bool keyFollowDown = packBehaviorKey.IsKeyPressed();
                        bool keyStayDown = packStayKey.IsKeyPressed();
                        if (keyFollowDown)
                        {
                            packFollow = true;
                        }
                        else if (keyStayDown)
                        {
                            packFollow = false;
                        }
                        packAction = keyFollowDown || keyStayDown;
                    }
                    else
                    {
                        packAction = packBehaviorKey.IsKeyPressed();
                    }
                    if (packAction)
                    {
                        try
                        {
                            if (Log.LogLevel >= Logging.DEBUG)
                            {
                                Log.Debug("Player_Update_Patch.Prefix");
                                Log.Trace(String.Format("Keypress Player ID {0} Name {1} ZDOID {2}", __instance.GetPlayerID(), __instance.GetPlayerName(), __instance.GetZDOID()));
                            }
                            // Acts on the entry selected now, with the follow/stay choice made
                            // above.
                            Local_CommandWolves(__instance,  WolfPack.trainables[WolfPack.currentCreatureIndex], packFollow);
                            // Always shown in the centre, e.g. "Wolves follow you" or "Wolves
                            // stay", regardless of the Notifications setting used for selection
                            // messages.
                            __instance.Message(MessageHud.MessageType.Center, packFollow ? creatureMessage + " follow you" : creatureMessage + " stay", 0, null);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                        // Flips after every single-key action, even one whose command threw, so
                        // the next press gives the opposite order.
                        if (!twoKeyAction.Value)
                        {
                            packFollow = !packFollow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Console prefix: any line starting with the mod name, in any case, is handled here and
        /// then emptied so the game runs nothing. The rest of the line is either "config" or
        /// key=value.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        private static class Try_Run_Command_Patch
        {
            private static void Prefix(ref string text)
            {
                Log.Debug("Try_Run_Command_Patch");
                if (text != null)
                {
                    string lowerText = text.ToLower();
                    string modCommand = Mod.ToLower();
                    if (lowerText.StartsWith(modCommand))
                    {
                        // Skips the command name plus one separator character, so "wolfpack
                        // loglevel=4" yields "loglevel=4"; "wolfpack" alone yields nothing.
                        string cmd = lowerText.Length > modCommand.Length ? lowerText.Substring(modCommand.Length + 1).Trim() : "";
                        Log.Info("Configuration command: " + cmd);
                        // "config" reloads the file and reruns full setup, rebinding settings and
                        // reloading the creature list and clips.
                        if (cmd.Equals("config"))
                        {
                            //
                            // Configuration changes occur in place
                            //
                            _modinstance.Config.Reload();
                            _modinstance.ConfigureMod();
                        }
                        else
                        {
                            //
                            // These are ComfigDelegated so the results are automatic
                            //
                            string[] configCmd = cmd.Split(new string[] { "=" }, 2, StringSplitOptions.RemoveEmptyEntries);
                            if (configCmd.Length == 2)
                            {
                                string configValue = configCmd[1].Trim();
                                switch (configCmd[0].Trim())
                                {
                                    // The whole line was lowercased, so the file name is stored
                                    // lowercase; clip lookups lowercase too, so it still matches.
                                    case "packcallsound":
                                        wolfCallSound.Value = configValue;
                                        break;
                                    case "usetwokeys":
                                        // The text is already lowercase, so "True" and "true" both
                                        // give true; anything else gives false.
                                        twoKeyAction.Value = configValue.Equals("true");
                                        break;
                                    case "detectionrange":
                                        // Unparsable numbers leave the setting unchanged; parsed
                                        // ones go through Utils.Guardrails with the same bounds as
                                        // the setting's acceptable range.
                                        if (Int32.TryParse(configValue, out int d))
                                            detectionRange.Value = Utils.Guardrails(d, 1, 150);
                                        break;
                                    case "minimumcreaturelevel":
                                        if (Int32.TryParse(configValue, out int l))
                                            minimumCreatureLevel.Value = Utils.Guardrails(l, 0, 2);
                                        break;
                                    case "usemousewheel":
                                        useMouseWheel.Value = configValue.Equals("true");
                                        break;
                                    case "logcreaturenames":
                                        logCreatures.Value = configValue.Equals("true");
                                        break;
                                    case "usesound":
                                        useSound.Value = configValue.Equals("true");
                                        break;
                                    case "notifications":
                                        // Any value other than "topleft" selects Center.
                                        notifications.Value = configValue.Equals("topleft") ? "TopLeft" : "Center";
                                        break;
                                    case "mousewheellatency":
                                        if (Int32.TryParse(configValue, out int s))
                                            scrollDelay.Value = Utils.Guardrails(s, 0, 10);
                                        break;
                                    case "strictobedience":
                                        if (Int32.TryParse(configValue, out int t))
                                            strictObedience.Value = Utils.Guardrails(t, 0, 20);
                                        break;
                                    case "loglevel":
                                        if (Int32.TryParse(configValue, out int u))
                                            debugLevel.Value = Utils.Guardrails(u, Logging.ERROR, Logging.TRACE);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        //
                        // This "nullifies" the command for the game engine to load as it gets picked up later by the engine to check commands
                        //
                        text = "";
                    }
                }
            }
        }

        /// <summary>
        /// Handler for the WolfCall RPC. A dedicated server has no one to hear it and returns at
        /// once. Elsewhere it finds the calling player from the ZDOID and plays the clip placed
        /// relative to the local player, so it sounds from the caller's direction. If the caller
        /// isn't found, it logs a warning.
        /// </summary>
        public static void RPC_WolfCall(long sender, ZDOID zPlayer, String clipName)
        {
            if (ZNet.instance.IsDedicated()) return;

            try
            {
                if (Log.LogLevel >= Logging.DEBUG)
                {
                    Log.Debug("RPC_WolfCall");
                    Log.Trace(String.Format("Peer {0} sent WolfCall from ZDOID {1}", sender, zPlayer));
                }
                Player wolfPlayer = Utils.GetPlayerByZDOID(zPlayer);
                if (wolfPlayer != null)
                {
                    WolfAudio.CallOfTheWild(wolfPlayer, Player.m_localPlayer, clipName);
                }
                else
                {
                    Log.Warning("WolfCall player is null");
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Follow orders make a sound first: with one player it plays locally, otherwise it goes
        /// out as a WolfCall RPC with target 0L. Then it gathers characters within DetectionRange
        /// of the player and keeps tamed non-players that match the pattern and meet the level
        /// threshold. The list is handed to a coroutine so AI updates spread over frames.
        /// </summary>
        private static void Local_CommandWolves(Player aPlayer, String matchName, bool commandIsFollow)
        {
            Log.Debug("Local_CommandWolves");
            Log.Trace(String.Format("Command by {0} ZDOID {1} on {2} toFollow {3}", aPlayer.GetPlayerName(), aPlayer.GetZDOID(), matchName, commandIsFollow));

            int playerCount = ZNet.instance.GetNrOfPlayers();

            if (commandIsFollow)
            {
                if (playerCount == 1)
                    WolfAudio.CallOfTheWild(aPlayer, wolfCallSound.Value);
                else
                {
                    ZDOID playerZDO = aPlayer.GetZDOID();
                    Log.Debug(String.Format("Player {0} {1} invoking remote WolfCall {2}", aPlayer.GetPlayerName(), playerZDO, wolfCallSound.Value));
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "WolfCall", new object[] { playerZDO, wolfCallSound.Value });
                }
            }

            List<Character> characters = new List<Character>();
            List<Character> selectedCreatures = new List<Character>();
            Character.GetCharactersInRange(aPlayer.transform.position, detectionRange.Value, characters);
            // The shared matcher is set to this command's pattern once, before any creature is
            // tested.
            CreatureMatcher m = CreatureMatcher.Instance;
            m.Config(matchName);
            foreach (Character c in characters)
            {
                if (!(c.IsPlayer()))
                {
                    bool isInterested = m.Match(c);
                    if (logCreatures.Value) Log.Info(String.Format("Found {0} Named {1} Prefab {2}. Matching {3} (match type {4}): {5}", m.Name, m.HoverName, m.PrefabName, m.Matching, m.MatchType, isInterested));
                    // Levels are star count plus one, so MinimumCreatureLevel 0 needs GetLevel()
                    // >= 1 and 1 needs >= 2.
                    if (isInterested && c.GetLevel() >= minimumCreatureLevel.Value + 1 && c.IsTamed())
                    {
                        selectedCreatures.Add(c);
                    }
                }
            }
            _modinstance.StartCoroutine(_modinstance.Co_CommandWolves(aPlayer, commandIsFollow, selectedCreatures));
        }

        /// <summary>
        /// Updates one creature per frame, with the player and order captured when the command was
        /// given.
        /// </summary>
        private IEnumerator Co_CommandWolves(Player aPlayer, bool commandIsFollow, List<Character> selectedCreatures)
        {
            Log.Debug("Co_CommandWolves");
            foreach (Character aCreature in selectedCreatures)
            {
                UpdateWolfAI(aPlayer, aCreature, commandIsFollow);
                yield return null;
            }
        }

        /// <summary>
        /// Reads the creature's current follow target from its ZDO "follow" string. Follow is given
        /// only to creatures following no one; stay only to creatures following this player by
        /// name, so pets following others are left alone. Both branches issue the same Command
        /// call, so the guard decides which change it makes. A missing MonsterAI, Tameable or
        /// ZNetView logs and skips the creature.
        /// </summary>
        private static void UpdateWolfAI(Player aPlayer, Character aCharacter, bool commandIsFollow)
        {
            GameObject playerObject = aPlayer.gameObject;

            Log.Debug("UpdateWolfAI");
            try
            {
                MonsterAI monsterAI;
                if (!aCharacter.gameObject.TryGetComponent<MonsterAI>(out monsterAI))
                {
                    Log.Warning("Can't get pet AI");
                    return;
                }
                Tameable tameable;
                if (!aCharacter.gameObject.TryGetComponent<Tameable>(out tameable))
                {
                    Log.Warning("Can't get tameable pet");
                    return;
                }
                ZNetView zNetView;
                if (!aCharacter.gameObject.TryGetComponent<ZNetView>(out zNetView))
                {
                    Log.Warning("Can't get view for pet");
                    return;
                }
                ZDO zdo = zNetView.GetZDO();
                string followTarget = zdo.GetString(followZDOstring, "");
                Log.Debug(String.Format("Current player: {0} wolf owned by: {1} wolf following {2}", aPlayer.GetPlayerID(), zdo.GetOwner(), followTarget));

                if (commandIsFollow)
                {
                    Log.Trace("Follow");
                    if (IsNullOrWhiteSpace(followTarget))
                    {
                        Log.Debug("Commanding creature to follow " + aPlayer.GetPlayerName());
                        tameable.Command(aPlayer,false);
                        // The creature gets StrictObedience as its wander range for when it
                        // stays; 0 keeps it from wandering at all.
                        monsterAI.m_randomMoveRange = strictObedience.Value;
                    }
                    else
                    {
                        Log.Debug("Creature already following " + followTarget + ". Follow cancelled.");
                    }
                }
                else
                {
                    Log.Trace("Stay");
                    if (followTarget == aPlayer.GetPlayerName())
                    {
                        Log.Debug("Commanding creature following " + aPlayer.GetPlayerName() + " to stay");
                        // Only ResetRandomMovement sees the random interval, between 3 and r+3
                        // seconds; with r = 10 and NextDouble 0.25 it is 0.25*10+3 = 5.5.
                        // Restoring r keeps the creature's own interval for later moves, so stayed
                        // pets don't all wander in step.
                        float r = monsterAI.m_randomMoveInterval;
                        monsterAI.m_randomMoveInterval = ((float)rand.NextDouble()) * r + 3;
                        monsterAI.ResetRandomMovement();
                        monsterAI.m_randomMoveInterval = r;
                        // StrictObedience limits how far the stayed creature wanders; 0 keeps it
                        // in place.
                        monsterAI.m_randomMoveRange = strictObedience.Value;
                        tameable.Command(aPlayer,false);
                    }
                    else
                    {
                        Log.Debug("Creature already following " + followTarget + ". Stay cancelled.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Error updating pet AI: " + e.Message);
            }
        }

        /// <summary>
        /// Recomputes creatureMessage for the new index and shows "WolfPack is calling Wolves"
        /// where Notifications says; the index must be valid for trainables.
        /// </summary>
        private static void NotifyCreatureChange(Player aPlayer)
        {
            creatureMessage = WolfUtils.Pluralizer(trainables[currentCreatureIndex]);
            aPlayer.Message(notifyLocation[notifications.Value.ToLower()], Mod + " is calling " + creatureMessage, 0, null);
        }


    }

    /// <summary>
    /// Places the clip near the listener, offset toward the source by (distance + 1) / 10. A caller
    /// 49 m away sounds 5 m from the listener in the caller's direction; at distance 0 the
    /// direction is Unity's zero vector, so the one-player overload plays it at the player. Nothing
    /// plays when sound is off or the name isn't in audioClips.
    /// </summary>
    class WolfAudio
    {
        public static void CallOfTheWild(Player sourcePlayer, String clipName)
        {
            Vector3 sourcePoint = sourcePlayer.gameObject.transform.position;
            CallOfTheWild(sourcePoint, sourcePoint, clipName);
        }
        public static void CallOfTheWild(Player sourcePlayer, Player targetPlayer, String clipName)
        {
            Vector3 sourcePoint = sourcePlayer.gameObject.transform.position;
            Vector3 targetPoint = targetPlayer.gameObject.transform.position;
            CallOfTheWild(sourcePoint, targetPoint, clipName);
        }

        public static void CallOfTheWild(Vector3 sourcePoint, Vector3 targetPoint, String clipName)
        {
            if (WolfPack.useSound.Value)
            {
                Logging.GetLogger().Debug("CallOfTheWild\n");
                AudioClip clip;
                Vector3 soundRelativeNormal = (sourcePoint - targetPoint).normalized;
                float distanceFromSource = Vector3.Distance(sourcePoint, targetPoint);
                float offsetValue = (distanceFromSource + 1) / 10;
                if (WolfPack.audioClips.TryGetValue(clipName.ToLower(), out clip))
                {
                    AudioSource.PlayClipAtPoint(clip, targetPoint + soundRelativeNormal * offsetValue);
                }
            }
        }
    }
    /// <summary>
    /// Turns a pattern into a display name. "*" becomes "Creatures"; one leading and one trailing
    /// star are dropped; "wolf" becomes "wolves"; endings x, ch, sh or s add "es", others add "s";
    /// the first letter is capitalized. E.g. "*fox*" gives "Foxes" and "boar" gives "Boars".
    /// </summary>
    class WolfUtils
    {
        public static string Pluralizer(string singular)
        {
            string plural = "";
            if (singular.Equals("*")) return "Creatures";
            if (singular.EndsWith("*") && singular.Length > 1) singular = singular.Substring(0, singular.Length - 1);
            if (singular.StartsWith("*") && singular.Length > 1) singular = singular.Substring(1, singular.Length - 1);
            switch (singular)
            {
                case "wolf":
                    plural = "wolves";
                    break;
                default:
                    plural = (singular.EndsWith("x") || singular.EndsWith("ch") || singular.EndsWith("sh") || singular.EndsWith("s")) ? singular + "es" : singular + "s";
                    break;
            }
            return plural.Substring(0, 1).ToUpper() + plural.Substring(1);
        }
    }


}
