/*
 * Checks which creatures count for a call, what label the messages use, and how settings and
 * logging behave. It covers name patterns tried against three names, plural labels, the minimum
 * creature level and the blocking of keys while chat has focus. It also covers how console values
 * are clamped and parsed, and the logger's level filter.
 */
using soldavex.ValheimMods;
using UnityEngine;
using Xunit;
using Plugin = soldavex.ValheimMods.WolfPack;

namespace WolfPack.Tests {
    public class RuleTests : GameTest {
        [Theory]
        [InlineData("greydwarf", true)]     // m_name without "$enemy_"
        [InlineData("elder shaman", true)]  // hover name
        [InlineData("greyling", true)]      // object name without "(clone)"
        [InlineData("greyling(clone)", false)]
        [InlineData("$enemy_greydwarf", false)]
        [InlineData("*shaman", true)]
        [InlineData("*ling", true)]
        [InlineData("*grey", false)]
        [InlineData("elder*", true)]
        [InlineData("dwarf*", false)]
        [InlineData("*dwar*", true)]
        [InlineData("*wolf*", false)]
        [InlineData("*", true)]
        public void MatcherTriesEachPatternKindOnTheThreeNames(string pattern, bool matches) {
            // The three names compared are greyling from the object name without (clone), elder
            // shaman from the hover name, and greydwarf from m_name without $enemy_. A * at the
            // front means ends-with, at the end starts-with, and at both ends contains, so *grey
            // fails because no name ends in grey.
            Character c = World.Spawn("Greyling", new Vector3(), 0, true, "Elder Shaman");
            c.m_name = "$enemy_greydwarf";
            CreatureMatcher.Instance.Config(pattern);
            Assert.Equal(matches, CreatureMatcher.Instance.Match(c));
        }

        [Theory]
        [InlineData("wolf", "Wolves")]
        [InlineData("lox", "Loxes")]
        [InlineData("boar", "Boars")]
        [InlineData("*boar*", "Boars")]
        [InlineData("*", "Creatures")]
        public void PluralizerNamesTheKind(string singular, string plural) {
            // Wildcards are dropped from the label, lox takes es, wolf becomes Wolves, and a bare
            // * gives Creatures.
            Assert.Equal(plural, WolfUtils.Pluralizer(singular));
        }

        [Fact]
        public void MinimumLevelCountsStarsNotLevels() {
            // With minimumcreaturelevel=1 the wolf spawned at level 0 stays put and the one
            // spawned at level 1 follows.
            Character noStar = World.Spawn("Wolf", new Vector3(1, 0, 0), 0, true, ""), oneStar = World.Spawn("Wolf", new Vector3(2, 0, 0), 1, true, "");
            Type("wolfpack minimumcreaturelevel=1");
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Equal(("", "Player"), (Follows(noStar), Follows(oneStar)));
        }

        [Fact]
        public void KeysAreIgnoredWhileAUiHasFocus() {
            Character pet = World.Spawn("Wolf", new Vector3(1, 0, 0), 0, true, "");
            // While chat has focus the chord does nothing; once focus clears, the same press
            // works.
            Chat.instance.m_hasFocus = true;
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Equal("", Follows(pet));
            Chat.instance.m_hasFocus = false;
            Press(KeyCode.LeftAlt, KeyCode.T);
            Assert.Equal("Player", Follows(pet));
        }

        [Fact]
        public void ConsoleClampsNumbersAndReadsOnlyTrueAsTrue() {
            // Numbers clamp to their bounds: 500 becomes 150, -1 becomes 0, 11 becomes 10, 21
            // becomes 20 and 0 becomes 1. yes is not true, so the wheel turns off, and an unknown
            // notification value leaves Center.
            foreach (string line in new[] { "detectionrange=500", "minimumcreaturelevel=-1", "mousewheellatency=11", "strictobedience=21",
                "loglevel=0", "usemousewheel=yes", "notifications=bottom" })
                Type("wolfpack " + line);
            Assert.Equal((150, 0, 10, 20, 1), (Plugin.detectionRange.Value, Plugin.minimumCreatureLevel.Value, Plugin.scrollDelay.Value,
                Plugin.strictObedience.Value, Plugin.debugLevel.Value));
            Assert.Equal((false, "Center"), (Plugin.useMouseWheel.Value, Plugin.notifications.Value));
        }

        [Fact]
        public void LoggingPrintsUpToItsLevelAndErrorsAsWarnings() {
            Logging log = Logging.GetLogger();
            log.LogLevel = Logging.WARNING;
            Printed();
            log.Info("info");
            log.Warning("warn");
            log.Error("err");
            log.Critical(new System.Exception("crit"));
            // At WARNING, info is dropped and the error prints with a Warning tag; critical prints
            // its message plus a second Error line with empty text.
            Assert.Equal("[Warning] WolfPack: warn\n[Warning] WolfPack: err\n[Error] WolfPack: crit\n[Error] \n", Printed().Replace("\r", ""));
        }
    }
}
