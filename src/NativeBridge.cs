/*
 * Wraps EpicLoot's non-public biome-point placement, radius band, biome index and offer panels
 * behind typed static methods, using reflection. It also reads the minimap's own and shared
 * explored bit arrays through field delegates. Every handle is resolved by a static initializer,
 * so a missing type or locate method fails the first use of any member. IsExplored turns a world
 * point into a pixel index and leaves the bit test to CentreRules.Visible. Validate and
 * GetRadiusBand pass their out parameters in an argument array and read them back after Invoke.
 */
using System;
using System.Collections;
using System.Reflection;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;

namespace ValheimEpicLootNoFogDestinations
{
    /// <summary>
    /// Reaches EpicLoot's non-public placement index and the minimap's explored bits by name. Each
    /// member is looked up once, when the class is first used.
    /// </summary>
    internal static class NativeBridge
    {
        /// <summary>
        /// Inside a static initializer, this throw reaches callers as a TypeInitializationException
        /// on the first access to any NativeBridge member.
        /// </summary>
        private static readonly Type PlacementType = AccessTools.TypeByName("EpicLoot.Adventure.Feature.BountyLocationEarlyCache") ?? throw new MissingMemberException("BountyLocationEarlyCache");
        private static readonly Type IndexType = AccessTools.TypeByName("EpicLoot.Adventure.WorldBiomeIndex") ?? throw new MissingMemberException("WorldBiomeIndex");
        /// <summary>
        /// Found by name alone, so both the form with saveData and the one without it match.
        /// </summary>
        internal static readonly MethodBase LocateMethod = AccessTools.Method(PlacementType, "TryGetBiomePoint") ?? throw new MissingMethodException("BountyLocationEarlyCache", "TryGetBiomePoint");
        private static readonly MethodInfo RadiusBandMethod = AccessTools.Method(PlacementType, "GetRadiusBand");
        private static readonly MethodInfo EnsureBuiltMethod = AccessTools.Method(IndexType, "EnsureBuilt");
        private static readonly MethodInfo StateGetter = AccessTools.PropertyGetter(IndexType, "State");
        private static readonly MethodInfo CandidateMethod = AccessTools.Method(IndexType, "TryCandidate");
        private static readonly MethodInfo SelectedTreasureMethod = AccessTools.Method(typeof(MerchantListPanel<TreasureMapListElement>), "GetSelectedItem");
        private static readonly MethodInfo SelectedBountyMethod = AccessTools.Method(typeof(MerchantListPanel<BountyListElement>), "GetSelectedItem");
        /// <summary>
        /// The delegate yields the minimap's own BitArray instance rather than a copy, so writes
        /// through Explored or Shared change what the map itself holds.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredField = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, BitArray> SharedField = AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");

        internal static bool IndexReady
        {
            // State is static, so the target is null. The boxed result is unboxed to
            // BiomeIndexState before the comparison.
            get { return (BiomeIndexState)StateGetter.Invoke(null, null) == BiomeIndexState.Ready; }
        }

        internal static void EnsureNativeIndex()
        {
            // The call is static and takes no arguments. Any return value is discarded.
            EnsureBuiltMethod.Invoke(null, null);
        }

        internal static BitArray Explored(Minimap map)
        {
            return ExploredField(map);
        }

        internal static BitArray Shared(Minimap map)
        {
            return SharedField(map);
        }

        internal static bool IsExplored(Minimap map, Vector3 point)
        {
            // The nearest pixel, the inverse of CentreRules.PixelCentre. A column or row off the
            // map is not explored; a column is never wrapped into the next row.
            int size = map.m_textureSize;
            // With a 64-unit pixel and a 256 texture, x = 8159 gives 127.48, which rounds to 127,
            // plus 128 gives column 255. Division by two is integer division, and Math.Round sends
            // exact halves to the even neighbour. Keeping the value in double means a coordinate
            // like 1e9 can't overflow an int before the range check.
            double column = Math.Round(point.x / map.m_pixelSize) + size / 2;
            double row = Math.Round(point.z / map.m_pixelSize) + size / 2;
            // Written as a negated conjunction, so a NaN coordinate, which fails every comparison,
            // is also reported as not explored.
            if (!(column >= 0d && column < size && row >= 0d && row < size)) return false;
            // The index is row-major: row 10, column 255 of a 256 texture gives 2815.
            return CentreRules.Visible(Explored(map), Shared(map), (int)row * size + (int)column);
        }

        internal static bool Validate(Heightmap.Biome biome, Vector3 point, float min, float max, bool inBand, out Vector3 result)
        {
            // The biome is always checked; the band only when inBand.
            object[] arguments = { biome, new Vector2(point.x, point.z), min, max, inBand, true, 0, null };
            // Invoke writes the out parameter back into the eighth slot of the same array, so the
            // point is read from the array after the call.
            bool valid = (bool)CandidateMethod.Invoke(null, arguments);
            result = (Vector3)arguments[7];
            return valid;
        }

        internal static void GetRadiusBand(Heightmap.Biome biome, out float min, out float max)
        {
            // The two nulls stand in for the out floats. Invoke fills them, and the casts unbox
            // them.
            object[] arguments = { biome, null, null };
            RadiusBandMethod.Invoke(null, arguments);
            min = (float)arguments[1];
            max = (float)arguments[2];
        }

        internal static TreasureMapListElement SelectedTreasure(MerchantListPanel<TreasureMapListElement> panel)
        {
            // GetSelectedItem is looked up on each closed generic panel type, so treasure and
            // bounty panels need separate handles.
            return (TreasureMapListElement)SelectedTreasureMethod.Invoke(panel, null);
        }

        internal static BountyListElement SelectedBounty(MerchantListPanel<BountyListElement> panel)
        {
            return (BountyListElement)SelectedBountyMethod.Invoke(panel, null);
        }
    }
}
