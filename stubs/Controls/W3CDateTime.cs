// Stand-in for W3CDateTime: reads the dates feeds carry, W3C/ISO 8601 ("2004-01-05T09:05:00+01:00",
// "2004-01-05") and RFC 822 ("Mon, 05 Jan 2004 09:05:00 GMT", zones GMT, UT, Z, US names or
// +hhmm). A date it cannot read throws FormatException.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

public class W3CDateTime
{
    private static readonly Regex Rfc822 = new Regex(
        @"^\s*(?:[A-Za-z]{3},\s*)?(\d{1,2})\s+([A-Za-z]{3})\s+(\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?\s*([A-Za-z]+|[+-]\d{4})?\s*$");
    private static readonly string[] Months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    private readonly DateTimeOffset value;

    private W3CDateTime(DateTimeOffset value)
    {
        this.value = value;
    }

    public static W3CDateTime Parse(string text)
    {
        Match m = Rfc822.Match(text ?? string.Empty);
        if (m.Success)
        {
            int month = Array.IndexOf(Months, m.Groups[2].Value.ToLowerInvariant()) + 1;
            int year = int.Parse(m.Groups[3].Value);
            if (year < 100) year += year < 50 ? 2000 : 1900;
            if (month == 0) throw new FormatException("Unknown month in '" + text + "'.");
            int second = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0;
            return new W3CDateTime(new DateTimeOffset(year, month, int.Parse(m.Groups[1].Value),
                int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), second, Zone(m.Groups[7].Value, text)));
        }
        DateTimeOffset iso;
        string[] formats = { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mmK", "yyyy-MM-dd", "yyyy-MM", "yyyy" };
        if (DateTimeOffset.TryParseExact((text ?? string.Empty).Trim(), formats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out iso))
        {
            return new W3CDateTime(iso);
        }
        throw new FormatException("'" + text + "' is not a W3C or RFC 822 date.");
    }

    private static TimeSpan Zone(string zone, string text)
    {
        switch (zone.ToUpperInvariant())
        {
            case "": case "GMT": case "UT": case "UTC": case "Z": return TimeSpan.Zero;
            case "EST": return TimeSpan.FromHours(-5);
            case "EDT": return TimeSpan.FromHours(-4);
            case "CST": return TimeSpan.FromHours(-6);
            case "CDT": return TimeSpan.FromHours(-5);
            case "MST": return TimeSpan.FromHours(-7);
            case "MDT": return TimeSpan.FromHours(-6);
            case "PST": return TimeSpan.FromHours(-8);
            case "PDT": return TimeSpan.FromHours(-7);
        }
        if (zone[0] == '+' || zone[0] == '-')
        {
            TimeSpan offset = new TimeSpan(int.Parse(zone.Substring(1, 2)), int.Parse(zone.Substring(3, 2)), 0);
            return zone[0] == '-' ? offset.Negate() : offset;
        }
        throw new FormatException("Unknown time zone in '" + text + "'.");
    }

    public DateTime ToUniversalTime()
    {
        return value.UtcDateTime;
    }
}
