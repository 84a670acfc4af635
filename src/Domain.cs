/*
 * Models a version 2 task board read from JSON: Board.Decode deserializes and checks it, and each
 * BoardItem derives its name, open state, label, progress line and search text from raw fields and
 * named boolean signals. Board orders items by latest activity and splits them into
 * owner-decision, running and attention views, which List combines with a word filter.
 */
using System.Text.Json;

namespace NorviRix;

public sealed record Signal(bool? v);
public sealed record Lifecycle(string state);
public sealed record NextStep(string? text);
public sealed record Current(string? role, string? cli, string? model);
public sealed record TaskTime(string? last_activity_at, string? created_at, double? active_elapsed_s);

public sealed record BoardItem(string uid, string title, string? title_alias, string project, string status,
    string? status_reason, Dictionary<string, Signal> signals, Lifecycle? lifecycle, NextStep? next,
    Current? current, TaskTime? time)
{
    public string Name => string.IsNullOrEmpty(title_alias) ? title : title_alias!;
    public DateTimeOffset? ActivityDate => Dates.Parse(time?.last_activity_at) ?? Dates.Parse(time?.created_at);
    /// <summary>
    /// A lifecycle, when present, decides; without one only status "done" counts as closed.
    /// </summary>
    public bool IsOpen => lifecycle is not null ? lifecycle.state is not ("ended" or "closed") : status != "done";
    /// <summary>
    /// A missing signal and a signal whose v is null both give null; Has counts only true.
    /// </summary>
    public bool? Value(string name) => signals.TryGetValue(name, out var signal) ? signal?.v : null;
    public bool Has(string name) => Value(name) == true;
    public bool NeedsHost
    {
        get
        {
            if (Has("blocked") || Has("silent") || Has("unreconciled") ||
                Has("ready_to_start") || Has("long_run") || status is "blocked" or "attention" or "pending")
                return true;
            if (lifecycle?.state == "accepted") return true;
            // Gives true when waiting_owner is absent or null, or when the item is done with an
            // open lifecycle; any other waiting_owner value gives false.
            return !(Value("waiting_owner") is not null && !(status == "done" && lifecycle?.state == "open"));
        }
    }
    public string Label
    {
        get
        {
            // Checks run in priority order, so a closed item never shows waiting_owner, and
            // waiting_owner outranks accepted, silent and status.
            if (!IsOpen) return lifecycle?.state == "ended" ? "已结束" : "已收口";
            if (Has("waiting_owner")) return "待你决定";
            if (lifecycle?.state == "accepted") return "待收口";
            if (Has("silent")) return "静默待核";
            return status switch { "blocked" => "阻塞", "attention" => "待对账", "active" => "进行中",
                "pending" => "待处理", "planned" => "已规划", "done" => "待核对", _ => "待核" };
        }
    }
    public string Execution => string.Join(" · ", new[] { current?.role, current?.cli, current?.model }
        .Where(x => !string.IsNullOrEmpty(x)));
    public string Progress => Has("in_flight")
        ? $"{(Execution.Length == 0 ? "执行信息待核" : Execution)} · " +
          $"{(time?.active_elapsed_s is { } active ? $"已运行 {Math.Floor(Math.Max(0, active / 60.0))} 分钟" : "耗时未知")}"
        : !string.IsNullOrEmpty(next?.text) ? next!.text : status_reason ?? "详情见控制台";
    public string SearchText => string.Join(' ', [Name, title, project, Label, Progress, next?.text, uid]);
}

public sealed record Board(string generator, int schema_version, string generated_at, BoardItem[] items)
{
    /// <summary>
    /// Decode has already rejected an unparsable generated_at, so the null-forgiving access holds
    /// for decoded boards.
    /// </summary>
    public DateTimeOffset Generated => Dates.Parse(generated_at)!.Value;

    public static Board Decode(string json)
    {
        try
        {
            var board = JsonSerializer.Deserialize<Board>(json) ?? throw new JsonException();
            // Rejects a wrong generator or schema, missing required fields, null signal entries,
            // null lifecycle states and duplicate uids compared ordinally.
            if (board.generator != "norvirix-board" || board.schema_version != 2 ||
                Dates.Parse(board.generated_at) is null || board.items is null ||
                board.items.Any(i => i is null || i.uid is null || i.title is null || i.project is null ||
                    i.status is null || i.signals is null || i.signals.Values.Any(v => v is null) ||
                    i.lifecycle is not null && i.lifecycle.state is null) ||
                board.items.Select(i => i.uid).Distinct(StringComparer.Ordinal).Count() != board.items.Length)
                throw new JsonException();
            return board;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new FormatException("此地址未返回有效的任务看板 v2 数据。", ex);
        }
    }

    /// <summary>
    /// Newest activity first; items with no parsable date sort last, and ties fall back to uid.
    /// </summary>
    public IEnumerable<BoardItem> Sorted => items
        .OrderByDescending(i => i.ActivityDate ?? DateTimeOffset.MinValue)
        .ThenBy(i => i.uid, StringComparer.Ordinal);

    public IEnumerable<BoardItem> Owner => Sorted.Where(i => i.IsOpen && i.Has("waiting_owner"));
    public IEnumerable<BoardItem> Running => Sorted.Where(i => i.IsOpen && i.Has("in_flight"));
    public IEnumerable<BoardItem> Attention => Sorted.Where(i => i.IsOpen && !i.Has("waiting_owner") && i.NeedsHost);

    public BoardItem[] List(TaskFilter filter, string query = "")
    {
        // Attention excludes waiting_owner items, so concatenating it with Owner lists no item
        // twice.
        var source = filter == TaskFilter.All ? Sorted
            : filter == TaskFilter.Running ? Running
            : Owner.Concat(Attention);
        // Splits on whitespace; an empty query yields no words, so All matches every item.
        var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return source.Where(i => words.All(w =>
            System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                i.SearchText, w,
                System.Globalization.CompareOptions.IgnoreCase |
                    System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)).ToArray();
    }
}
