/*
 * Decides whether a game character matches a configured name pattern. Config parses the pattern
 * once into a match mode and the text to compare. Match then normalises three names of a character
 * and succeeds if any one of them fits. Both methods share one instance, so Config must run before
 * Match, and Name, HoverName and PrefabName keep the names from the most recent Match call.
 */
using System;
using System.Collections.Generic;

namespace soldavex.ValheimMods {
    class CreatureMatcher {
        private static CreatureMatcher _instance;
        private CreatureMatcher() { }
        public static CreatureMatcher Instance { 
            get {
                if (_instance == null) _instance = new CreatureMatcher();
                return _instance;
            } 
        }

        public int MatchType { get; private set; }
        public string Matching { get; private set; }
        public string Name { get; private set; }
        public string HoverName { get; private set; }
        public string PrefabName { get; private set; }
        private string namePrefix = "$enemy_";
        private string prefabSuffix = "(clone)";

        /// <summary>
        /// The mode depends on where the asterisks sit: "wolf" gives 1 (equals), "*wolf" gives 2
        /// (ends with), "*" gives 3 (everything), "wolf*" gives 4 (starts with) and "*wolf*" gives
        /// 5 (contains). "**" fails the length test for contains and becomes an ends-with match on
        /// "*".
        /// </summary>
        public void Config(string matchName) {
            MatchType = 1;
            Matching = matchName;
            // First see if we're trying to match everything.
            if (matchName.Equals("*")) {
                MatchType = 3;
            // See if we're trying to do a substring match.
            } else if (matchName.StartsWith("*") && matchName.EndsWith("*") && matchName.Length > 2) {
                // For "*wolf*" (length 6), Substring(1) gives "wolf*", and taking its first 4
                // characters leaves "wolf".
                Matching = matchName.Substring(1).Substring(0, matchName.Length - 2);
                MatchType = 5;
           // See if we're trying to do a suffix match.
            } else if (matchName.StartsWith("*") && matchName.Length > 1) {
                Matching = matchName.Substring(1);
                MatchType = 2;
            // See if we're trying to do a prefix match.
            } else if (matchName.EndsWith("*") && matchName.Length > 1) {
                Matching = matchName.Substring(0, matchName.Length - 1);
                MatchType = 4;
            }
            // If none of those match, we default to 1 and equality check.
        }
        public bool Match(Character aCharacter) {
            // Pre-process name instances.
            Name = aCharacter.m_name.ToLower();
            HoverName = aCharacter.GetHoverName().ToLower();
            PrefabName = aCharacter.gameObject.name.ToLower();
            // The names are lowercased before trimming, so "$enemy_Greydwarf" and
            // "Greydwarf(Clone)" both end up as "greydwarf".
            if (Name.StartsWith(namePrefix)) Name = Name.Substring(namePrefix.Length);
            if (PrefabName.EndsWith(prefabSuffix)) PrefabName = PrefabName.Substring(0, (PrefabName.Length - prefabSuffix.Length));

            List<String> nameList = new List<String>() { Name, HoverName, PrefabName };
            bool isMatch = false;
            // If Config was never called, MatchType is still 0 and the default case matches
            // nothing.
            switch (MatchType) {
                case 1:
                    isMatch = nameList.Exists(n => n.Equals(Matching)); break;
                case 2:
                    isMatch = nameList.Exists(n => n.EndsWith(Matching)); break;
                case 3:
                    isMatch = true; break;
                case 4:
                    isMatch = nameList.Exists(n => n.StartsWith(Matching)); break;
                case 5:
                    isMatch = nameList.Exists(n => n.Contains(Matching)); break;
                default:
                    isMatch = false; break;
            }
            return isMatch;
        }
    }
}
