using System;
using System.Globalization;

namespace MelvaNia.Core;

/// <summary>
/// Decodes and validates 12-character trial activation codes.
/// </summary>
public static class TrialActivationCode
{
    /// <summary>Default number of calendar days a code remains valid after generation.</summary>
    public const int DefaultRedemptionWindowDays = 7;

    // ------------------------------------------------------------------
    //  Result
    // ------------------------------------------------------------------

    /// <summary>Discriminated result returned by <see cref="Validate"/>.</summary>
    public enum Result { Valid, Malformed, Expired }

    // ------------------------------------------------------------------
    //  Decode
    // ------------------------------------------------------------------

    /// <summary>
    /// Extracts the generation date encoded in a 12-character trial code.
    /// </summary>
    /// <param name="code">Candidate code (exactly 12 chars, starts with T).</param>
    /// <param name="generationDate">Decoded generation date — valid only when the method returns <c>true</c>.</param>
    /// <returns><c>true</c> on a well-formed 12-character "T"-prefixed string.</returns>
    public static bool TryDecodeGenerationDate(string? code, out DateTime generationDate)
    {
        // On every failure path this stays at default.
        generationDate = default;

        if (code is null)
            return false;

        // Surrounding whitespace is accepted, and the length is counted after trimming.
        code = code.Trim();
        if (code.Length != 12)
            return false;

        var modifier = code[1..]; // 11 digits after leading 'T'

        // Verify all 11 characters are digits before parsing.
        for (var i = 0; i < modifier.Length; i++)
        {
            // Only ASCII digits are allowed, and 11 digits always fit in a long, so the parse
            // below cannot overflow.
            if (modifier[i] < '0' || modifier[i] > '9')
                return false;
        }

        try
        {
            var numModulo1000 = long.Parse(modifier, CultureInfo.InvariantCulture) - 427L;
            var numModDigits = numModulo1000.ToString(CultureInfo.InvariantCulture);

            // This guarantees that index 7 exists; results shorter than 8 characters, including
            // negatives, count as malformed.
            if (numModDigits.Length < 8)
                return false;

            // The four date digits sit at positions 2, 3, 5 and 7 of numModDigits.
            var digitString = string.Concat(numModDigits[2], numModDigits[3],
                numModDigits[5], numModDigits[7]);

            // The four digits add an offset of 0 to 9999 to the base serial, so the decoded date
            // always falls at midnight.
            var dateSerial = 41000.0 + double.Parse(digitString, CultureInfo.InvariantCulture);

            generationDate = DateTime.FromOADate(dateSerial);
            return true;
        }
        catch
        {
            // Any exception from parsing or date conversion is reported as a malformed code
            // instead of being thrown.
            return false;
        }
    }

    // ------------------------------------------------------------------
    //  Validate
    // ------------------------------------------------------------------

    /// <summary>
    /// Checks whether a code is both well-formed and within the redemption window.
    /// </summary>
    /// <param name="code">Code to validate.</param>
    /// <param name="nowUtc">Current time in UTC.</param>
    /// <param name="generationDate">Decoded generation date on success.</param>
    /// <param name="windowDays">
    /// Calendar-day threshold for expiration.
    /// Pass <see cref="DefaultRedemptionWindowDays"/> (7) for production.
    /// </param>
    /// <returns>A <see cref="Result"/> discriminator.</returns>
    public static Result Validate(
        string? code,
        DateTime nowUtc,
        out DateTime generationDate,
        int windowDays = DefaultRedemptionWindowDays)
    {
        if (!TryDecodeGenerationDate(code, out generationDate))
            return Result.Malformed;

        // OA dates are fractional days, so the time of day counts. With windowDays 7, an elapsed
        // 7.0 is Valid and 7.25 is Expired.
        var elapsedDays = nowUtc.ToOADate() - generationDate.ToOADate();
        if (elapsedDays > windowDays)
            return Result.Expired;

        return Result.Valid;
    }
}
