using Microsoft.Win32;
using System.IO;
using System.Text.Json;

namespace NorviRix;

public sealed class Preferences
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "NorviRix.Tray";
    /// <summary>
    /// Setting this variable moves the settings folder for an isolated instance. SetStartup refuses
    /// to run while it is set.
    /// </summary>
    public static string DirectoryPath => Environment.GetEnvironmentVariable("NORVIRIX_CLIENT_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviRix");
    public static string FilePath => Path.Combine(DirectoryPath, "settings.json");
    public string Endpoint { get; set; } = "http://127.0.0.1:8765";
    public int Interval { get; set; } = 60;
    public bool ShowCount { get; set; } = true;
    public string Theme { get; set; } = "system";
    public static Preferences Load()
    {
        // A missing or unreadable file gives the defaults.
        try
        {
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new Preferences();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Preferences();
        }
    }
    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        // A unique temp name keeps concurrent saves apart. Moving it over the file means a failed
        // write leaves the old settings intact.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            // The temp file only remains here when the write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static string StartupCommand => "\"" + Environment.ProcessPath + "\" --background";
    public static bool StartupEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only an entry naming this exact executable, in any case, counts as enabled.
            return string.Equals(key?.GetValue(RunName) as string, StartupCommand, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void SetStartup(bool enabled)
    {
        if (Environment.GetEnvironmentVariable("NORVIRIX_CLIENT_HOME") is not null)
            throw new InvalidOperationException("隔离测试实例不写真实开机启动项。");
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(RunName, StartupCommand);
        else if (StartupEnabled) key.DeleteValue(RunName, throwOnMissingValue: false);
    }
}
