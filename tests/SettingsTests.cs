/*
 * Checks AppSettings.Normalize and JsonFile against a sandboxed settings folder. The Normalize
 * tests cover the old HideOnAim flag, ids for copied designs, the aim action when its design is
 * deleted, and the dot-only aim design. The JsonFile tests cover a save and load round trip and a
 * truncated file. Designs are built from Presets.All by index, so the assertions depend on the
 * order of that list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeadCenter.Core;
using Xunit;

namespace DeadCenter.Tests
{
    public class SettingsTests
    {
        public SettingsTests() { Sandbox.Use(); }

        [Fact]
        public void OldHideOnAimBecomesAnAimAction()
        {
            // The old flag maps true to "hide" and false to "none".
            var on = new AppSettings { HideOnAim = true };
            var off = new AppSettings { HideOnAim = false };
            on.Normalize();
            off.Normalize();
            Assert.Equal("hide", on.AimAction);
            Assert.Equal("none", off.AimAction);
        }

        [Fact]
        public void CopiedDesignGetsItsOwnIdAndTheFirstKeepsIts()
        {
            var s = new AppSettings { Mine = new List<Crosshair> { Presets.All[0].Clone(), Presets.All[1].Clone() } };
            s.Normalize();
            string first = s.Mine[0].Id;
            // A clone of the first design is appended; after Normalize all three ids must differ,
            // and index 0 must keep the id it had.
            s.Mine.Add(s.Mine[0].Clone());
            s.Normalize();
            Assert.Equal(3, s.Mine.Select(c => c.Id).Distinct().Count());
            Assert.Equal(first, s.Mine[0].Id);
        }

        [Fact]
        public void ShowingADeletedDesignFallsBackToHide()
        {
            var s = new AppSettings { Mine = new List<Crosshair> { Presets.All[0].Clone(), Presets.All[6].Clone() } };
            s.Normalize();
            s.AimAction = "show";
            s.AimCrosshair = s.Mine[1].Id;
            s.Normalize();
            Assert.Equal("show", s.AimAction);
            // Index 6 of Presets.All is the design named "Big Cross".
            Assert.Equal("Big Cross", s.AimDesign().Name);

            // With the aimed design gone, Normalize turns "show" into "hide" and AimDesign gives
            // null.
            s.Mine.RemoveAt(1);
            s.Normalize();
            Assert.Equal("hide", s.AimAction);
            Assert.Null(s.AimDesign());
        }

        [Fact]
        public void DotWhileAimingKeepsOnlyADotOfAtLeastTwoPixels()
        {
            var s = new AppSettings { Mine = new List<Crosshair> { Presets.All[11].Clone() }, AimAction = "dot" };   // Neon Pink: lines and a 1px dot
            s.Normalize();
            // In dot mode the aim design drops lines and circle, keeps only the dot, raises it to
            // at least 2 pixels, and takes the active design's colour.
            var d = s.AimDesign();
            Assert.False(d.Lines);
            Assert.False(d.Circle);
            Assert.True(d.Dot);
            Assert.Equal(2, d.DotSize);
            Assert.Equal(s.Current.Color, d.Color);
        }

        [Fact]
        public void SettingsFileSavesAndLoadsBack()
        {
            // Values that differ from the defaults, plus a rotation of 30 on the first design, so
            // the load can't pass by falling back to defaults.
            var s = new AppSettings { Mine = new List<Crosshair> { Presets.All[3].Clone(), Presets.All[7].Clone() }, Active = 1, OffsetX = -12, ToggleKey = "F6", ToggleMods = "CTRL SHIFT", AimButton = "back" };
            s.Mine[0].Rotation = 30;
            s.Normalize();
            JsonFile.Save("roundtrip.json", s);

            var back = JsonFile.Load<AppSettings>("roundtrip.json");
            Assert.Equal(2, back.Mine.Count);
            // SameDesignAs compares the designs; the second design's Id is compared on its own
            // below.
            Assert.True(back.Mine[0].SameDesignAs(s.Mine[0]));
            Assert.Equal(s.Mine[1].Id, back.Mine[1].Id);
            Assert.Equal((1, -12, "F6", "CTRL SHIFT", "back"), (back.Active, back.OffsetX, back.ToggleKey, back.ToggleMods, back.AimButton));
        }

        [Fact]
        public void CorruptSettingsFileGivesDefaults()
        {
            Directory.CreateDirectory(Paths.Folder);
            // Truncated JSON; Load must give default settings, with no designs and F8 as the show
            // and hide key, instead of throwing.
            File.WriteAllText(Path.Combine(Paths.Folder, "corrupt.json"), "{ \"Mine\": [ {");
            var s = JsonFile.Load<AppSettings>("corrupt.json");
            Assert.Empty(s.Mine);
            Assert.Equal("F8", s.ToggleKey);
        }
    }
}
