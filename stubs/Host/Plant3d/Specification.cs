// Stand-in for the CAD host's API (not the real product): a spec file opened on its own (part types, sizes, display names).
using System.Collections;
using Autodesk.ProcessPower.PartsRepository;

namespace Autodesk.ProcessPower.PartsRepository.Specification;

public class PipePartSpecification
{
    private readonly SpecData _data;

    internal PipePartSpecification(SpecData data) => _data = data;

    /// <summary>The spec in that file, or null when the file cannot be read.</summary>
    public static PipePartSpecification OpenSpecification(string specFile)
    {
        try { return new(SpecData.Read(specFile)); }
        catch (Exception) { return null; }
    }

    public IEnumerable GetAvailablePartTypes() => _data.Parts.Select(p => p.Type).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public IEnumerable<NominalDiameter> GetPartTypeNominalSizes(string type) =>
        _data.Parts.Where(p => p.Type.Equals(type, StringComparison.OrdinalIgnoreCase)).Select(p => p.NominalDiameter)
            .GroupBy(n => n.Inches).OrderBy(g => g.Key).Select(g => g.First()).ToList();

    public string GetPartTypeDisplayName(string type) => _data.Types.TryGetValue(type, out var n) ? n : type;
}
