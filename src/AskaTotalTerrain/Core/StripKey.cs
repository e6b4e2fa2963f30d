using System;
using System.Globalization;

namespace AskaTotalTerrain.Core;

/// <summary>
///   What Strip last did over the first rectangle drawn: which save, and the rectangle's two corners.
///
///   The corners are stored in whole centimetres, never in the metres Unity reports them in, so two corners that
///   round to the same centimetre are the same rectangle.
/// </summary>
public readonly record struct StripKey(
    string SessionId,
    int FirstX, int FirstY, int FirstZ,
    int LastX, int LastY, int LastZ)
{
    /// <summary>The key for the rectangle just drawn in a save, from the corner Strip recorded on both presses.</summary>
    public static StripKey From(
        string sessionId,
        float firstX, float firstY, float firstZ,
        float lastX, float lastY, float lastZ)
    {
        // Checked before rounding, so a session that could not be read back is never stored.
        RequireLineSafe(sessionId);
        return new StripKey(
            sessionId,
            Centimetres(firstX), Centimetres(firstY), Centimetres(firstZ),
            Centimetres(lastX), Centimetres(lastY), Centimetres(lastZ));
    }

    /// <summary>
    ///   The key as three labelled fields - session, first, last - with every length in metres.
    /// </summary>
    public string ToText() =>
        $"session={SessionId} first={Metres(FirstX)},{Metres(FirstY)},{Metres(FirstZ)} " +
        $"last={Metres(LastX)},{Metres(LastY)},{Metres(LastZ)}";

    /// <summary>
    ///   The inverse of ToText, so a stored key can be read back into the session, the first press and the last
    ///   press. A key that cannot be read is rejected with a message naming the value that is wrong.
    /// </summary>
    public static StripKey Parse(string text)
    {
        // Splitting on spaces is why a session may not hold one: it would split into extra parts
        // and fail this count.
        string[] parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            throw new FormatException(
                $"The strip key '{text}' does not hold exactly a session, a first and a last point.");
        }

        string session = Field(parts[0], "session");
        int[] first = Point(Field(parts[1], "first"), "first");
        int[] last = Point(Field(parts[2], "last"), "last");

        try
        {
            RequireLineSafe(session);
        }
        catch (ArgumentException ex)
        {
            // Rewrapped so a caller of Parse only has to catch FormatException for any bad key.
            throw new FormatException(ex.Message, ex);
        }

        return new StripKey(session, first[0], first[1], first[2], last[0], last[1], last[2]);
    }

    private static string Field(string part, string name)
    {
        string prefix = name + "=";
        // Ordinal, so the field names match the same way under any culture.
        if (!part.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new FormatException($"The strip key has '{part}' where its {name} field belongs.");
        }
        return part.Substring(prefix.Length);
    }

    /// <summary>
    ///   One point in whole centimetres, read from three numbers in metres separated by commas.
    /// </summary>
    private static int[] Point(string text, string name)
    {
        string[] numbers = text.Split(',');
        if (numbers.Length != 3)
        {
            throw new FormatException($"The {name} point '{text}' is not an x,y,z triple.");
        }

        int[] centimetres = new int[3];
        for (int axis = 0; axis < 3; axis++)
        {
            // Read as decimal, not float, so "12.34" becomes exactly 1234 and not 1233.99.
            if (!decimal.TryParse(numbers[axis], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out decimal value))
            {
                throw new FormatException($"The {name} point '{text}' holds '{numbers[axis]}', which is not a number.");
            }
            // Rounded the same way as Centimetres, so a key written and read back gives the same
            // integers.
            centimetres[axis] = (int)Math.Round(value * 100m, MidpointRounding.AwayFromZero);
        }
        return centimetres;
    }

    /// <summary>
    ///   A session that is empty, or holds a space or the '|' that separates the key from the record, is rejected
    ///   before it is stored.
    /// </summary>
    private static void RequireLineSafe(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            throw new ArgumentException("The session id is empty.", nameof(sessionId));
        }
        foreach (char character in sessionId)
        {
            if (char.IsWhiteSpace(character) || character == '|')
            {
                throw new ArgumentException(
                    $"The session id '{sessionId}' holds a space or '|', which a record line cannot hold.", nameof(sessionId));
            }
        }
    }

    /// <summary>
    /// 3.216 m becomes 321.6 and then 322 cm. A half-centimetre rounds away from zero, so -0.005 m
    /// gives -1.
    /// </summary>
    private static int Centimetres(float metres) => (int)Math.Round(metres * 100.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Two decimals are exactly whole centimetres, so nothing is lost: 1234 gives "12.34" and -5
    /// gives "-0.05".
    /// </summary>
    private static string Metres(int centimetres) =>
        (centimetres / 100m).ToString("0.00", CultureInfo.InvariantCulture);
}
