/*
 * Checks that a loaded EpicLoot assembly still has the types, fields, enum values and method
 * signatures this add-on needs, by building reflection signature strings and comparing them with a
 * fixed list. ApiContract owns that list and passes it to Compatibility.Check, retrying once with
 * an alternate signature. CentreRules holds pure grid and distance helpers for map pixels.
 * CompatibilityWarning builds the inactive-warning text and shows it at most once per world object
 * and player pair.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ValheimEpicLootNoFogDestinations
{
    internal static class ApiContract
    {
        /// <summary>
        /// Entries are pipe-separated: a kind letter, then the type's full name with '/' for
        /// nesting. E adds member and integer value; F adds name, IsStatic, IsPublic and field
        /// type; M adds name, IsStatic, IsPublic, return type and comma-joined parameter types; P
        /// adds method name and parameter names; T only needs the type to exist. The texts must
        /// match the strings built by TypeName, MethodKey and FieldKey exactly, including
        /// "True"/"False".
        /// </summary>
        internal static readonly string[] Entries =
        {
            "E|EpicLoot.Adventure.BiomeIndexState|Ready|2",
            "E|EpicLoot.Adventure.BountyState|Available|0",
            "F|EpicLoot.Adventure.BountyInfo|Biome|False|True|Heightmap/Biome",
            "F|EpicLoot.Adventure.BountyInfo|State|False|True|EpicLoot.Adventure.BountyState",
            "F|EpicLoot.Adventure.BountyListElement|BountyInfo|False|True|EpicLoot.Adventure.BountyInfo",
            "F|EpicLoot.Adventure.Feature.MerchantListPanel`1|MainButton|False|True|UnityEngine.UI.Button",
            "F|EpicLoot.Adventure.TreasureMapListElement|AlreadyPurchased|False|True|System.Boolean",
            "M|EpicLoot.Adventure.Feature.AvailableBountiesListPanel|OnMainButtonClicked|False|False|System.Void|",
            "M|EpicLoot.Adventure.Feature.AvailableBountiesListPanel|RefreshButton|False|True|System.Void|EpicLoot.Adventure.Currencies",
            "M|EpicLoot.Adventure.Feature.BountyLocationEarlyCache|GetRadiusBand|True|False|System.Void|Heightmap/Biome,System.Single&,System.Single&",
            "M|EpicLoot.Adventure.Feature.BountyLocationEarlyCache|TryGetBiomePoint|True|True|System.Collections.IEnumerator|Heightmap/Biome,EpicLoot.Adventure.AdventureSaveData,System.Action`2<System.Boolean,UnityEngine.Vector3>",
            "M|EpicLoot.Adventure.Feature.MerchantListPanel`1|GetSelectedItem|False|False|!0|",
            "M|EpicLoot.Adventure.Feature.TreasureMapListPanel|OnMainButtonClicked|False|False|System.Void|",
            "M|EpicLoot.Adventure.Feature.TreasureMapListPanel|RefreshButton|False|True|System.Void|EpicLoot.Adventure.Currencies",
            "M|EpicLoot.Adventure.TreasureMapListElement|get_Biome|False|True|Heightmap/Biome|",
            "M|EpicLoot.Adventure.WorldBiomeIndex|EnsureBuilt|True|False|System.Void|",
            "M|EpicLoot.Adventure.WorldBiomeIndex|get_State|True|False|EpicLoot.Adventure.BiomeIndexState|",
            "M|EpicLoot.Adventure.WorldBiomeIndex|TryCandidate|True|False|System.Boolean|Heightmap/Biome,UnityEngine.Vector2,System.Single,System.Single,System.Boolean,System.Boolean,System.Int32&,UnityEngine.Vector3&",
            "P|EpicLoot.Adventure.Feature.BountyLocationEarlyCache|TryGetBiomePoint|biome,saveData,onComplete",
            "T|EpicLoot.Adventure.BountyInfo",
            "T|EpicLoot.Adventure.BountyListElement",
            "T|EpicLoot.Adventure.BountyState",
            "T|EpicLoot.Adventure.Feature.MerchantListPanel`1",
            "T|EpicLoot.Adventure.TreasureMapListElement",
        };

        internal static List<string> Check(Assembly assembly)
        {
            // A clean first pass returns an empty list and skips the retry.
            var errors = Compatibility.Check(assembly, Entries);
            if (errors.Count == 0)
            {
                return errors;
            }
            // Also accept the startup-point retrieval signature without the save-data parameter.
            var accepted = (string[])Entries.Clone();
            for (var index = 0; index < accepted.Length; index++)
            {
                // Removing the type plus its trailing comma leaves
                // "Heightmap/Biome,System.Action`2<...>", the shape MethodKey would build for the
                // two-parameter overload.
                if (accepted[index].StartsWith("M|EpicLoot.Adventure.Feature.BountyLocationEarlyCache|TryGetBiomePoint|"))
                {
                    accepted[index] = accepted[index].Replace("EpicLoot.Adventure.AdventureSaveData,", "");
                }

                if (accepted[index].StartsWith("P|EpicLoot.Adventure.Feature.BountyLocationEarlyCache|TryGetBiomePoint|"))
                {
                    accepted[index] = accepted[index].Replace("biome,saveData,onComplete", "biome,onComplete");
                }
            }

            // Only the retry's errors are returned. A mismatch unrelated to TryGetBiomePoint fails
            // both passes and so still shows up here.
            return Compatibility.Check(assembly, accepted);
        }
    }

    internal static class CentreRules
    {
        /// <summary>
        /// An index outside either array gives false instead of throwing; a pixel counts if either
        /// bit is set.
        /// </summary>
        internal static bool Visible(BitArray own, BitArray shared, int index)
        {
            return index >= 0 && index < own.Length && index < shared.Length && (own[index] || shared[index]);
        }

        /// <summary>
        /// Index is row-major over a size-by-size grid, and the grid is shifted so column and row
        /// size/2 map to 0. Example: size 4, pixelSize 2, index 6 gives column 2, row 1, so x =
        /// (2-2)*2 = 0 and z = (1-2)*2 = -2.
        /// </summary>
        internal static void PixelCentre(int index, int size, float pixelSize, out float x, out float z)
        {
            // The long cast keeps size*size from overflowing int for large sizes. A NaN or
            // infinite pixel size is rejected along with non-positive ones.
            if (size <= 0 || index < 0 || index >= (long)size * size || pixelSize <= 0f || float.IsNaN(pixelSize) || float.IsInfinity(pixelSize))
            {
                throw new ArgumentOutOfRangeException("index");
            }

            x = (index % size - size / 2) * pixelSize;
            z = (index / size - size / 2) * pixelSize;
        }

        internal static double Radius(float x, float z)
        {
            // Squares are taken in double, so large float coordinates do not lose precision in the
            // sum.
            return Math.Sqrt((double)x * x + (double)z * z);
        }

        internal static bool InBand(double radius, float min, float max)
        {
            // Both ends are inclusive.
            return radius >= min && radius <= max;
        }

        internal static double BandDistance(double radius, float min, float max)
        {
            // Gives how far the radius lies outside the band and 0 inside it. With min 100 and max
            // 200, radius 80 gives 20 and radius 250 gives 50.
            return radius < min ? min - radius : radius > max ? radius - max : 0d;
        }
    }

    internal static class Compatibility
    {
        /// <summary>
        /// DeclaredOnly means an inherited member does not satisfy an entry; it must be declared on
        /// the named type itself.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Nested types use '/' instead of '+'. A generic type parameter becomes "!" plus its
        /// position, for example "!0". A constructed generic type is written as its definition name
        /// plus bracketed arguments, such as
        /// "System.Action`2&lt;System.Boolean,UnityEngine.Vector3&gt;".
        /// </summary>
        internal static string TypeName(Type t)
        {
            if (t.IsGenericParameter) return "!" + t.GenericParameterPosition;
            if (t.IsByRef) return TypeName(t.GetElementType()) + "&";
            if (t.IsArray) return TypeName(t.GetElementType()) + "[]";
            if (t.IsGenericType) return t.GetGenericTypeDefinition().FullName.Replace('+', '/') + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName).ToArray()) + ">";
            return t.FullName.Replace('+', '/');
        }

        internal static string MethodKey(MethodBase m)
        {
            // Constructors have no return type, so they are keyed with System.Void.
            return "M|" + m.DeclaringType.FullName.Replace('+', '/') + "|" + m.Name + "|" + m.IsStatic + "|" + m.IsPublic + "|" + (m is MethodInfo ? TypeName(((MethodInfo)m).ReturnType) : "System.Void") + "|" + string.Join(",", m.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray());
        }

        internal static string FieldKey(FieldInfo f)
        {
            return "F|" + f.DeclaringType.FullName.Replace('+', '/') + "|" + f.Name + "|" + f.IsStatic + "|" + f.IsPublic + "|" + TypeName(f.FieldType);
        }

        /// <summary>
        /// Every entry is checked on its own and each failure adds one message, so the caller sees
        /// all mismatches at once.
        /// </summary>
        internal static List<string> Check(Assembly assembly, IEnumerable<string> contract)
        {
            var errors = new List<string>();
            foreach (var entry in contract)
            {
                try
                {
                    var parts = entry.Split('|');
                    // Contract names use '/', but reflection lookup needs '+' for nested types.
                    var type = assembly.GetType(parts[1].Replace('/', '+'), false);
                    if (type == null)
                    {
                        errors.Add("Missing type: " + parts[1]);
                        continue;
                    }

                    bool ok = false;
                    if (parts[0] == "T") ok = true;
                    else if (parts[0] == "F") ok = type.GetFields(Flags).Any(f => FieldKey(f) == entry);
                    else if (parts[0] == "M") ok = type.GetMethods(Flags).Cast<MethodBase>().Concat(type.GetConstructors(Flags)).Where(m => m.Name == parts[2]).Any(m => MethodKey(m) == entry);
                    else if (parts[0] == "E")
                    {
                        // The enum member's raw constant is compared as an invariant integer
                        // string; for example, BiomeIndexState.Ready must equal 2.
                        var value = type.GetField(parts[2], Flags);
                        ok = value != null && Convert.ToInt64(value.GetRawConstantValue()).ToString(CultureInfo.InvariantCulture) == parts[3];
                    }
                    else if (parts[0] == "P") ok = type.GetMethods(Flags).Any(m => m.Name == parts[2] && string.Join(",", m.GetParameters().Select(p => p.Name).ToArray()) == parts[3]);
                    // An unknown kind letter leaves ok false and is reported as an API change.
                    if (!ok) errors.Add("API changed: " + entry);
                }
                catch (Exception e)
                {
                    // Errors such as a short entry or a field with no constant value are recorded
                    // here instead of stopping the loop.
                    errors.Add("Cannot inspect " + entry + ": " + e.GetType().Name + ": " + e.Message);
                }
            }
            return errors;
        }
    }

    internal sealed class CompatibilityWarning
    {
        internal const string MinimumVersion = "0.14.4";
        internal const string SupportedVersion = "0.16.0";
        internal const string SupportedVersions = "0.14.4–0.14.5, 0.14.7–0.14.13, 0.15.1–0.15.4, 0.15.6 and 0.16.0 (API checks)";
        internal const string Header = "EpicLoot: No Fog Destinations — INACTIVE";
        internal const string HookFailureReason = "The required EpicLoot hooks could not be installed. Check the BepInEx log and update/reinstall this add-on.";
        internal string Reason;
        /// <summary>
        /// The world is held weakly so the warning state does not keep it alive. Once it is
        /// collected, Target is null and no longer matches.
        /// </summary>
        private WeakReference warnedWorld;
        private long warnedPlayer;

        internal static string VersionReason(Version installed)
        {
            // Any detected version gives null, meaning no reason; only a missing install produces
            // a message.
            return installed != null ? null : "EpicLoot not detected. Install EpicLoot and restart the game.";
        }

        internal static string Message(string reason)
        {
            return "The explored-destination restriction is NOT active.\n\nNEW bounties and treasures may be placed in unexplored map areas. This add-on does not block EpicLoot from running.\n\nPreviously checked EpicLoot versions: " + SupportedVersions + ".\n" + reason;
        }

        internal static string PreviewMessage()
        {
            return "PREVIEW ONLY: EpicLoot, settings and the actual restriction are not changed.\n\n" + Message("Example: a required EpicLoot placement API changed. Check the BepInEx log and update this add-on.");
        }

        internal static bool PreviewReady(int requestedFrame, int currentFrame, bool consoleVisible, bool popupAvailable, bool popupVisible)
        {
            // At least one frame must pass after the request, with the console hidden and a popup
            // available but not already showing.
            return currentFrame > requestedFrame && !consoleVisible && popupAvailable && !popupVisible;
        }

        /// <summary>
        /// A null Reason means nothing needs warning. A zero player id or a UI that is not ready
        /// also defers the warning to a later call.
        /// </summary>
        internal bool TryShow(bool enabled, object world, long playerId, bool uiReady, Action<string> show)
        {
            if (!enabled || Reason == null || world == null || playerId == 0L || !uiReady) return false;
            // The same world object with the same player has already been warned; a new world or
            // player triggers it again.
            if (warnedWorld != null && warnedWorld.Target == world && warnedPlayer == playerId) return false;
            show(Message(Reason));
            // The pair is recorded only after show returns. If show throws, the next call tries
            // again.
            warnedWorld = new WeakReference(world);
            warnedPlayer = playerId;
            return true;
        }
    }
}
