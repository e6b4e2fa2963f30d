using AskaShared.Game;
using AskaTotalTerrain.Core;

namespace AskaTotalTerrain;

/// <summary>
/// The Path Maker's width and side blend, stepped by the mouse wheel while its placement markers are
/// active; with Alt held the wheel steps the side blend instead of the width.
/// </summary>
internal static class StripSettings
{
    private static readonly PlacementWheel Wheel = new(SaveSideBlend);

    /// <summary>The strip's full width, in metres; each side reaches half of it from the line.</summary>
    internal static float Width { get; private set; } = StripLimits.DefaultWidth;

    /// <summary>How far the side banks are cut out beside the strip.</summary>
    internal static float SideBlend { get; private set; } = StripLimits.DefaultSideBlend;

    private static string _readout;
    /// <summary>
    /// The text is built once and reused until a value changes or Begin clears it.
    /// </summary>
    internal static string Readout => _readout ??= ModStrings.Get("placement.width", Width.ToString("0.0")) + PlacementReadout.Separator + ModStrings.Get("placement.side_blend", SideBlend.ToString("0.0"));

    internal static void Begin()
    {
        _readout = null;
        Wheel.Begin();
    }

    internal static void End() => Wheel.End();

    internal static void Tick()
    {
        // The wheel is read only while the placement markers are showing.
        if (!PlacementMarkers.Active) return;
        var notches = Wheel.Tick();
        if (notches == 0) return;
        // With Alt held the wheel steps the side blend; otherwise it steps the width.
        if (PlacementWheel.AltHeld)
        {
            var newBlend = StripLimits.StepSideBlend(SideBlend, notches);
            if (newBlend != SideBlend) { SideBlend = newBlend; _readout = null; Wheel.SaveWhenSettled(); }
            return;
        }
        var newWidth = StripLimits.StepWidth(Width, notches);
        // At a limit the step returns the same value, and then the readout is kept as it is.
        if (newWidth != Width) { Width = newWidth; _readout = null; }
    }

    private static void SaveSideBlend() { }
}
