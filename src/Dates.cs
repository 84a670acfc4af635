/*
 * Parses strict ISO 8601 timestamps and formats elapsed time as short Chinese relative labels.
 */
using System.Text.RegularExpressions;

namespace NorviRix;

public static class Dates
{
  public static DateTimeOffset? Parse(string? value)
  {
    // Requires a full date, time to the second, an optional fraction and an explicit Z or ±hh:mm
    // offset; a value without an offset returns null.
    if (value == null || !Regex.IsMatch(value, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})$") ||
        !DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
      return null;
    return parsed;
  }
  public static string Relative(DateTimeOffset? date)
  {
    if (date == null) return "时间未知";
    // Future times clamp to 0 and read as just now; 7200 seconds gives 2 hours.
    var elapsed = Math.Max(0, (DateTimeOffset.UtcNow - date.Value).TotalSeconds);
    if (elapsed < 60) return "刚刚";
    if (elapsed < 3600) return $"{(int)(elapsed / 60)} 分钟前";
    if (elapsed < 86400) return $"{(int)(elapsed / 3600)} 小时前";
    return $"{(int)(elapsed / 86400)} 天前";
  }
}
