using System;
using System.Globalization;

namespace Valvoria.Coverage;

/// <summary>A calendar day without time or zone, written <c>yyyy-MM-dd</c>.</summary>
public readonly struct CalendarDate : IEquatable<CalendarDate>, IComparable<CalendarDate>
{
    public int Year { get; }
    public int Month { get; }
    public int Day { get; }

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> for a day that does not exist.</summary>
    public CalendarDate(int year, int month, int day)
    {
        _ = new DateTime(year, month, day); // validates the day
        Year = year; Month = month; Day = day;
    }

    /// <summary>Strict parse of <c>yyyy-MM-dd</c>; an impossible day (e.g. 2024-13-01) fails.</summary>
    public static bool TryParse(string? text, out CalendarDate date)
    {
        date = default;
        if (text is null || text.Length != 10) return false;
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
        date = new CalendarDate(d.Year, d.Month, d.Day);
        return true;
    }

    private int Key => Year * 10000 + Month * 100 + Day;

    public int CompareTo(CalendarDate other) => Key.CompareTo(other.Key);
    public bool Equals(CalendarDate other) => Key == other.Key;
    public override bool Equals(object? obj) => obj is CalendarDate d && Equals(d);
    public override int GetHashCode() => Key;
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Year:D4}-{Month:D2}-{Day:D2}");

    public static bool operator ==(CalendarDate a, CalendarDate b) => a.Equals(b);
    public static bool operator !=(CalendarDate a, CalendarDate b) => !a.Equals(b);
    public static bool operator <(CalendarDate a, CalendarDate b) => a.Key < b.Key;
    public static bool operator >(CalendarDate a, CalendarDate b) => a.Key > b.Key;
    public static bool operator <=(CalendarDate a, CalendarDate b) => a.Key <= b.Key;
    public static bool operator >=(CalendarDate a, CalendarDate b) => a.Key >= b.Key;
}
