// Stand-in for the game's start of a world, shared by the host program and the tests: the objects
// that the game would hold in a world, in one of three roles, and the creatures and players in it.
using UnityEngine;

public static class World {
    private static long s_nextPeer;

    /// <summary>
    /// Role "local" is its own server with a local player, "dedicated" a server with no player, and
    /// "client" a player joined to a host, whose connection is made here: load the plug-in first.
    /// </summary>
    public static void Create(string role) {
        s_nextPeer = 1;
        Localization.instance = new Localization();
        GameObject main = new GameObject("_GameMain");
        ZNet net = (ZNet)main.AddComponent(typeof(ZNet));
        net.m_isServer = role != "client";
        net.m_isDedicated = role == "dedicated";
        ZRoutedRpc.instance = new ZRoutedRpc(net.m_uid);
        main.AddComponent(typeof(ZNetScene));
        main.AddComponent(typeof(ObjectDB));
        main.AddComponent(typeof(Console));
        main.AddComponent(typeof(Chat));
        main.AddComponent(typeof(TextViewer));
        main.AddComponent(typeof(GameCamera));
        Player.m_localPlayer = role == "dedicated" ? null : AddPlayer("Player", new Vector3(), net.m_uid);
        if (role == "client") net.OnNewConnection(new ZNetPeer(++s_nextPeer, true));
    }

    /// <summary>A peer connects to this machine.</summary>
    public static ZNetPeer Connect() {
        ZNetPeer peer = new ZNetPeer(++s_nextPeer, false);
        ZNet.instance.OnNewConnection(peer);
        return peer;
    }

    /// <summary>Another player connects and appears at the position.</summary>
    public static Player Join(string name, Vector3 position) => AddPlayer(name, position, Connect().m_uid);

    private static Player AddPlayer(string name, Vector3 position, long owner) {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        ((ZNetView)go.AddComponent(typeof(ZNetView))).GetZDO().m_owner = owner;
        Player player = (Player)go.AddComponent(typeof(Player));
        player.m_name = name;
        return player;
    }

    /// <summary>A creature of the prefab, named as the game names it, with the parts that pets have.</summary>
    public static Character Spawn(string prefab, Vector3 position, int stars, bool tamed, string hoverName) {
        GameObject go = new GameObject(prefab + "(Clone)");
        go.transform.position = position;
        go.AddComponent(typeof(ZNetView));
        go.AddComponent(typeof(MonsterAI));
        go.AddComponent(typeof(Tameable));
        Character creature = (Character)go.AddComponent(typeof(Character));
        creature.m_name = "$enemy_" + prefab.ToLower();
        creature.m_hoverName = hoverName;
        creature.m_level = stars + 1;
        creature.m_tamed = tamed;
        return creature;
    }
}
