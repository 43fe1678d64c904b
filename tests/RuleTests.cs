/*
 * Unit tests of the plug-in's pure rules, run without a game: CentreRules pixel mapping,
 * visibility and band distance, Compatibility.Check over pipe-separated descriptors,
 * CompatibilityWarning's show-once and preview gating, and PlacementRequest's guarded completion.
 * Each case gives inputs and the exact expected output, including the boundary and failure inputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EpicLoot;
using Xunit;

namespace ValheimEpicLootNoFogDestinations.Tests
{
    public sealed class RuleTests
    {
        [Fact]
        public void PixelCentreScalesAfterIntegerDivisionAndRefusesWhatIsOffTheMap()
        {
            float x, z;
            // Index 5 in a size-4 map is column 1, row 1. (1 − 4 / 2) × 2 gives −2 for both
            // coordinates.
            CentreRules.PixelCentre(5, 4, 2f, out x, out z);
            Assert.Equal(new[] { -2f, -2f }, new[] { x, z });
            // 50000 * 50000 overflows int; the index is still on the map.
            CentreRules.PixelCentre(2000000000, 50000, 1f, out x, out z);
            // Index 2000000000 in a size-50000 map is column 0, row 40000. Subtracting the integer
            // half of 25000 gives (−25000, 15000).
            Assert.Equal(new[] { -25000f, 15000f }, new[] { x, z });
            // Rejected inputs: index 16, one past the last of 4 × 4; a negative index; size 0; and
            // a pixel size that is zero, NaN or infinite.
            foreach (object[] bad in new[] { new object[] { 16, 4, 2f }, new object[] { -1, 4, 2f }, new object[] { 0, 0, 2f }, new object[] { 0, 4, 0f }, new object[] { 0, 4, float.NaN }, new object[] { 0, 4, float.PositiveInfinity } })
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => CentreRules.PixelCentre((int)bad[0], (int)bad[1], (float)bad[2], out x, out z));
            }
        }

        [Fact]
        public void VisibleNeedsEitherBitAndAnIndexInsideBothArrays()
        {
            BitArray own = new BitArray(new[] { false, true, false, true });
            BitArray shared = new BitArray(new[] { true, false, false });
            // Index 0 is set only in the shared array, and index 1 only in the player's own array,
            // so either bit is enough.
            Assert.True(CentreRules.Visible(own, shared, 0));
            Assert.True(CentreRules.Visible(own, shared, 1));
            Assert.False(CentreRules.Visible(own, shared, 2));
            // Index 3 is set in the player's own array but lies beyond the three-bit shared array,
            // so it is not visible.
            Assert.False(CentreRules.Visible(own, shared, 3));
            Assert.False(CentreRules.Visible(own, shared, -1));
        }

        [Fact]
        public void BandIncludesItsEdgesAndDistanceCountsFromTheNearestEdge()
        {
            Assert.True(CentreRules.InBand(100d, 100f, 200f));
            Assert.True(CentreRules.InBand(200d, 100f, 200f));
            Assert.False(CentreRules.InBand(99.9d, 100f, 200f));
            Assert.False(CentreRules.InBand(200.1d, 100f, 200f));
            // 250 is 50 above the maximum of 200, and 60 is 40 below the minimum of 100.
            Assert.Equal(50d, CentreRules.BandDistance(250d, 100f, 200f));
            Assert.Equal(40d, CentreRules.BandDistance(60d, 100f, 200f));
            Assert.Equal(0d, CentreRules.BandDistance(150d, 100f, 200f));
        }

        [Fact]
        public void CheckReportsEachBadEntryAndGoesOn()
        {
            // Five entries give four errors: a missing type, a changed field, an entry too short
            // to inspect, and a changed method. The last entry, a type that exists, passes.
            List<string> errors = Compatibility.Check(typeof(EpicLootPlugin).Assembly, new[] { "T|EpicLoot.Adventure.Missing", "F|EpicLoot.Adventure.BountyInfo|Biome|False|False|Heightmap/Biome", "M", "M|EpicLoot.Adventure.Feature.TreasureMapListPanel|RefreshButton|False|True|System.Void|", "T|EpicLoot.Adventure.BountyInfo" });
            Assert.Equal(4, errors.Count);
            Assert.Equal("Missing type: EpicLoot.Adventure.Missing", errors[0]);
            Assert.Equal("API changed: F|EpicLoot.Adventure.BountyInfo|Biome|False|False|Heightmap/Biome", errors[1]);
            // The short entry is reported with its exception name, and checking goes on to the
            // following entries.
            Assert.StartsWith("Cannot inspect M: IndexOutOfRangeException", errors[2]);
            Assert.Equal("API changed: M|EpicLoot.Adventure.Feature.TreasureMapListPanel|RefreshButton|False|True|System.Void|", errors[3]);
        }

        [Fact]
        public void WarningShowsOncePerWorldAndPlayerAndAgainAfterAShowThatThrew()
        {
            CompatibilityWarning warning = new CompatibilityWarning { Reason = "Why." };
            List<string> shown = new List<string>();
            object world = new object();
            // A show that throws passes the exception on and is not recorded, so the same world
            // and player are still eligible.
            Assert.Throws<InvalidOperationException>(() => warning.TryShow(true, world, 1L, true, delegate(string message) { throw new InvalidOperationException(); }));
            // With the fourth argument false nothing is shown and the call returns false.
            Assert.False(warning.TryShow(true, world, 1L, false, shown.Add));
            Assert.True(warning.TryShow(true, world, 1L, true, shown.Add));
            Assert.False(warning.TryShow(true, world, 1L, true, shown.Add));
            // The same world with player 2, and then a new world object with the same player, each
            // show again, for three shows in all.
            Assert.True(warning.TryShow(true, world, 2L, true, shown.Add));
            Assert.True(warning.TryShow(true, new object(), 2L, true, shown.Add));
            Assert.Equal(3, shown.Count);
            // The message ends with a newline followed by the Reason.
            Assert.EndsWith("\nWhy.", shown[0]);
        }

        [Fact]
        public void PreviewWaitsAFrameForAClosedConsoleAndAFreePopup()
        {
            // In the same frame the preview is not ready. One frame later it is ready, and
            // flipping any one of the three flags from that case blocks it.
            Assert.False(CompatibilityWarning.PreviewReady(5, 5, false, true, false));
            Assert.True(CompatibilityWarning.PreviewReady(5, 6, false, true, false));
            Assert.False(CompatibilityWarning.PreviewReady(5, 6, true, true, false));
            Assert.False(CompatibilityWarning.PreviewReady(5, 6, false, false, false));
            Assert.False(CompatibilityWarning.PreviewReady(5, 6, false, true, true));
        }

        [Fact]
        public void PlacementRequestCompletesOnceAndAsFailureWhenItsRoutineThrows()
        {
            List<string> results = new List<string>();
            List<Exception> errors = new List<Exception>();
            // The callback records its arguments and then throws. The fallback value −1 and the
            // error sink are used when the routine fails.
            PlacementRequest<int> request = new PlacementRequest<int>(delegate(bool success, int value) { results.Add(success + " " + value); throw new InvalidOperationException("callback"); }, -1, errors.Add);
            IEnumerator guarded = request.Guard(Throwing());
            Assert.True(guarded.MoveNext());
            Assert.Equal("first", guarded.Current);
            // The second MoveNext hits the routine's throw. The guard ends the iteration, reports
            // the error and completes the request as a failure with −1.
            Assert.False(guarded.MoveNext());
            request.Complete(true, 5);
            // The later Complete(true, 5) is ignored because the request has already completed,
            // and the callback's own exception also reaches the sink.
            Assert.Equal(new[] { "False -1" }, results);
            Assert.Equal(new[] { "routine", "callback" }, errors.ConvertAll(error => error.Message));
        }

        /// <summary>
        /// Yields one value and then throws, to exercise a failure after the routine has started.
        /// </summary>
        private static IEnumerator Throwing()
        {
            yield return "first";
            throw new InvalidOperationException("routine");
        }
    }
}
