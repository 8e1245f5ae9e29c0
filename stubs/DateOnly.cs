// Stand-in for System.DateOnly and System.TimeOnly, which net48 lacks: only the members the
// desktop calls (TryParseExact, DayNumber, AddDays, ToDateTime, ordering, formatting, MinValue).
using System.Globalization;

namespace System;

public readonly struct DateOnly : IFormattable
{
    readonly DateTime date;
    DateOnly(DateTime value) { date = value.Date; }
    public int DayNumber => (int)(date.Ticks / TimeSpan.TicksPerDay);
    public DateOnly AddDays(int value) => new(date.AddDays(value));
    public DateTime ToDateTime(TimeOnly time) => new(date.Ticks + time.Ticks);
    public static bool TryParseExact(string? s, string format, out DateOnly result) => TryParseExact(s, format, null, DateTimeStyles.None, out result);
    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var parsed);
        result = new(parsed);
        return ok;
    }
    public static bool operator <(DateOnly left, DateOnly right) => left.date < right.date;
    public static bool operator >(DateOnly left, DateOnly right) => left.date > right.date;
    public string ToString(string? format, IFormatProvider? formatProvider) => date.ToString(format ?? "d", formatProvider);
}

public readonly struct TimeOnly
{
    public static readonly TimeOnly MinValue = default;
    /// <summary>
    /// Ticks is fixed at 0, so ToDateTime always gives midnight, unlike System.TimeOnly.
    /// </summary>
    public long Ticks => 0;
}
