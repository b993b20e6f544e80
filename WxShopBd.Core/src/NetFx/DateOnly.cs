/*
 * Supplies a minimal DateOnly for net48, held as a count of days from DateTime.MinValue. It offers
 * conversion, exact parsing, adding days, comparison and formatting, and record equality compares
 * DayNumber.
 */
using System.Globalization;

namespace System;

/// <summary>
/// net48 has no DateOnly; this carries only the members the daily task code uses.
/// </summary>
public readonly record struct DateOnly(int DayNumber) : IComparable<DateOnly>, IFormattable
{
    /// <summary>
    /// Drops the time of day and divides the ticks by one day's ticks. For example, a DateTime one
    /// day and thirteen hours after DateTime.MinValue gives DayNumber 1.
    /// </summary>
    public static DateOnly FromDateTime(DateTime value) => new((int)(value.Date.Ticks / TimeSpan.TicksPerDay));
    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider) =>
        FromDateTime(DateTime.ParseExact(s, format, provider, DateTimeStyles.None));
    /// <summary>
    /// Returns midnight with DateTimeKind Unspecified. No offset or time zone is kept.
    /// </summary>
    public DateTime ToDateTime() => new(DayNumber * TimeSpan.TicksPerDay);
    public DateOnly AddDays(int days) => new(DayNumber + days);
    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a.DayNumber <= b.DayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a.DayNumber >= b.DayNumber;
    /// <summary>
    /// A null format falls back to yyyy-MM-dd. The parameterless ToString uses the invariant
    /// culture.
    /// </summary>
    public string ToString(string? format, IFormatProvider? provider) => ToDateTime().ToString(format ?? "yyyy-MM-dd", provider);
    public override string ToString() => ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
