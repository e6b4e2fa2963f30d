namespace AskaTotalTerrain.Core;

/// <summary>
/// The item ids of the earthworks: the game's templates that placed earthworks are saved under, and
/// the ids of the mod's own entries for each kind.
/// </summary>
public static class EarthworkItems
{
    /// <summary>The Path Maker template's id, which walls are saved under.</summary>
    public const int PathMakerId = 12664876;

    /// <summary>The template id a Level is saved under.</summary>
    public const int LevelFieldId = 12664862;

    /// <summary>The id of the mod's entry for a kind; a Level's depends on its shape.</summary>
    public static int IdOf(EarthworkKind kind, LevelShapeKind? shape = null) => kind switch
    {
        EarthworkKind.Slope => 919191601,
        EarthworkKind.Ramp => 919191603,
        EarthworkKind.Level => shape switch
        {
            LevelShapeKind.Rectangle => 919191602,
            LevelShapeKind.Oval => 919191604,
            _ => throw new System.ArgumentException("A Level's entry needs its shape.", nameof(shape)),
        },
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "The kind has no entry."),
    };

    /// <summary>The id a placed earthwork is saved under: <see cref="LevelFieldId"/> for a Level and
    /// <see cref="PathMakerId"/> for every other kind.</summary>
    public static int SavedIdOf(EarthworkKind kind) => kind == EarthworkKind.Level ? LevelFieldId : PathMakerId;

    /// <summary>The entry a reloaded earthwork belongs under, or null when there is no record or the
    /// template is not the one its kind is saved under.</summary>
    public static int? ReloadedItemId(int templateId, StripRecord? record)
    {
        // Slope and Ramp are both saved under the Path Maker, so the template id alone cannot tell
        // them apart; the record's kind does. A record whose kind saves under another id than the
        // template gives null.
        if (record is not { } owner || templateId != SavedIdOf(owner.Kind)) return null;
        // A Level whose record has no shape throws here. For other kinds the shape is ignored.
        return IdOf(owner.Kind, owner.Shape);
    }
}
