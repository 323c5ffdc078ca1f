/*
 * Keeps server-controlled settings in step between a server and its clients. Delegated entries
 * register in ServerDelegatedEntries. The server serialises each entry's section, name and server
 * value into a ZPackage and sends it over an RPC named with the plugin GUID. It sends to each new
 * peer on connect and to all peers when a setting changes. Clients write the received values into
 * the matching entry and the local config. Setup must run after the logger exists.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace soldavex.ValheimMods {
    public class ServerConfiguration {
        public static List<DelegatedConfigEntryBase> ServerDelegatedEntries = new List<DelegatedConfigEntryBase>();
        /// <summary>
        /// Set by Setup. Each send and receive path checks this flag and logs an error instead of
        /// acting when it is false.
        /// </summary>
        public static bool IsSetup = false;

        private static ConfigFile LocalConfig;
        private static BaseUnityPlugin Mod;
        private static ServerConfiguration _instance;
        private static Logging Log;

        private const string NOT_CONFIGURED = "ServerConfiguration not initialized. Setup first.";

        private ServerConfiguration() { }

        public static ServerConfiguration Instance {
            get {
                if (_instance == null) {
                    _instance = new ServerConfiguration();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The plugin instance is kept because the broadcast coroutine has to be started on a
        /// MonoBehaviour.
        /// </summary>
        public void Setup(ConfigFile config, BaseUnityPlugin modInstance) {
            LocalConfig = config;
            Log = Logging.GetLogger();
            Log.Trace("ServerConfiguration Setup");
            // Save mod instance for use with coroutines.
            Mod = modInstance;
            // Mark ready to go.
            IsSetup = true;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        static class ZNet_OnNewConnection_Patch {
            /// <summary>
            /// On a client, this registers the receiver RPC on the new peer; on the server, it
            /// pushes the current values to that peer. Failures are logged as warnings and not
            /// rethrown.
            /// </summary>
            static void Postfix(ZNet __instance, ZNetPeer peer) {
                Log.Debug("ZNet OnNewConnection postfix");

                if (!__instance.IsServer()) {
                    // Client.
                    try {
                        Log.Debug("Client registered RPC_ClientConfigReceiver");
                        peer.m_rpc.Register<ZPackage>("ClientConfigReceiver."+GetPluginGuid(), RPC_ClientConfigReceiver);
                    } catch (Exception) {
                        Log.Warning("Failed to register RPC");
                    }
                } else {
                    // Server.
                    try {
                        SendConfigToClient(peer);
                    } catch (Exception) {
                        Log.Warning("Error sending server configuration to client");
                    }
                }
            }
        }

        /// <summary>
        /// Adding the GUID to the RPC name gives each plugin that uses this class its own distinct
        /// RPC name.
        /// </summary>
        public static string GetPluginGuid() {
            return Mod.Info.Metadata.GUID;
        }

        public static void RPC_ClientConfigReceiver(ZRpc zrpc, ZPackage package) {
            if (!IsSetup) {
                Logging.GetLogger().Error(NOT_CONFIGURED);
                return;
            }

            Log.Debug("ClientConfigReceiver");
            // The package is a flat run of string triples (section, name, value) with no count, so
            // reading goes on until the read position reaches the package size.
            while (package.GetPos() < package.Size()) {
                string section = package.ReadString();
                string name = package.ReadString();
                string value = package.ReadString();
                Log.Trace("Reading " + section + " " + name + " value "+ value + " from ZPackage");

                // Update server delegation.
                DelegatedConfigEntryBase foundCfg = ServerDelegatedEntries.Find(e => e.Name == name && e.Section == section);
                if (foundCfg == null) {
                    Log.Warning("Ignoring server value for non-delegated entry " + section + " " + name);
                    continue;
                }
                Log.Trace("Found DCEB on client and setting to server value " + value);
                // ServerValue is set before the local value. If the value changes and BepInEx
                // raises SettingChanged, the entry's handler then finds the new server value to
                // reapply.
                foundCfg.ServerValue = value;

                // Update local config file values from server.
                ConfigEntryBase entry = LocalConfig[section, name];
                if (entry != null) {
                    Log.Trace("Found local CEB and setting underlying config value " + value);
                    entry.SetSerializedValue(value);
                }
            }
        }

        /// <summary>
        /// Entries are written in registration order. The reader looks entries up by section and
        /// name, so the order does not matter to it.
        /// </summary>
        internal static void WriteConfigEntries(ZPackage zpkg) {
            foreach (DelegatedConfigEntryBase entry in ServerDelegatedEntries) {
                Log.Trace("Writing " + entry.Section + " " + entry.Name + " value " + entry.ServerValue + " to ZPackage");
                zpkg.Write(entry.Section);
                zpkg.Write(entry.Name);
                zpkg.Write(entry.ServerValue);
            }
        }

        internal static void SendConfigToClient(ZNetPeer peer) {
            if (!IsSetup) {
                Logging.GetLogger().Error(NOT_CONFIGURED);
                return;
            }

                Log.Debug("ServerSendConfigToClient");
                ZPackage zpkg = new ZPackage();
                WriteConfigEntries(zpkg);
                peer.m_rpc.Invoke("ClientConfigReceiver."+GetPluginGuid(), new object[] { zpkg });
        }

        /// <summary>
        /// Does nothing on a client or when no peers are connected. The package is built once and
        /// shared by every send.
        /// </summary>
        public void SendConfigToAllClients(object o, SettingChangedEventArgs e) {
            // This request may come before the server is set up.
            if (!IsSetup) {
                Logging.GetLogger().Error(NOT_CONFIGURED);
                return;
            }
            
            if (ZNet.instance != null) {
                if (ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() > 0) {
                    Log.Debug("SendConfigToAllClients");
                    ZPackage zpkg = new ZPackage();
                    WriteConfigEntries(zpkg);
                    Mod.StartCoroutine(_instance.Co_BroadcastConfig(zpkg));
                }
            }
        }

        /// <summary>
        /// Sends to one peer per frame, yielding after each, and skips the server's own peer. The
        /// peer list is taken once, so a peer that joins mid-broadcast gets its values from the
        /// connection patch instead.
        /// </summary>
        IEnumerator Co_BroadcastConfig(ZPackage zpkg) {
            Log.Debug("Co_BroadcastConfig");
            List<ZNetPeer> connectedPeers = ZNet.instance.GetConnectedPeers();
            foreach (ZNetPeer peer in connectedPeers) {
                if (peer != ZNet.instance.GetServerPeer()) {
                    peer.m_rpc.Invoke("ClientConfigReceiver." + GetPluginGuid(), new object[] { zpkg });
                }
                yield return null;
            }
        }
    }
}
