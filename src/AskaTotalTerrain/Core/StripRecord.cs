/*
 * Stores one saved earthwork (its kind, width, side blend, start and finish on the ground, and a
 * shape for a Level) and turns it into one line of text and back. ToText writes a version tag and
 * then name=value fields. Parse checks the tag, gathers the fields by name, and rejects any name
 * it does not know or any required field that is absent. A Level must carry a shape, and every
 * other kind must not. Level builds such a record with zero width and its centre as both start and
 * finish.
 */
using System;
using System.Globalization;

namespace AskaTotalTerrain.Core;

/// <summary>
///   Everything Strip saves: rebuilding an earthwork is re-applying this record.
///
///   A Level adds a Shape, and its start and finish are both its centre.
/// </summary>
public readonly record struct StripRecord(
    EarthworkKind Kind,
    float Width,
    float SideBlend,
    GroundPoint Start,
    GroundPoint Finish,
    LevelShapeKind? Shape = null)
{
    /// <summary>A Level record: no width, centred on one point, with its shape.</summary>
    public static StripRecord Level(float blend, GroundPoint centre, LevelShapeKind shape) =>
        new(EarthworkKind.Level, Width: 0f, blend, centre, centre, shape);

    /// <summary>
    /// Written as the first word of every record; Parse turns away any record whose first word is
    /// not exactly this tag.
    /// </summary>
    private const string Version = "v1";

    public string ToText()
    {
        // Kind is written by its enum name, which ParseName matches back exactly; a record might
        // read "v1 kind=... width=4 sideBlend=0.3 start=1,2 finish=17,2".
        string text = FormattableString.Invariant(
            $"{Version} kind={Kind} width={Number(Width)} sideBlend={Number(SideBlend)} start={Number(Start.X)},{Number(Start.Z)} finish={Number(Finish.X)},{Number(Finish.Z)}");

        return Shape.HasValue ? $"{text} shape={Shape.Value}" : text;
    }

    /// <summary>
    ///   The inverse of ToText for the one line shape Strip writes.
    /// </summary>
    /// <exception cref="FormatException">The record is not one this version writes.</exception>
    public static StripRecord Parse(string text)
    {
        // Rejecting null or blank text here also guarantees that fields[0] exists below.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new FormatException("The strip record is empty.");
        }

        string[] fields = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields[0] != Version)
        {
            throw new FormatException($"The strip record has an unknown version '{fields[0]}'; expected '{Version}'.");
        }

        string kind = null;
        string width = null;
        string sideBlend = null;
        string start = null;
        string finish = null;
        string shape = null;

        // Fields after the version may come in any order, and a repeated name keeps its last
        // value. A word with no '=' gets an empty value, which then fails to parse as a number or
        // a name.
        for (int i = 1; i < fields.Length; i++)
        {
            int equals = fields[i].IndexOf('=');
            string name = equals < 0 ? fields[i] : fields[i][..equals];
            string value = equals < 0 ? string.Empty : fields[i][(equals + 1)..];

            switch (name)
            {
                case "kind": kind = value; break;
                case "width": width = value; break;
                case "sideBlend": sideBlend = value; break;
                case "start": start = value; break;
                case "finish": finish = value; break;
                case "shape": shape = value; break;
                default: throw new FormatException($"The strip record has an unknown field '{name}'.");
            }
        }

        // Require runs first, so a missing kind is reported as a missing field rather than as an
        // unknown kind.
        EarthworkKind parsedKind = ParseName<EarthworkKind>("kind", Require(nameof(kind), kind), "an earthwork kind");

        // Only a Level carries a shape, and a Level must carry one.
        LevelShapeKind? parsedShape = null;
        if (parsedKind == EarthworkKind.Level)
        {
            parsedShape = ParseName<LevelShapeKind>("shape", Require(nameof(shape), shape), "a Level shape");
        }
        else if (shape != null)
        {
            throw new FormatException($"The {parsedKind} record has a shape field, which only a Level has.");
        }

        return new StripRecord(
            parsedKind,
            ParseNumber(nameof(width), Require(nameof(width), width)),
            ParseNumber(nameof(sideBlend), Require(nameof(sideBlend), sideBlend)),
            ParsePoint(nameof(start), Require(nameof(start), start)),
            ParsePoint(nameof(finish), Require(nameof(finish), finish)),
            parsedShape);
    }

    /// <summary>
    /// "R" gives text that parses back to the same float, so ToText followed by Parse returns equal
    /// numbers.
    /// </summary>
    private static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static string Require(string field, string value) => value ?? throw new FormatException($"The strip record has no {field} field.");

    private static float ParseNumber(string field, string text)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
        {
            throw new FormatException($"The {field} '{text}' is not a number.");
        }
        // TryParse can return NaN or an infinity, so those values are turned away here.
        if (!float.IsFinite(number))
        {
            throw new FormatException($"The {field} '{text}' is not a finite number.");
        }
        return number;
    }

    private static GroundPoint ParsePoint(string field, string text)
    {
        // Only X and Z are stored, so any point without exactly two comma-separated numbers fails.
        string[] numbers = text.Split(',');
        if (numbers.Length != 2)
        {
            throw new FormatException($"The {field} '{text}' is not an x,z pair.");
        }
        return new GroundPoint(ParseNumber(field, numbers[0]), ParseNumber(field, numbers[1]));
    }

    private static T ParseName<T>(string field, string text, string what) where T : struct, Enum
    {
        // The text is compared case-sensitively with each member's name, so a number or a name in
        // different case is rejected.
        foreach (T name in Enum.GetValues<T>())
        {
            if (name.ToString() == text)
            {
                return name;
            }
        }
        throw new FormatException($"The {field} '{text}' is not {what}.");
    }
}
