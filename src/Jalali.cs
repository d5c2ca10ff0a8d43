/*
 * Reads user dates in either the Persian or the Gregorian calendar and turns them into DateTime.
 * It also formats dates back as Persian text and gives the span of a Persian year.
 */
using System.Globalization;

namespace QuameRo;

/// <summary>Accepts both Persian and Gregorian dates coming from users/models.</summary>
public static class Jalali
{
    private static readonly PersianCalendar Pc = new();
    public static DateTime Parse(string s)
    {
        // Dashes become slashes, so 1402-01-05 and 1402/01/05 split into the same three parts.
        var parts = s.Trim().Replace('-', '/').Split('/');
        if (parts.Length != 3) throw new AgentError("تاریخ نامعتبر: " + s);
        try
        {
            int y = int.Parse(Digits(parts[0])), m = int.Parse(Digits(parts[1])), d = int.Parse(Digits(parts[2]));
            // A year below 1700 is read as Persian, so 1402/01/01 gives 21 March 2023. Any parse
            // or range failure becomes an AgentError.
            return y < 1700 ? Pc.ToDateTime(y, m, d, 0, 0, 0, 0) : new DateTime(y, m, d);
        }
        catch { throw new AgentError("تاریخ نامعتبر: " + s); }
    }
    public static string ToJalali(DateTime d) => $"{Pc.GetYear(d):0000}/{Pc.GetMonth(d):00}/{Pc.GetDayOfMonth(d):00}";
    /// <summary>
    /// The last day of the year is the day before the next year's first day.
    /// </summary>
    public static (DateTime From, DateTime To) YearBounds(int jy) => (Pc.ToDateTime(jy, 1, 1, 0, 0, 0, 0), Pc.ToDateTime(jy + 1, 1, 1, 0, 0, 0, 0).AddDays(-1));
    private static string Digits(string s)
    {
        var c = s.Trim().ToCharArray();
        // Persian and Arabic-Indic digits are mapped to ASCII so that int.Parse can read them.
        for (int i = 0; i < c.Length; i++) if (c[i] >= '۰' && c[i] <= '۹') c[i] = (char)('0' + (c[i] - '۰')); else if (c[i] >= '٠' && c[i] <= '٩') c[i] = (char)('0' + (c[i] - '٠'));
        return new string(c);
    }
}
