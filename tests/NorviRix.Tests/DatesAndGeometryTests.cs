namespace NorviRix.Tests;

public class DatesAndGeometryTests
{
    [Fact]
    public void ParseTakesOnlyIsoWithAnOffset()
    {
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 2, 0, 0, 500, TimeSpan.Zero), Dates.Parse("2026-12-13T10:00:00.5+08:00"));
        Assert.NotNull(Dates.Parse("2026-12-13T10:00:00Z"));
        foreach (var value in new[] { "2026-12-13T10:00:00", "2026-12-13 10:00:00Z", "13/12/2026", "2026-13-45T10:00:00Z", null })
            Assert.Null(Dates.Parse(value));
    }

    [Fact]
    public void RelativeSteps()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal("时间未知", Dates.Relative(null));
        Assert.Equal("刚刚", Dates.Relative(now.AddHours(1)));
        Assert.Equal("2 分钟前", Dates.Relative(now.AddSeconds(-150)));
        Assert.Equal("2 小时前", Dates.Relative(now.AddSeconds(-7200)));
        Assert.Equal("3 天前", Dates.Relative(now.AddDays(-3.5)));
    }

    [Fact]
    public void FitPlacesThePanelBesideTheAnchorInsideTheWorkArea()
    {
        Assert.Equal(new PixelFrame(1520, 484, 392, 548), PanelGeometry.Fit(1900, 1060, 0, 0, 1920, 1040, 1));
        Assert.Equal(new PixelFrame(432, 170, 588, 822), PanelGeometry.Fit(1000, 1000, 0, 0, 2880, 1728, 1.5));
        // A tiny work area shrinks the margin to a quarter of its smaller side.
        Assert.Equal(new PixelFrame(104, 204, 12, 8), PanelGeometry.Fit(0, 0, 100, 200, 20, 16, 1));
    }
}
