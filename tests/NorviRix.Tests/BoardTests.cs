namespace NorviRix.Tests;

public class BoardTests
{
    public static string Body(string items, string? generatedAt = null, string generator = "norvirix-board", int schema = 2) =>
        $$"""{"generator":"{{generator}}","schema_version":{{schema}},"generated_at":"{{generatedAt ?? DateTime.UtcNow.ToString("O")}}","items":[{{items}}]}""";

    public const string Items = """
        {"uid":"owner","title":"Alpha release","project":"web","status":"attention","signals":{"waiting_owner":{"v":true}},
         "time":{"last_activity_at":"2026-12-10T08:00:00Z"}},
        {"uid":"run","title":"Beta index","project":"search","status":"active","signals":{"in_flight":{"v":true},"waiting_owner":{"v":false}},
         "current":{"role":"builder","cli":"indexer","model":"small"},"time":{"last_activity_at":"2026-12-12T08:00:00Z","active_elapsed_s":150.9}},
        {"uid":"blocked","title":"Gamma certificate","project":"ops","status":"blocked","signals":{"blocked":{"v":true},"waiting_owner":{"v":false}}},
        {"uid":"done","title":"Delta notes","project":"web","status":"done","signals":{"waiting_owner":{"v":false}},"lifecycle":{"state":"closed"},
         "time":{"created_at":"2026-12-11T08:00:00+08:00"}}
        """;

    static string[] Uids(IEnumerable<BoardItem> items) => items.Select(i => i.uid).ToArray();

    [Fact]
    public void DecodedBoardListsEachFilterAndSearch()
    {
        var board = Board.Decode(Body(Items));

        Assert.Equal(["owner", "blocked"], Uids(board.List(TaskFilter.Attention)));
        Assert.Equal(["run"], Uids(board.List(TaskFilter.Running)));
        // Newest activity first, undated last.
        Assert.Equal(["run", "done", "owner", "blocked"], Uids(board.List(TaskFilter.All)));
        Assert.Equal(["run"], Uids(board.List(TaskFilter.All, "  INDEX beta ")));
        Assert.Empty(board.List(TaskFilter.All, "beta alpha"));
        Assert.Equal("builder · indexer · small · 已运行 2 分钟", board.items[1].Progress);
    }

    [Theory]
    [InlineData("other-board", 2, "2026-12-13T10:00:00Z", "")]
    [InlineData("norvirix-board", 1, "2026-12-13T10:00:00Z", "")]
    [InlineData("norvirix-board", 2, "2026-12-13 10:00:00", "")]
    [InlineData("norvirix-board", 2, "2026-12-13T10:00:00Z", """{"uid":"a","title":"t","project":"p","status":"active","signals":{"x":null}}""")]
    [InlineData("norvirix-board", 2, "2026-12-13T10:00:00Z", """{"uid":"a","title":"t","project":"p","status":"active","signals":{}},{"uid":"a","title":"u","project":"p","status":"active","signals":{}}""")]
    [InlineData("norvirix-board", 2, "2026-12-13T10:00:00Z", """{"uid":"a","title":"t","project":"p","status":"active","signals":{},"lifecycle":{}}""")]
    public void DecodeRefusesWhatIsNotABoardV2(string generator, int schema, string generatedAt, string items)
    {
        Assert.Throws<FormatException>(() => Board.Decode(Body(items, generatedAt, generator, schema)));
    }

    static BoardItem Item(string status, string? lifecycle = null, params string[] signals) =>
        new("u", "title", null, "p", status, null, signals.ToDictionary(s => s, _ => new Signal(true)),
            lifecycle is null ? null : new Lifecycle(lifecycle), null, null, null);

    [Fact]
    public void OpennessLabelAndProgressRules()
    {
        Assert.True(Item("done", "open").IsOpen);
        Assert.False(Item("done").IsOpen);
        Assert.Equal("已结束", Item("active", "ended").Label);
        Assert.Equal("已收口", Item("active", "closed").Label);
        Assert.Equal("待你决定", Item("blocked", null, "waiting_owner").Label);
        Assert.Equal("待收口", Item("active", "accepted").Label);
        Assert.Equal("静默待核", Item("active", null, "silent").Label);
        Assert.Equal("待核对", Item("done", "open").Label);
        Assert.Equal("待核", Item("unknown").Label);
        Assert.Equal("执行信息待核 · 耗时未知", Item("active", null, "in_flight").Progress);
        Assert.Equal("详情见控制台", Item("active").Progress);
    }

    [Fact]
    public void NeedsHostRules()
    {
        var answered = new Dictionary<string, Signal> { ["waiting_owner"] = new(false) };
        Assert.False((Item("active") with { signals = answered }).NeedsHost);
        Assert.True(Item("active").NeedsHost);
        Assert.True((Item("active") with { signals = new() { ["waiting_owner"] = new(null) } }).NeedsHost);
        Assert.True((Item("done", "open") with { signals = answered }).NeedsHost);
        Assert.True((Item("pending") with { signals = answered }).NeedsHost);
        Assert.True((Item("active", "accepted") with { signals = answered }).NeedsHost);
    }
}
