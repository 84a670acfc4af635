namespace NorviRix.Tests;

public sealed class PreferencesTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("norvirix-").FullName;

    public PreferencesTests() => Environment.SetEnvironmentVariable("NORVIRIX_CLIENT_HOME", home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NORVIRIX_CLIENT_HOME", null);
        Directory.Delete(home, recursive: true);
    }

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        new Preferences { Endpoint = "http://localhost:9000", Interval = 120, ShowCount = false, Theme = "dark" }.Save();

        var loaded = Preferences.Load();

        Assert.Equal(("http://localhost:9000", 120, false, "dark"), (loaded.Endpoint, loaded.Interval, loaded.ShowCount, loaded.Theme));
        Assert.Equal([Path.Combine(home, "settings.json")], Directory.GetFiles(home));
    }

    [Fact]
    public void MissingOrUnreadableFileGivesDefaults()
    {
        Assert.Equal("http://127.0.0.1:8765", Preferences.Load().Endpoint);
        File.WriteAllText(Preferences.FilePath, "{ not json");
        Assert.Equal(60, Preferences.Load().Interval);
    }

    [Fact]
    public void SetStartupRefusesAnIsolatedInstance() =>
        Assert.Throws<InvalidOperationException>(() => Preferences.SetStartup(true));
}
