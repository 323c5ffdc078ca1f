using System;
using System.IO;
using System.Reflection;
using BepInEx;
using soldavex.ValheimMods;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WolfPack.Tests {
    /// <summary>
    /// Loads the plug-in as the host program does, in a world and config folder of its own, and
    /// captures what the game prints; Dispose destroys it all, which unpatches the game.
    /// </summary>
    public abstract class GameTest : IDisposable {
        private readonly TextWriter console = System.Console.Out;
        private readonly StringWriter output = new StringWriter();
        protected readonly BaseUnityPlugin plugin;

        protected GameTest(string role = "local") {
            // The plug-in's statics start as in a fresh game process.
            foreach (var (field, value) in new (string, object)[] { ("packFollow", true), ("currentCreatureIndex", 0),
                ("serverIsRegistered", false), ("lastMouseWheelDelta", 0f), ("frameDelay", 0) })
                typeof(soldavex.ValheimMods.WolfPack).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            ServerConfiguration.ServerDelegatedEntries.Clear();
            Paths.ConfigPath = Directory.CreateTempSubdirectory("wolfpack-test-").FullName;
            System.Console.SetOut(output);
            plugin = Chainloader.LoadPlugins(typeof(soldavex.ValheimMods.WolfPack).Assembly)[0];
            World.Create(role);
            FrameDriver.Step(5);
        }

        public void Dispose() {
            FrameDriver.Reset();
            System.Console.SetOut(console);
            Directory.Delete(Paths.ConfigPath, true);
        }

        /// <summary>What was printed since the last call.</summary>
        protected string Printed() {
            string text = output.ToString();
            output.GetStringBuilder().Clear();
            return text;
        }

        protected static void Press(params KeyCode[] keys) {
            foreach (KeyCode key in keys) Input.SetKey(key, true);
            FrameDriver.Step();
            foreach (KeyCode key in keys) Input.SetKey(key, false);
            FrameDriver.Step(3);
        }

        protected static void Type(string line) => global::Console.instance.TryRunCommand(line);

        protected static string Follows(Character c) => ((ZNetView)c.gameObject.GetComponent(typeof(ZNetView))).GetZDO().GetString("follow");

        protected static Character Wolf(float x, int stars = 0, bool tamed = true) => World.Spawn("Wolf", new Vector3(x, 0, 0), stars, tamed, "");
    }
}
