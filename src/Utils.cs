/*
 * Static helpers for plugin code. They clamp numbers, register and look up skill translations, and
 * find players, characters, peers, scene objects and prefabs. They also walk transform hierarchies
 * and copy field values between objects by reflection. The lookups scan the game's current
 * collections in order and return the first match, or null if there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace soldavex.ValheimMods {
    class Utils {
        // Bounds helper function.
        public static int Guardrails(int value, int lbound, int ubound) {
            // Clamps the value into [lbound, ubound]: Guardrails(15, 0, 10) returns 10 and
            // Guardrails(-3, 0, 10) returns 0.
            if (value < lbound) return lbound;
            else if (value > ubound) return ubound;
            else return value;
        }

        /// <summary>
        /// A NaN value fails both comparisons and is returned unchanged.
        /// </summary>
        public static float Guardrails(float value, float lbound, float ubound) {
            if (value < lbound) return lbound;
            else if (value > ubound) return ubound;
            else return value;
        }

        public static void SetTranslator(int id, string idText) {
            // AddWord is non-public, so it is reached by reflection. The word is stored under
            // "skill_" plus the id; for example, id 42 gives "skill_42".
            MethodInfo AddWord = typeof(Localization).GetMethod("AddWord", BindingFlags.Instance | BindingFlags.NonPublic);
            AddWord.Invoke(Localization.instance, new object[] { @"skill_" + id, idText });
        }

        public static string GetTranslated(int id) {
            Logging.GetLogger().Debug(String.Format("Got translation for id {0} to {1}", id, Localization.instance.Localize(@"skill_" + id)));
            // Localizes the "$skill_" token form of the key that SetTranslator adds.
            return Localization.instance.Localize(@"$skill_" + id);
        }

        public static Sprite GetPrefabIcon(string prefabName) {
            Sprite sp = null;
            // Returns null when no item prefab has this name or when the prefab has no ItemDrop.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab != null) {
                if (prefab.TryGetComponent<ItemDrop>(out ItemDrop itemDrop)) {
                    sp = itemDrop.m_itemData.GetIcon();
                }
            }
            return sp;
        }

        public static Player GetPlayerByZDOID(ZDOID zid) {
            foreach (var p in Player.GetAllPlayers()) {
                // The match uses ZDOID equality, not reference identity.
                if (p.GetZDOID().Equals(zid)) {
                    return p;
                }
            }
            return null;
        }

        public static Player GetPlayerByName(String name) {
            foreach (var p in Player.GetAllPlayers()) {
                // An exact, case-sensitive comparison against m_name.
                if (p.m_name == name) {
                    return p;
                }
            }
            return null;
        }

        public static Character GetCharacterByZDOID(String cid) {
            foreach (var c in Character.GetAllCharacters()) {
                // This overload compares string forms, so cid must be written exactly as
                // ZDOID.ToString() formats it.
                if (c.GetZDOID().ToString().Equals(cid)) {
                    return c;
                }
            }
            return null;
        }

        public static Character GetCharacterByZDOID(ZDOID cid) {
            foreach (var c in Character.GetAllCharacters()) {
                if (c.GetZDOID().Equals(cid)) {
                    return c;
                }
            }
            return null;
        }

        public static ZNetPeer GetPeerByRPC(ZRpc rpc) {
            foreach (var p in ZNet.instance.GetPeers()) {
                if (p.m_rpc == rpc) {
                    return p;
                }
            }
            return null;
        }

        public static List<GameObject> GetGameObjectsOfType(Type t) {
            List<GameObject> list = new List<GameObject>();
            // Each result is cast to Component, so t must be a Component type, or the cast throws.
            UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(t);
            foreach (var o in all) {
                list.Add(((Component)o).gameObject);
            }
            return list;
        }

        public static GameObject GetClosestGameObjectOfType(System.Type t, Vector3 point, float radius) {
            var list = GetGameObjectsOfTypeInRangeByDistance(t, point, radius);
            // Index 0 is the nearest object because the list is sorted by ascending distance. When
            // nothing is in range, the helper returns null, so this method returns null too.
            return list != null ? list[0] : null;
        }

        public static List<GameObject> GetGameObjectsOfTypeInRangeByDistance(System.Type t, Vector3 point, float radius) {
            var results = new List<KeyValuePair<GameObject, float>>();
            var list = GetGameObjectsOfTypeInRange(t, point, radius);
            if (list.Count > 0) {
                foreach (var o in list) {
                    results.Add(new KeyValuePair<GameObject, float>(o, Vector3.Distance(o.transform.position, point)));
                }
                // Objects at 7, 2 and 5 units come back in the order 2, 5, 7.
                results.Sort((pair1, pair2) => pair1.Value.CompareTo(pair2.Value));
                return results.ConvertAll(x => x.Key);
            }
            return null;
        }
        public static List<GameObject> GetGameObjectsOfTypeInRange(Type t, Vector3 point, float radius) {
            // The distance must be strictly below radius, so an object exactly at radius is left
            // out.
            return GetGameObjectsOfType(t).Where(x => Vector3.Distance(x.transform.position, point) < radius).ToList();
        }

        public static Transform FindChild(Transform aParent, string aName) {
            // Depth-first: each child is checked, then its whole subtree, before the next sibling.
            // A deep match under an earlier child therefore wins over a later direct child.
            // aParent's own name is never checked.
            foreach (Transform child in aParent) {
                if (child.name == aName) {
                    return child;
                }
                Transform found = FindChild(child, aName);
                if (found != null) {
                    return found;
                }
            }
            return null;
        }

        public static Transform FindParent(Transform go) {
            while (go.parent != null) go = go.parent;
            return go;
        }

        public static GameObject GetPrefab(string prefabName) {
            var log = Logging.GetLogger();
            // ObjectDB item prefabs are tried first, then ZNetScene. Null comes back if neither
            // has the prefab.
            GameObject findGo = ObjectDB.instance.GetItemPrefab(prefabName);
            if (findGo != null) {
                log.Debug("Found " + prefabName + " in ObjectDB");
            } else {
                findGo = ZNetScene.instance?.GetPrefab(prefabName);
                if (findGo != null) {
                    log.Debug("Found " + prefabName + " in Scene");
                }
            }
            return findGo;
        }

        public static bool CopyComponentToGameObject(Component original, ref GameObject destination) {
            var log = Logging.GetLogger();
            Type ogt = original.GetType();
            log.Debug($"Original Type is {ogt}");
            log.Debug("Destination GameObject " + destination?.name);
            // An existing component of the same type is reused, so the copy overwrites it instead
            // of adding a second one.
            Component copy = destination.GetComponent(ogt);
            if (copy == null) copy = destination.AddComponent(ogt);
            if (copy == null) {
                log.Debug("Destination component is null");
                return false;
            }

            // Fields are copied by assignment, so reference-type fields end up shared with the
            // original. Properties are not copied.
            FieldInfo[] fields = ogt.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            foreach (var field in fields) {
                field.SetValue(copy, field.GetValue(original));
            }
            return true;
        }

        public static bool CopyObject(object original, object target) {
            var log = Logging.GetLogger();
            Type ogt = original.GetType();
            Type tgt = target.GetType();
            if (ogt == null) {
                log.Warning("Copy Object: Source object is null");
                return false;
            }
            if (tgt == null) {
                log.Warning("Copy Object: Destination object is null");
                return false;
            }
            // Only exactly equal runtime types are accepted; a derived type is rejected.
            if (tgt != ogt) {
                log.Warning("Copy Object: Source and destination components are different types");
                return false;
            }
            FieldInfo[] fields = ogt.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            foreach (var field in fields) {
                field.SetValue(target, field.GetValue(original));
            }
            return true;
        }
    }
}
