/*
 * Drives the loaded plugin end to end through simulated key chords, console commands, routed RPCs
 * and edits to the config file. Results are read from each creature's follow value and from
 * printed output. The classes cover patching and config defaults, follow and stay commands, the
 * kind selector by key and mouse wheel, console settings with file reload, the call sound on a
 * player and on a dedicated server, and delegated settings passed from host to clients. Some
 * classes pass a mode string to the fixture constructor to run as a dedicated server or as a
 * client.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using soldavex.ValheimMods;
using UnityEngine;
using Xunit;
using Plugin = soldavex.ValheimMods.WolfPack;

namespace WolfPack.Tests {
    public class LoadTests : GameTest {
        [Fact]
        public void LoadingPatchesTheGameBindsSettingsAndLoadsClips() {
            // Four game methods are expected to carry Harmony patches once the plugin has loaded.
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
            string cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
            // Each entry is checked as its default line in the written config file, so renaming a
            // key or changing a default breaks this list.
            foreach (string line in new[] { "LogLevel = 3", "DetectionRange = 50", "TrainableCreatures = wolf", "PackBehaviorShortcut = T + LeftAlt",
                "AlternateStayShortcut = Y + LeftAlt", "CreatureSelectorShortcut = U + LeftAlt", "UseTwoKeys = false", "MinimumCreatureLevel = 0",
                "UseMouseWheel = true", "Notifications = Center", "StrictObedience = 10", "MouseWheelLatency = 3", "LogCreatureNames = false",
                "UseSound = true", "PackCallSound = Whistle.wav" })
                Assert.Contains(line, cfg);
            // Clip keys are lowercase file names, while the configured default sound is written
            // Whistle.wav.
            Assert.Equal(new[] { "horn1.wav", "horn2.wav", "whistle.wav" }, Plugin.audioClips.Keys.OrderBy(k => k));
        }
    }

    public class PackTests : GameTest {
        [Fact]
        public void OneKeyTogglesFollowAndStay() {
            // Only pet is tamed, in range and of the selected kind. wild is untamed, far lies
            // beyond the default DetectionRange of 50, boar is another kind, and bobs already
            // follows Bob, so each of those keeps its follow value.
            Character pet = Wolf(5), wild = Wolf(4, tamed: false), far = Wolf(60), boar = World.Spawn("Boar", new Vector3(3, 0, 0), 0, true, "");
            Character bobs = Wolf(6);
            ((ZNetView)bobs.gameObject.GetComponent(typeof(ZNetView))).GetZDO().Set("follow", "Bob");
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Equal("Player", Follows(pet));
            Assert.Equal(10f, ((MonsterAI)pet.gameObject.GetComponent(typeof(MonsterAI))).m_randomMoveRange);
            Assert.All(new[] { wild, far, boar }, c => Assert.Equal("", Follows(c)));
            Assert.Equal("Bob", Follows(bobs));
            string printed = Printed();
            Assert.Contains("Sound Whistle.wav at (0.00, 0.00, 0.00)", printed);
            Assert.Contains("Message Center: Wolves follow you", printed);

            // With UseTwoKeys off, the same chord flips the pack to stay: the pet's follow clears,
            // Bob's wolf is untouched, and the pet's random move timer lands between 3 and 8.
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Equal("", Follows(pet));
            Assert.Equal("Bob", Follows(bobs));
            Assert.InRange(((MonsterAI)pet.gameObject.GetComponent(typeof(MonsterAI))).m_randomMoveTimer, 3f, 8f);
            Assert.Contains("Message Center: Wolves stay", Printed());
        }

        [Fact]
        public void TwoKeysFollowAndStayWithoutToggling() {
            Character pet = Wolf(5);
            // With two keys, T only ever calls to follow, so a second press keeps the pet
            // following; Y with LeftAlt, the alternate stay shortcut, sends it to stay.
            Type("wolfpack usetwokeys=true");
            Press(KeyCode.LeftAlt, KeyCode.T);
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Equal("Player", Follows(pet));
            Press(KeyCode.LeftAlt, KeyCode.Y);
            Assert.Equal("", Follows(pet));
            Assert.Contains("Message Center: Wolves stay", Printed());
        }
    }

    public class SelectorTests : GameTest {
        [Fact]
        public void KeyStepsThroughKindsAndTheNextCommandUsesIt() {
            // The selector starts on wolf, so one U press moves to boar and the next T calls only
            // the boar; a second U wraps back to wolves. The console value topleft shows up as the
            // TopLeft message prefix.
            Plugin.trainableCreatures.Value = "wolf,boar";
            Type("wolfpack usemousewheel=false");
            Type("wolfpack notifications=topleft");
            Press(KeyCode.LeftAlt, KeyCode.U);
            Assert.Contains("Message TopLeft: WolfPack is calling Boars", Printed());
            Character wolf = Wolf(5), boar = World.Spawn("Boar", new Vector3(3, 0, 0), 0, true, "");
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Equal(("", "Player"), (Follows(wolf), Follows(boar)));
            Press(KeyCode.LeftAlt, KeyCode.U);
            Assert.Contains("calling Wolves", Printed());
        }

        [Fact]
        public void WheelStepsOncePerSpinDirectionAndHoldsTheZoom() {
            Plugin.trainableCreatures.Value = "wolf,boar,lox";
            // Holding LeftAlt+U zeroes the camera zoom sensitivity so the wheel steps the selector
            // instead of zooming; releasing U restores 10.
            GameCamera camera = (GameCamera)Object.FindObjectsOfType(typeof(GameCamera))[0];
            Input.SetKey(KeyCode.LeftAlt, true);
            Input.SetKey(KeyCode.U, true);
            FrameDriver.Step();
            Assert.Equal(0f, camera.m_zoomSens);
            // A second spin in the same direction right after the first is ignored, so the
            // selector stays on Boars. After four more frames a spin steps on to Loxes, and a spin
            // the other way steps straight back to Boars.
            Scroll(1);
            Scroll(1);
            Assert.DoesNotContain("Loxes", Printed());
            FrameDriver.Step(4);
            Scroll(1);
            Assert.Contains("calling Loxes", Printed());
            Scroll(-1);
            Assert.Contains("calling Boars", Printed());
            Input.SetKey(KeyCode.U, false);
            FrameDriver.Step();
            Assert.Equal(10f, camera.m_zoomSens);
        }

        /// <summary>
        /// Sets the wheel delta for one frame and advances that frame so the plugin reads it.
        /// </summary>
        private static void Scroll(float delta) {
            Input.mouseScrollDelta = new Vector2(0, delta);
            FrameDriver.Step();
        }
    }

    public class ConsoleTests : GameTest {
        [Fact]
        public void CommandsChangeSettingsAndConfigReloadsTheFile() {
            // Keys are given in lowercase, and the sound name is stored lowercased as horn1.wav.
            // Wolfpack commands are not passed to the game, while help is.
            Type("wolfpack packcallsound=Horn1.wav");
            Type("wolfpack usesound=false");
            Type("wolfpack logcreaturenames=true");
            Type("wolfpack detectionrange=80");
            Type("wolfpack loglevel=5");
            Assert.Equal(5, Logging.GetLogger().LogLevel);
            Assert.Equal(("horn1.wav", false, true, 80), (Plugin.wolfCallSound.Value, Plugin.useSound.Value, Plugin.logCreatures.Value, Plugin.detectionRange.Value));
            Assert.DoesNotContain("Game runs command", Printed());
            Type("help");
            Assert.Contains("Game runs command: help", Printed());

            string path = plugin.Config.ConfigFilePath;
            // Rewriting the file and issuing wolfpack config reloads it: range 30 and boar as the
            // only trainable kind take effect, so the boar answers the next call.
            File.WriteAllText(path, File.ReadAllText(path).Replace("DetectionRange = 80", "DetectionRange = 30").Replace("TrainableCreatures = wolf", "TrainableCreatures = boar"));
            Type("wolfpack config");
            Assert.Equal(30, Plugin.detectionRange.Value);
            World.Spawn("Boar", new Vector3(3, 0, 0), 0, true, "");
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Contains("Boars follow you", Printed());
        }
    }

    public class SoundTests : GameTest {
        [Fact]
        public void CallIsRoutedToEverybodyAndPlayedTowardTheCaller() {
            // Bob stands at x=49, yet his call plays at (5,0,0), which is 5 units from the local
            // player at the origin in Bob's direction.
            Player bob = World.Join("Bob", new Vector3(49, 0, 0));
            Press(KeyCode.LeftAlt, KeyCode.T);
            string printed = Printed();
            // A local call is sent as a routed RPC to target 0 with the caller's ZDOID and the
            // sound name, and also plays at the local player's position.
            Assert.Contains("Routed RPC WolfCall to 0: " + Player.m_localPlayer.GetZDOID() + ", Whistle.wav", printed);
            Assert.Contains("Sound Whistle.wav at (0.00, 0.00, 0.00)", printed);
            ZRoutedRpc.instance.HandleRoutedRPC(2, "WolfCall", bob.GetZDOID(), "Horn1.wav");
            Assert.Contains("Sound Horn1.wav at (5.00, 0.00, 0.00)", Printed());
            // A ZDOID that matches no player only produces a log line.
            ZRoutedRpc.instance.HandleRoutedRPC(2, "WolfCall", new ZDOID(7, 7), "Horn1.wav");
            Assert.Contains("WolfCall player is null", Printed());
        }
    }

    public class DedicatedSoundTests : GameTest {
        /// <summary>
        /// In dedicated mode the same incoming call prints no sound at all.
        /// </summary>
        public DedicatedSoundTests() : base("dedicated") { }

        [Fact]
        public void DedicatedServerPlaysNothing() {
            Player bob = World.Join("Bob", new Vector3(49, 0, 0));
            ZRoutedRpc.instance.HandleRoutedRPC(2, "WolfCall", bob.GetZDOID(), "Whistle.wav");
            Assert.DoesNotContain("Sound", Printed());
        }
    }

    public class HostSettingsTests : GameTest {
        [Fact]
        public void HostSendsDelegatedEntriesToNewAndAllClients() {
            // A new peer gets only the delegated entries, DetectionRange and TrainableCreatures,
            // as section, key, value triples. A later change to a delegated value reaches every
            // connected peer within two frames.
            ZNetPeer peer = World.Connect();
            Assert.Contains("RPC ClientConfigReceiver.soldavex.valheim_mod.wolfpack to peer 2: [General, DetectionRange, 50, General, TrainableCreatures, wolf]", Printed());
            World.Connect();
            Printed();
            Type("wolfpack detectionrange=80");
            FrameDriver.Step(2);
            string printed = Printed();
            Assert.Contains("to peer 2: [General, DetectionRange, 80,", printed);
            Assert.Contains("to peer 3: [General, DetectionRange, 80,", printed);
            Assert.Equal(peer, Utils.GetPeerByRPC(peer.m_rpc));

            // A change before ServerConfiguration.Setup has run, as in a fresh process, is refused.
            ServerConfiguration.IsSetup = false;
            // The private static Log field is also nulled through reflection, so both pieces of
            // setup state are reset.
            typeof(ServerConfiguration).GetField("Log", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Type("wolfpack detectionrange=70");
            Assert.Contains("ServerConfiguration not initialized", Printed());
        }
    }

    public class ClientSettingsTests : GameTest {
        public ClientSettingsTests() : base("client") { }

        [Fact]
        public void ClientTakesTheHostsValuesAndIgnoresOthers() {
            ZPackage package = new ZPackage();
            // Of these triples, the delegated range of 20 is applied and written to the file, and
            // UseTwoKeys is not delegated, so it is ignored with a log line; trainable creatures
            // become boar.
            foreach (string s in new[] { "General", "DetectionRange", "20", "General", "UseTwoKeys", "true", "General", "TrainableCreatures", "boar" }) package.Write(s);
            ZNet.instance.GetServerPeer().m_rpc.Receive("ClientConfigReceiver.soldavex.valheim_mod.wolfpack", package);
            Assert.Equal((20, false), (Plugin.detectionRange.Value, Plugin.twoKeyAction.Value));
            Assert.Contains("DetectionRange = 20", File.ReadAllText(plugin.Config.ConfigFilePath));
            Assert.Contains("Ignoring server value for non-delegated entry General UseTwoKeys", Printed());
            // On a client the host's value stands, so a local console change to 90 leaves 20.
            Type("wolfpack detectionrange=90");
            Assert.Equal(20, Plugin.detectionRange.Value);
            World.Spawn("Boar", new Vector3(3, 0, 0), 0, true, "");
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Contains("Boars follow you", Printed());
        }
    }
}
