/*
 * Describes the two modded inventory entries, slope and ramp, both cloned from the game's terrain
 * spline level item. EntryClone does the item work and calls back into Instantiate to make the
 * template copy. Of maps a built template back to its entry, which StripCapture uses to tell
 * whether a structure belongs to the shape being placed.
 */
using AskaTotalTerrain.Core;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using SSSGame;
using UnityEngine;

namespace AskaTotalTerrain;

/// <summary>
/// One inventory entry that builds a slope or a ramp.
/// </summary>
internal sealed class StripEntry
{
    /// <summary>
    /// The game's own entry both shapes are cloned from.
    /// </summary>
    internal const string SourceAssetName = "Item_Structures_TerrainSplineLevel";

    internal readonly EarthworkKind Kind;
    internal readonly EntryClone Entry;

    // The game's template, and the copy made from it.
    internal SplineStructureTemplate? Source { get; private set; }

    internal SplineStructureTemplate? Clone { get; private set; }

    internal static readonly StripEntry Slope = new(
        EarthworkKind.Slope, "Slope", "entry.slope.name", "entry.slope.description");

    internal static readonly StripEntry Ramp = new(
        EarthworkKind.Ramp, "Ramp", "entry.ramp.name", "entry.ramp.description");

    private StripEntry(EarthworkKind kind, string name, string nameKey, string descriptionKey)
    {
        Kind = kind;

        // Icon and preview asset names follow the display name: the slope entry uses SlopeIcon.png
        // and SlopePreview.png.
        Entry = new EntryClone(
            SourceAssetName, EarthworkItems.PathMakerId,
            "TotalTerrain_" + name,
            EarthworkItems.IdOf(kind),
            nameKey, descriptionKey,
            name + "Icon.png", name + "Preview.png",
            Instantiate);
    }

    /// <summary>
    /// Which shape a template builds, or null for any other template.
    /// </summary>
    internal static StripEntry? Of(StructureTemplate template)
    {
        // Slope is checked first; a template matching neither entry gives null.
        if (Slope.Entry.Is(template))
        {
            return Slope;
        }

        return Ramp.Entry.Is(template) ? Ramp : null;
    }

    // Copies the game's own spline template and limits the copy to two control points.
    private NodeTemplate Instantiate(ItemInfo source)
    {
        // TryCast gives null when the item is not a spline structure template, which turns into
        // the exception here instead of a failure later.
        Source = source.TryCast<SplineStructureTemplate>()
            ?? throw new InvalidOperationException($"{SourceAssetName} is not a spline structure template.");

        // Instantiate copies the game's asset, and the new wrapper is built on the copy's native
        // pointer so edits below leave the original template unchanged.
        var clone = new SplineStructureTemplate(UnityEngine.Object.Instantiate(Source).Pointer);
        clone.maxControlPoints = 2f;
        clone.maxSegmentLength = StripLimits.MaxPlacedLength;

        // Overwritten on each call, so Source and Clone always refer to the most recent copy.
        Clone = clone;
        return clone;
    }
}
