/*
 * Checks three pieces of code that need no running host: pipe-size parsing and display in Nd, the
 * nozzle number ModelReader.NozzleIndex reads from a port reference, and Layout.Load on the demo
 * layout file. Each theory row is one input traced through the call and compared with its expected
 * result.
 */
using Xunit;

namespace pidgen.Tests;

/// <summary>Rules the 3D and PIDGEN jobs rest on: size text, nozzle references, the layout file.</summary>
public class OwnCodeTests
{
    /// <summary>
    /// Rows show the size text being normalised: "1-1/2 in" parses to 1.5 and is shown back as 1
    /// 1/2", and a bare 150 in metric mode is shown with an mm suffix.
    /// </summary>
    [Theory]
    [InlineData("4\"", true, 4.0, "4\"")]
    [InlineData("1 1/2\"", true, 1.5, "1 1/2\"")]
    [InlineData("1-1/2 in", true, 1.5, "1 1/2\"")]
    [InlineData("3/4\"", true, 0.75, "3/4\"")]
    [InlineData("100mm", false, 100.0, "100mm")]
    [InlineData("150", false, 150.0, "150mm")]
    public void NdReadsSizesAsWrittenAndShowsThemBack(string text, bool imperial, double value, string shown)
    {
        var nd = Nd.Parse(text, imperial);
        Assert.Equal(value, nd.Value, 6);
        Assert.Equal(shown, Nd.Display(nd));
    }

    /// <summary>
    /// The imperial flag decides which units are accepted, so 100mm fails in imperial mode and 4"
    /// fails in metric mode. Null text, a word and a zero denominator also end in ApiException.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("four", true)]
    [InlineData("1/0\"", true)]
    [InlineData("100mm", true)]
    [InlineData("4\"", false)]
    public void NdRefusesBadOrForeignSizesAsAnApiError(string? text, bool imperial) =>
        Assert.Throws<ApiException>(() => Nd.Parse(text!, imperial));

    /// <summary>
    /// The S10002 and N-2 forms give nozzle 2, and the N may be lower case. S1, S2, null and an
    /// equipment tag all give 0.
    /// </summary>
    [Theory]
    [InlineData("S10002", 2)]
    [InlineData("N-2", 2)]
    [InlineData("n2", 2)]
    [InlineData("S1", 0)]
    [InlineData("S2", 0)]
    [InlineData(null, 0)]
    [InlineData("P-101", 0)]
    public void NozzleIndexReadsTheNozzleNumberAndNothingElse(string? port, int index) =>
        Assert.Equal(index, ModelReader.NozzleIndex(port!));

    /// <summary>
    /// Every From or To that is set must name an item or line id from the same file. Nulls are
    /// skipped, and ids must also be unique when compared case-insensitively.
    /// </summary>
    [Fact]
    public void TheDemoLayoutLoadsAndItsLinesEndOnItsOwnItems()
    {
        var layout = Layout.Load(Path.Combine(TestHost.Root, "002_pidgen", "layouts", "demo-pid.json"));
        var items = layout.Equipment.Concat(layout.Instruments).Concat(layout.Offpage).Concat(layout.Inline).ToList();
        Assert.False(string.IsNullOrEmpty(layout.Name));
        Assert.NotEmpty(layout.Lines);
        Assert.All(items, i => Assert.Equal(1.0, i.Scale));
        var ids = items.Select(i => i.Id).Concat(layout.Lines.Select(l => l.Id)).ToList();
        Assert.Equal(ids.Count, ids.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(layout.Lines.SelectMany(l => new[] { l.From, l.To }).Where(e => e != null), e => Assert.Contains(e, ids));
    }
}
