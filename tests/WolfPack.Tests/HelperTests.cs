/*
 * Runs the debug inspectors and the lookup helpers against a spawned test world. One test passes
 * an object with a throwing getter, plus game objects, to the inspectors and checks the printed
 * text. The other spawns a player and wolves, then checks lookups by id, name, type and distance,
 * along with prefab resolution, translation, clamping and component copying.
 */
using System;
using System.Linq;
using soldavex.ValheimMods;
using UnityEngine;
using Xunit;

namespace WolfPack.Tests {
    public class DebugUtilsTests : GameTest {
        /// <summary>
        /// Broken throws between two working getters, so the inspector has to catch per member: the
        /// test expects an exception line for Broken and still the value of After.
        /// </summary>
        private class Faulty {
            public int Before => 1;
            public int Broken => throw new InvalidOperationException();
            public int After => 2;
        }

        [Fact]
        public void DumpsReportAThrowingMemberAndGoOn() {
            // The result of this first Printed call is thrown away, so the assertions below only
            // see text printed after it.
            Printed();
            DebugUtils.ObjectInspector(new Faulty());
            string printed = Printed();
            Assert.Contains("Exception accessing Faulty.Broken", printed);
            Assert.Contains("Faulty.After = 2", printed);

            // The horn is registered as an ObjectDB item and as a scene prefab, and a $item_horn
            // entry goes into the local inventory, so each printer below has something named to
            // print.
            Character wolf = World.Spawn("Wolf", new Vector3(1, 0, 0), 0, true, "");
            GameObject horn = new GameObject("Horn");
            ObjectDB.instance.m_items.Add(horn);
            ZNetScene.instance.m_prefabs.Add(horn);
            Player.m_localPlayer.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_shared = { m_name = "$item_horn" } });
            DebugUtils.GameObjectInspector(wolf.gameObject);
            DebugUtils.ComponentInspector(wolf);
            DebugUtils.EffectsInspector(new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = horn } } });
            DebugUtils.PrintInventory();
            DebugUtils.PrintAllObjects();
            DebugUtils.PrintAllCharacters();
            printed = Printed();
            foreach (string line in new[] { "Inspecting Component Wolf(Clone)", "Character.m_name = $enemy_wolf", "Effect list has effects True count 1",
                "$item_horn", "GameObject Horn", "Character Wolf(Clone)" })
                Assert.Contains(line, printed);
        }
    }

    public class UtilsTests : GameTest {
        [Fact]
        public void LookupsFindPlayersCharactersObjectsPrefabsAndWords() {
            Player bob = World.Join("Bob", new Vector3(9, 0, 0));
            Character near = World.Spawn("Wolf", new Vector3(2, 0, 0), 0, true, ""), far = World.Spawn("Wolf", new Vector3(6, 0, 0), 0, true, "");
            Assert.Equal(bob, Utils.GetPlayerByZDOID(bob.GetZDOID()));
            Assert.Equal(bob, Utils.GetPlayerByName("Bob"));
            Assert.Equal(far, Utils.GetCharacterByZDOID(far.GetZDOID()));
            Assert.Equal(far, Utils.GetCharacterByZDOID(far.GetZDOID().ToString()));
            // The wolves at x=2 and x=6 are within 8 of the origin and come back nearest first.
            Assert.Equal(new[] { near.gameObject, far.gameObject },
                Utils.GetGameObjectsOfTypeInRangeByDistance(typeof(MonsterAI), new Vector3(), 8));
            // From x=7 the wolf at x=6 is 1 away and the one at x=2 is 5 away, so the far wolf
            // wins; from x=50 nothing is within 8, so the result is null.
            Assert.Equal(far.gameObject, Utils.GetClosestGameObjectOfType(typeof(MonsterAI), new Vector3(7, 0, 0), 8));
            Assert.Null(Utils.GetClosestGameObjectOfType(typeof(MonsterAI), new Vector3(50, 0, 0), 8));

            // Two objects are named Horn, and the ObjectDB one is expected back, so items are
            // searched before scene prefabs; Wolf exists only among scene prefabs and is still
            // found.
            GameObject item = new GameObject("Horn"), scenePrefab = new GameObject("Horn"), wolfPrefab = new GameObject("Wolf");
            ObjectDB.instance.m_items.Add(item);
            ZNetScene.instance.m_prefabs.AddRange(new[] { scenePrefab, wolfPrefab });
            Assert.Equal(item, Utils.GetPrefab("Horn"));
            Assert.Equal(wolfPrefab, Utils.GetPrefab("Wolf"));

            Utils.SetTranslator(7, "Howling");
            Assert.Equal("Howling", Utils.GetTranslated(7));
            // Guardrails clamps into 1..150: -3 gives 1, 200 gives 150, and 50 passes through
            // unchanged.
            Assert.Equal((1, 150, 50), (Utils.Guardrails(-3, 1, 150), Utils.Guardrails(200, 1, 150), Utils.Guardrails(50, 1, 150)));

            MonsterAI ai = (MonsterAI)near.gameObject.GetComponent(typeof(MonsterAI));
            ai.m_randomMoveRange = 7;
            GameObject copy = new GameObject("Copy");
            // The copy carries field values over, checked through m_randomMoveRange set to 7 just
            // before.
            Assert.True(Utils.CopyComponentToGameObject(ai, ref copy));
            Assert.Equal(7f, ((MonsterAI)copy.GetComponent(typeof(MonsterAI))).m_randomMoveRange);
        }
    }
}
