// Stand-in for the game's network classes (global namespace, as in the game): a plain replacement.
// There is no second machine; what the plug-in sends is printed, and what would arrive from the
// other side is handed in through Receive and HandleRoutedRPC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct ZDOID {
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO {
    private static uint s_nextID;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public ZDOID m_uid;
    public long m_owner;

    public ZDO(long owner) {
        m_owner = owner;
        m_uid = new ZDOID(owner, ++s_nextID);
    }

    public long GetOwner() => m_owner;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
}

public class ZNetView : MonoBehaviour {
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO(ZNet.instance != null ? ZNet.instance.m_uid : 0);
    public ZDO GetZDO() => m_zdo;
}

public class ZNetPeer {
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;

    public ZNetPeer(long uid, bool server) {
        m_uid = uid;
        m_server = server;
        m_rpc = new ZRpc(this);
    }
}

public class ZNet : MonoBehaviour {
    public static ZNet instance;
    public long m_uid = 1;
    public bool m_isServer = true;
    public bool m_isDedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public int GetNrOfPlayers() => Player.GetAllPlayers().Count;
    public int GetPeerConnections() => m_peers.Count;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.ToList();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_peers.Find(p => p.m_server);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) {
        m_peers.Add(peer);
        System.Console.WriteLine("Peer " + peer.m_uid + " connected");
    }
}

/// <summary>One end of a connection: Invoke sends to the other end, Receive runs what arrives.</summary>
public class ZRpc {
    private readonly ZNetPeer m_peer;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRpc(ZNetPeer peer) { m_peer = peer; }

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions.Add(name, f);

    public void Invoke(string method, params object[] parameters) {
        System.Console.WriteLine("RPC " + method + " to peer " + m_peer.m_uid + ": " + string.Join(", ", parameters));
    }

    public void Receive(string method, params object[] parameters) {
        m_functions[method].DynamicInvoke(new object[] { this }.Concat(parameters).ToArray());
    }
}

/// <summary>A buffer of strings, read back in the order they were written.</summary>
public class ZPackage {
    private readonly MemoryStream m_stream = new MemoryStream();
    private int m_readPos;

    public void Write(string data) {
        m_stream.Seek(0, SeekOrigin.End);
        using (var writer = new BinaryWriter(m_stream, Encoding.UTF8, true)) writer.Write(data);
    }

    public string ReadString() {
        m_stream.Position = m_readPos;
        using (var reader = new BinaryReader(m_stream, Encoding.UTF8, true)) {
            string data = reader.ReadString();
            m_readPos = (int)m_stream.Position;
            return data;
        }
    }

    public int GetPos() => m_readPos;
    public int Size() => (int)m_stream.Length;

    public override string ToString() {
        var strings = new List<string>();
        var copy = new ZPackage();
        copy.m_stream.Write(m_stream.ToArray(), 0, Size());
        while (copy.GetPos() < copy.Size()) strings.Add(copy.ReadString());
        return "[" + string.Join(", ", strings) + "]";
    }
}

/// <summary>Calls routed through the server: target 0 reaches everybody, this machine too.</summary>
public class ZRoutedRpc {
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions.Add(name, f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) {
        System.Console.WriteLine("Routed RPC " + methodName + " to " + targetPeerID + ": " + string.Join(", ", parameters));
        if (targetPeerID == 0 || targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, parameters);
    }

    public void HandleRoutedRPC(long senderPeerID, string methodName, params object[] parameters) {
        if (m_functions.TryGetValue(methodName, out Delegate f)) f.DynamicInvoke(new object[] { senderPeerID }.Concat(parameters).ToArray());
    }
}
