/*
 * Formats cents with a currency prefix, sign first, cents shown only when nonzero: -150 with "$"
 * gives "-$1.50".
 */
namespace Zalveno;

internal static class Cash
{
    public static string Show(long cents, string cur)
    {
        var abs = Math.Abs(cents);
        return (cents < 0 ? "-" : "") + cur + (abs / 100).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
            (abs % 100 == 0 ? "" : "." + (abs % 100).ToString("00"));
    }
}
