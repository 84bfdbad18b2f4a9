/*
 * Exercises ShareCode against the built-in presets: each preset must encode and decode back to the
 * same design, the first preset's code is pinned to a fixed string, a rotated design gets a longer
 * code, and a one-character typo is rejected while lowercase, space-separated input still decodes.
 */
using DeadCenter.Core;
using Xunit;

namespace DeadCenter.Tests
{
    public class ShareCodeTests
    {
        [Fact]
        public void PresetsRoundTripAndClassicGreenKeepsItsCode()
        {
            string classic = ShareCode.Encode(Presets.All[0]);
            // This literal is pinned, so any change to how the first preset encodes makes this
            // test fail.
            Assert.Equal("DC-H4X5SHV-CGMP47R-7WS2MPV-3SE97EG", classic);
            foreach (var p in Presets.All)
            {
                Assert.True(ShareCode.TryDecode(ShareCode.Encode(p), out var back));
                Assert.True(back.SameDesignAs(p), p.Name);
            }
        }

        [Fact]
        public void RotatedDesignGetsALongerCodeThatRoundTrips()
        {
            var turned = Presets.All[0].Clone();
            turned.Rotation = 45;
            string code = ShareCode.Encode(turned);
            Assert.True(code.Length > ShareCode.Encode(Presets.All[0]).Length);
            Assert.True(ShareCode.TryDecode(code, out var back));
            Assert.Equal(45, back.Rotation);
            Assert.True(back.SameDesignAs(turned));
        }

        [Fact]
        public void TypoIsRejectedButLowercaseWithSpacesIsRead()
        {
            string code = ShareCode.Encode(Presets.All[0]);
            // Replaces the last character with "0", or with "1" when it already ends in "0", so
            // the typo always differs from the valid code.
            string typo = code.Substring(0, code.Length - 1) + (code.EndsWith("0") ? "1" : "0");
            Assert.False(ShareCode.TryDecode(typo, out var none));
            // A rejected code must also leave the out value null.
            Assert.Null(none);

            Assert.True(ShareCode.TryDecode(code.ToLowerInvariant().Replace("-", " "), out var back));
            Assert.True(back.SameDesignAs(Presets.All[0]));
        }
    }
}
