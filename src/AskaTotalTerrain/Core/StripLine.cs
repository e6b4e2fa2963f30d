using System;

namespace AskaTotalTerrain.Core;

/// <summary>
///   A record as one line: the key, then the settings that shaped its ground - joined with <c> | </c>, so neither
///   side can contain it.
///
///   A rectangle is known by both its corners: the session, the first press and the second.
/// </summary>
public static class StripLine
{
    /// <summary>
    /// The spaces are part of it, and the key's session may hold neither a space nor '|'. The first
    /// match is therefore the boundary.
    /// </summary>
    private const string Separator = " | ";

    public static string Format(StripKey key, StripRecord record) => key.ToText() + Separator + record.ToText();

    /// <exception cref="FormatException">The line has no separator, or either side cannot be read.</exception>
    public static (StripKey Key, StripRecord Record) Parse(string line)
    {
        int separator = line.IndexOf(Separator, StringComparison.Ordinal);
        if (separator < 0)
        {
            throw new FormatException("The strip line has no ' | ' between its key and its record.");
        }

        // The key and record parsers each throw FormatException themselves, so a bad side surfaces
        // as that type too.
        return (StripKey.Parse(line.Substring(0, separator)),
            StripRecord.Parse(line.Substring(separator + Separator.Length)));
    }
}
