using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Converts base 16 strings representing a number to a byte array
/// </summary>
static class CharCodeDecoder
{
    /// <summary>
    /// Characters allowed in a hex string
    /// </summary>
    private static readonly Dictionary<char, byte> CHARS = "0123456789ABCDEF".Select((a, b) => new { Char = a, Value = (byte)b }).ToDictionary(a => a.Char, a => a.Value);

    /// <summary>
    /// Converts a base 16 string to a byte array
    /// </summary>
    public static byte[] DecodeString(string input)
    {
        // A null input yields null rather than throwing, so callers must check the result.
        if (input == null)
            return null;

        var arr = new byte[input.Length / 2];

        for (var i = 0; i < arr.Length; i++)
            arr[i] = (byte)(CharToByte(input[2 * i]) << 4 | CharToByte(input[2 * i + 1]));

        return arr;
    }

    /// <summary>
    /// Converts a character to a byte
    /// </summary>
    private static byte CharToByte(char c)
    {
        // Lowercase digits are accepted because the lookup uses the uppercase form; any other
        // character throws an ArgumentException naming that character.
        if (!CHARS.TryGetValue(char.ToUpper(c), out var value))
            throw new ArgumentException($"Invalid character: {c}", nameof(c));

        return value;
    }
}
