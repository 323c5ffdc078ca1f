using BepInEx.Configuration;
using System;
using UnityEngine;

namespace soldavex.ValheimMods {
    /// <summary>
    /// Wraps a BepInEx config entry so its change events can be routed through the host: on a
    /// client the host's serialized value wins, on the host every change is broadcast to connected
    /// players.
    /// </summary>
    public class DelegatedConfigEntry<T> : DelegatedConfigEntryBase {
        private ConfigEntry<T> _entry;
        public ConfigEntry<T> ConfigEntry { 
            get => _entry; 
            set {
                _entry = value;
                // rootHandler is built in the constructor, so the entry must be assigned after
                // construction for the handler to attach; assigning the same entry twice
                // subscribes the handler twice.
                if (_entry != null && rootHandler != null) _entry.SettingChanged += rootHandler;
                // Cache some values here so we don't have to dig them out each time.
                this.Name = _entry.Definition.Key;
                this.Section = _entry.Definition.Section;
                // ServerValue starts as the local file value and is only replaced when the host
                // sends its own.
                this.ServerValue = _entry.GetSerializedValue();
                Log.Trace("Set " + this.Section + " " + this.Name + " to serialized value " + this.ServerValue);
            }
        }

        private System.EventHandler rootHandler = null;
        private Action<object, System.EventArgs> clientDelegate;

        public T Value {
            get { return _entry.Value; }
            set {
                _entry.Value = value;
            }
        }

        private Logging Log;

        public DelegatedConfigEntry(bool useServerDelegate = false) : this(null, useServerDelegate) {}

        /// <summary>
        /// With useServerDelegate the entry is registered for sharing and clientDelegate runs
        /// inside ServerDelegate; otherwise clientDelegate alone becomes the handler, and with
        /// neither rootHandler stays null.
        /// </summary>
        public DelegatedConfigEntry(Action<object, System.EventArgs> delegateHandler, bool useServerDelegate = false) {
            Log = Logging.GetLogger();
            Log.Trace("DelegatedConfigEntry");
            if (delegateHandler != null) clientDelegate = delegateHandler;
            if (useServerDelegate) {
                Log.Trace("Configuring server delegate");
                rootHandler = (object s, System.EventArgs e) => ServerDelegate(s, e);
                ServerConfiguration.ServerDelegatedEntries.Add(this);
            } else if (clientDelegate != null) rootHandler = (object s, System.EventArgs e) => { clientDelegate(s, e); };
        }

        // Send server value to all on server; send local value to server on client.
        private void ServerDelegate(object sender, System.EventArgs args) {
            // The handler is removed before SetSerializedValue below, because that call raises
            // SettingChanged again and would otherwise recurse.
            Logging.GetLogger().Trace("ServerDelegate");
            // Disable the handler temporarily.
            _entry.SettingChanged -= rootHandler;
            // Is this the server?
            bool? isServer = ZNet.instance?.IsServer();
            // A null result means no network is running yet; then the value is neither replaced
            // nor sent, but the local delegate still runs.
            if (isServer == false) {
                // No. We're a client. The server should have told us its value. Use that.
                // This is crufty, but we have to convert it to a serialized value and tell BepInEx
                // to set it, because otherwise we'd override the local value in the configuration file.
                if (ServerValue != null) this._entry.SetSerializedValue(ServerValue);
            } else if (isServer == true) {
                // Yes. We're the server. Save our value and send it along.
                this.ServerValue = _entry.GetSerializedValue();
                // The cast holds because this method is only subscribed to SettingChanged, which
                // BepInEx raises with SettingChangedEventArgs.
                ServerConfiguration.Instance.SendConfigToAllClients(sender, (SettingChangedEventArgs) args);
            }
            // Run any local delegate regardless.
            if (clientDelegate != null) clientDelegate(sender, args);
            _entry.SettingChanged += rootHandler;
        }
    



        // Allow enabling/disabling.
        public void EnableHandler(bool setActive) {
            // Enabling while already enabled adds a second subscription, so calls must alternate.
            if (setActive) _entry.SettingChanged += rootHandler;
            else _entry.SettingChanged -= rootHandler;
        }

        // Input utilities
        // We don't require any attributes on the config entries because it's too much bookkeeping.
        // However, the lack of attributes means that keyboard entries might not be the right type.
        // We must verify the parent type of the value to make sure we're getting a keyboard shortcut.
        public bool IsKeyPressed() {
            KeyboardShortcut kb;
            // Entries are untyped here, so a non-shortcut entry logs an error and reads as not
            // pressed.
            if (ConfigEntry is ConfigEntry<KeyboardShortcut> kbc) { 
                kb = kbc.Value;
            } else {
                Log.Error("Keyboard read attempted on non-KeyboardShortcut config.");
                return false;
            }
            // Modifiers need only be held; just the main key must go down this frame, so the
            // shortcut fires once per press.
            foreach (KeyCode k in kb.Modifiers) {
                if (!Input.GetKey(k)) return false;
            }
            if (!Input.GetKeyDown(kb.MainKey)) return false;
            return true;
        }

        /// <summary>
        /// True on every frame while modifiers and main key are all held.
        /// </summary>
        public bool IsKeyDown() {
            KeyboardShortcut kb;
            if (ConfigEntry is ConfigEntry<KeyboardShortcut> kbc) { 
                kb = kbc.Value;
            } else {
                Log.Error("Keyboard read attempted on non-KeyboardShortcut config.");
                return false;
            }
            foreach (KeyCode k in kb.Modifiers) {
                if (!Input.GetKey(k)) return false;
            }
            if (!Input.GetKey(kb.MainKey)) return false;
            return true;
        }

        public bool IsKeyReleased() {
            KeyboardShortcut kb;
            if (ConfigEntry is ConfigEntry<KeyboardShortcut> kbc) { 
                kb = kbc.Value;
            } else {
                Log.Error("Keyboard read attempted on non-KeyboardShortcut config.");
                return false;
            }
            // Modifiers need only be held; just the main key must go up this frame.
            foreach (KeyCode k in kb.Modifiers) {
                if (!Input.GetKey(k)) return false;
            }
            if (!Input.GetKeyUp(kb.MainKey)) return false;
            return true;
        }
    }
}
