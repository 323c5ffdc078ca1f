// Stand-in for the game program: loads the plug-in as the BepInEx loader does, sets up a world
// and runs the frames that the lines typed on standard input ask for (see README.md).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

class Program {
    static void Main(string[] args) {
        string role = args.Contains("--dedicated") ? "dedicated" : args.Contains("--client") ? "client" : "local";
        Paths.ConfigPath = Directory.CreateTempSubdirectory("wolfpack-config-").FullName;
        System.Console.WriteLine("Config folder: " + Paths.ConfigPath);
        var plugins = Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WolfPack.dll")));
        World.Create(role);
        FrameDriver.Step(5);
        System.Console.WriteLine("World ready (" + role + ")");

        string line;
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit") {
            string[] word = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0) continue;
            try {
                Run(word, line.Trim(), plugins[0].Info.Metadata.GUID);
            } catch (Exception e) {
                System.Console.WriteLine("Can't do that: " + e.Message);
            }
        }
        FrameDriver.Reset();
    }

    static void Run(string[] word, string line, string guid) {
        switch (word[0]) {
            case "key":
                SetKeys(word[1], true);
                FrameDriver.Step();
                SetKeys(word[1], false);
                FrameDriver.Step();
                break;
            case "hold":
            case "release":
                SetKeys(word[1], word[0] == "hold");
                FrameDriver.Step();
                break;
            case "scroll":
                Input.mouseScrollDelta = new Vector2(0, float.Parse(word[1]));
                FrameDriver.Step();
                break;
            case "wait":
                FrameDriver.Step(int.Parse(word[1]));
                break;
            case "console":
                global::Console.instance.TryRunCommand(line.Substring("console".Length).Trim());
                break;
            case "chat":
                Chat.instance.m_hasFocus = word[1] == "on";
                break;
            case "spawn":
                World.Spawn(word[1], Position(word, 2), int.Parse(word[5]), word[6] == "tamed", string.Join(" ", word.Skip(7)));
                break;
            case "list":
                foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer())) {
                    System.Console.WriteLine(string.Format("{0} {1} \"{2}\" at {3} level {4} {5} follows \"{6}\"", c.name, c.m_name, c.GetHoverName(),
                        c.transform.position, c.GetLevel(), c.IsTamed() ? "tamed" : "wild", ((ZNetView)c.gameObject.GetComponent(typeof(ZNetView))).GetZDO().GetString("follow")));
                }
                break;
            case "join":
                World.Join(word[1], Position(word, 2));
                break;
            case "connect":
                World.Connect();
                break;
            case "hostconfig":
                ZPackage package = new ZPackage();
                foreach (string value in word.Skip(1)) package.Write(value);
                ZNet.instance.GetServerPeer().m_rpc.Receive("ClientConfigReceiver." + guid, package);
                break;
            case "wolfcall":
                Player caller = Player.GetAllPlayers().Find(p => p.GetPlayerName() == word[1]);
                ZDOID id = caller != null ? caller.GetZDOID() : new ZDOID();
                ZRoutedRpc.instance.HandleRoutedRPC(id.UserID, "WolfCall", id, word.Length > 2 ? word[2] : "Whistle.wav");
                break;
            default:
                System.Console.WriteLine("Unknown line: " + line);
                break;
        }
    }

    static void SetKeys(string combination, bool down) {
        foreach (string key in combination.Split('+')) Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), key, true), down);
    }

    static Vector3 Position(string[] word, int at) {
        return new Vector3(float.Parse(word[at]), float.Parse(word[at + 1]), float.Parse(word[at + 2]));
    }
}
