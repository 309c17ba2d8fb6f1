using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;

namespace pidgen;

/// <summary>
/// Nominal pipe sizes as people write them: 4", 1 1/2", 1-1/2", 0.75in, 100mm, or a bare number in the
/// project's unit. Values are in the project's unit (inches or millimetres).
/// </summary>
internal static class Nd
{
    private static readonly Regex Size = new(
        @"^(?:(?<whole>\d+)[ -]+)?(?<num>\d+)/(?<den>\d+)\s*(?<unit>""|in|inch|mm)?$|^(?<value>\d+(?:\.\d+)?)\s*(?<unit>""|in|inch|mm)?$",
        RegexOptions.IgnoreCase);

    /// <summary>Parses a size in the project's units; bad text, or a unit the project does not use, is an ApiException.</summary>
    public static NominalDiameter Parse(string text, bool imperial)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ApiException("A size is required, written like 4\", 1 1/2\" or 100mm.");
        var m = Size.Match(text.Trim());
        if (!m.Success) throw Bad(text);
        double value;
        if (m.Groups["value"].Success) value = double.Parse(m.Groups["value"].Value, CultureInfo.InvariantCulture);
        else
        {
            double den = double.Parse(m.Groups["den"].Value, CultureInfo.InvariantCulture);
            value = den == 0 ? 0 : (m.Groups["whole"].Success ? double.Parse(m.Groups["whole"].Value, CultureInfo.InvariantCulture) : 0)
                                   + double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture) / den;
        }
        if (value <= 0) throw Bad(text);
        var unit = m.Groups["unit"].Value.ToLowerInvariant();
        // A unit the project does not use is refused rather than converted: nominal sizes are names
        // (4" is DN100, not 101.6 mm), so a converted size would not be one the specs hold.
        if (unit == "mm" && imperial)
            throw new ApiException($"'{text}' is metric, but this project uses inches: write sizes like 4\" or 1 1/2\".");
        if (unit != "" && unit != "mm" && !imperial)
            throw new ApiException($"'{text}' is in inches, but this project is metric: write sizes like 100mm.");
        return new NominalDiameter(value, imperial ? "in" : "mm");
    }

    private static ApiException Bad(string text) => new($"'{text}' is not a size. Write it like 4\", 1 1/2\" or 100mm.");

    /// <summary>Size text like 4", 1 1/2" or 100mm; null when there is none to show.</summary>
    public static string? Display(NominalDiameter nd)
    {
        if (nd == null || nd.Value <= 0) return null;
        if (string.Equals(nd.Units, "mm", StringComparison.OrdinalIgnoreCase))
            return nd.Value.ToString("0.##", CultureInfo.InvariantCulture) + "mm";
        // Inches as a whole number and a fraction in sixteenths, e.g. 1.5 -> 1 1/2".
        int whole = (int)Math.Floor(nd.Value), sixteenths = (int)Math.Round((nd.Value - whole) * 16);
        if (Math.Abs(nd.Value - whole - sixteenths / 16.0) > 1e-6)
            return nd.Value.ToString("0.###", CultureInfo.InvariantCulture) + "\"";
        if (sixteenths == 16) { whole++; sixteenths = 0; }
        if (sixteenths == 0) return whole + "\"";
        int num = sixteenths, den = 16;
        while (num % 2 == 0) { num /= 2; den /= 2; }
        return (whole > 0 ? whole + " " : "") + num + "/" + den + "\"";
    }
}
