/*
 * Dumps runtime objects to the Unity log for inspection. ObjectInspector reflects over every
 * property and field of an object's runtime type, public or not, instance or static. Fields go
 * through FieldPrinter, which expands item data, transforms and effect lists. The GameObject,
 * component and method inspectors build on this, and the last helpers list the local player's
 * inventory, registered prefabs and current characters. An exception while reading one member is
 * caught and logged for that member, and the dump goes on.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace soldavex.ValheimMods {
    class DebugUtils {
        public static void ObjectInspector(object o) {
            if (o == null) {
                Debug.Log("Object is null");
                return;
            }

            BindingFlags bindFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic;

            Type typ = o.GetType();
            Debug.Log(o.ToString() + " Type " + typ.Name);

            // Reading a property runs its getter. Indexed properties throw because no index is
            // passed, so they land in the catch below.
            var props = typ.GetProperties(bindFlags);
            foreach (var prop in props) {
                try {
                    Debug.Log(String.Format("{0}.{1} = {2}", typ.Name, prop.Name, prop.GetValue(o)));
                } catch (Exception) {
                    Debug.Log("Exception accessing " + typ.Name + "." + prop.Name);
                }
            }

            var fields = typ.GetFields(bindFlags);
            foreach (FieldInfo field in fields) {
                FieldPrinter(o, typ, field);
            }
        }

        /// <summary>
        /// Logs one line per method as return type, name and parameters, e.g. "System.Void
        /// SetHealth (System.Single health)". Inherited public and protected methods and property
        /// accessors are listed too.
        /// </summary>
        public static void MethodInspector(object o) {
            if (o == null) {
                Debug.Log("Object is null");
                return;
            }

            BindingFlags bindFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic;

            Type typ = o.GetType();
            Debug.Log(o.ToString() + " Type " + typ.Name);
            var methods = typ.GetMethods(bindFlags);
            foreach (MethodInfo method in methods) {
                var paramPrint = string.Join(", ", method.GetParameters().Select(x => x.ParameterType?.ToString() + " " + x.Name).ToArray());
                Debug.Log(String.Format("{0} {1} ({2})", method.ReturnType, method.Name, paramPrint));
            }
        }

        /// <summary>
        /// Dumps the item and then its m_shared object, as two separate blocks.
        /// </summary>
        private static void ItemDataInspector(ItemDrop.ItemData item) {
            ObjectInspector(item);
            ObjectInspector(item.m_shared);
        }

        /// <summary>
        /// The three special types are matched by exact FieldType, so a field declared as a base or
        /// derived type gets the plain line. A null special field is printed with a "[null]"
        /// marker.
        /// </summary>
        private static void FieldPrinter(object o, Type t, FieldInfo field) {
            try {
                if (field.FieldType == typeof(ItemDrop.ItemData)) {
                    ItemDrop.ItemData item = (ItemDrop.ItemData)field.GetValue(o);
                    if (item != null) {
                        ItemDataInspector(item);
                    } else Debug.Log(String.Format("{0}.{1} = {2} [null]", t.Name, field.Name, field.GetValue(o)));
                } else if (field.FieldType == typeof(Transform)) {
                    Transform tran = (Transform)field.GetValue(o);
                    if (tran != null) {
                        // Only the parent's name is logged. A transform without a parent throws
                        // here, and the catch below reports it.
                        Debug.Log("\tTransform.parent = " + tran.parent.name);
                    } else Debug.Log(String.Format("{0}.{1} = {2} [null]", t.Name, field.Name, field.GetValue(o)));
                } else if (field.FieldType == typeof(EffectList)) {
                    EffectList effects = (EffectList)field.GetValue(o);
                    if (effects != null) {
                        Debug.Log(String.Format("{0}.{1} = {2}:", t.Name, field.Name, field.GetValue(o)));
                        // Each effect prefab name goes on its own tab-indented line under the
                        // field line.
                        foreach (var e in effects.m_effectPrefabs) {
                            Debug.Log("\tEffectData.m_prefab = " + e.m_prefab.name);
                        }
                    } else {
                        Debug.Log(String.Format("{0}.{1} = {2} [null]", t.Name, field.Name, field.GetValue(o)));
                    }
                }
                else {
                    Debug.Log(String.Format("{0}.{1} = {2}", t.Name, field.Name, field.GetValue(o)));
                }
            } catch (Exception) {
                Debug.Log("Exception accessing " + t?.Name + "." + field?.Name);
            }
        }

        public static void GameObjectInspector(GameObject go) {
            Debug.Log("\n\nInspecting GameObject " + go.name);
            ObjectInspector(go);

            // GetComponentsInChildren includes the GameObject's own components as well as those of
            // its active descendants.
            Component[] comp = go.GetComponentsInChildren<Component>();
            foreach (var c in comp) {
                Debug.Log("\n\nInspecting Component " + c?.name + " with parent " + c?.transform?.parent?.name);
                ObjectInspector(c);
            }
        }

        public static void ComponentInspector(Component c) {
            Debug.Log("\n\nInspecting Component " + c.name);
            ObjectInspector(c);
        }

        public static void EffectsInspector(EffectList e) {
            var prefabs = e.m_effectPrefabs;
            Debug.Log(String.Format("Effect list has effects {0} count {1}", e.HasEffects(), prefabs.Length));
            foreach (EffectList.EffectData eff in prefabs) {
                Debug.Log(String.Format("Effect Data {0} prefab name {1} prefab GameObject name {2}",
                    eff, eff.m_prefab.name, eff.m_prefab.gameObject.name));
            }
        }

        /// <summary>
        /// Requires a local player. Only each item's shared name is printed.
        /// </summary>
        public static void PrintInventory() {
            Player player = Player.m_localPlayer;
            Inventory player_inventory = player.GetInventory();
            var items = player_inventory.GetAllItems();
            foreach (var item in items) {
                Debug.Log(item.m_shared.m_name);
            }
        }
        
        public static void PrintAllObjects() {
            // Lists the prefabs registered with ZNetScene, not the instances placed in the world.
            ZNetScene.instance.m_prefabs.ForEach(x => { Debug.Log("GameObject " + x.name); });
        }

        public static void PrintAllCharacters() {
            Character.GetAllCharacters().ForEach(x => { Debug.Log("Character " + x.name); });
        }
    }
}
