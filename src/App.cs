/*
 * Runs a single-instance tray app: the first process holds a named mutex and waits on a named
 * auto-reset event, which later launches signal to bring its panel forward. Startup loads
 * preferences and builds the board store and panel. It then wires up the tray menu, a refresh
 * timer at the configured interval, and a 15-second ticker that calls panel.Tick and updates the
 * status text. Store changes, preference edits, and power, theme and display events are all
 * handled on the dispatcher through UpdateStatus, UpdateTrayTheme or the panel. Exit unsubscribes
 * the system events and disposes what startup created.
 */
using System.Drawing;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace NorviRix;

public sealed class App : System.Windows.Application
{
  Mutex? mutex;
  EventWaitHandle? activation;
  RegisteredWaitHandle? waiter;
  WinForms.NotifyIcon? tray;
  Panel? panel;
  BoardStore? store;
  System.Windows.Threading.DispatcherTimer? timer;
  System.Windows.Threading.DispatcherTimer? ticker;
  Icon? trayIcon;
  /// <summary>
  /// Appends a timestamped line to diagnostic.log only when NORVIRIX_CLIENT_HOME is set; IO and
  /// access errors are swallowed so logging cannot stop startup.
  /// </summary>
  static void Trace(string message)
  {
    string? home = Environment.GetEnvironmentVariable("NORVIRIX_CLIENT_HOME");
    if (home == null) return;
    try { Directory.CreateDirectory(home); File.AppendAllText(Path.Combine(home, "diagnostic.log"), $"{DateTimeOffset.Now:O} {message}\n"); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
  }
  [STAThread]
  public static void Main(string[] args) { new App().Run(); }
  protected override void OnStartup(System.Windows.StartupEventArgs e)
  {
    base.OnStartup(e);
    // Explicit shutdown keeps the process alive while the panel is hidden, so only a Shutdown call
    // ends it.
    ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;Trace("startup");
    // The Local prefix scopes the single-instance check to the current session; a second launch
    // gets first false, signals the event so the running instance opens its panel, and exits.
    mutex = new Mutex(true, "Local\\NorviRix.Tray.0", out bool first);
    activation = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\NorviRix.Tray.Activate");
    if (!first) { activation.Set(); Shutdown(); return; }
    var prefs = Preferences.Load();
    store = new BoardStore(prefs.Endpoint, null) { Interval = prefs.Interval };Trace("preferences loaded");
    panel = new Panel(store, prefs);MainWindow = panel;Trace("panel constructed");
    if (e.Args.Contains("--test-pinned")) panel.PinForIsolatedTest();
    // With executeOnlyOnce false the wait re-arms after every signal; the callback runs on a pool
    // thread, so OpenPanel is marshalled to the dispatcher.
    waiter = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) =>
      Dispatcher.BeginInvoke(() => panel.OpenPanel()), null, Timeout.Infinite, false);
    tray = new WinForms.NotifyIcon { Visible = true, Text = "NorviRix · 等待连接" };
    UpdateTrayTheme();
    Trace("tray created");
    var menu = new WinForms.ContextMenuStrip();
    menu.Items.Add("打开面板", null, (_, _) => panel.OpenPanel());
    menu.Items.Add("刷新", null, async (_, _) => await store.RefreshAsync());
    menu.Items.Add("完整控制台", null, (_, _) => panel.OpenWeb(null));
    menu.Items.Add("设置", null, (_, _) => { panel.OpenPanel(); panel.ShowSettings(); });
    menu.Items.Add(new WinForms.ToolStripSeparator());
    menu.Items.Add("退出 NorviRix", null, (_, _) => Shutdown());
    tray.ContextMenuStrip = menu;
    tray.MouseClick += (_, a) => { if (a.Button == WinForms.MouseButtons.Left) { if (panel.IsVisible) panel.Hide(); else panel.OpenPanel(); } };
    store.Changed += UpdateStatus;
    // Applies the interval from the prefs object shared with the panel to the refresh timer, then
    // redraws the tray icon and status text.
    panel.PreferencesChanged += () => { timer.Interval = TimeSpan.FromSeconds(prefs.Interval); UpdateTrayTheme(); UpdateStatus(); };

    timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(prefs.Interval) };
    timer.Tick += async (_, _) => await store.RefreshAsync();
    timer.Start();
    ticker = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
    ticker.Tick += (_, _) => { panel.Tick(); UpdateStatus(); };
    ticker.Start();
    SystemEvents.PowerModeChanged += OnPower;
    SystemEvents.UserPreferenceChanged += OnPreference;
    SystemEvents.DisplaySettingsChanged += OnDisplay;
    // Not awaited, so the first fetch runs while the panel opens.
    store.RefreshAsync();Trace("refresh dispatched");
    // With --background only the tray icon appears at startup.
    if (!e.Args.Contains("--background")) panel.OpenPanel();
    Trace($"shown: {panel.IsVisible}");
  }
  void UpdateStatus()
  {
    if (store == null || panel == null || tray == null) return;
    var count = store.Board == null ? "未知" : store.Board.Running.Count().ToString();
    var text = $"NorviRix · {store.ConnectionText} · 在途 {count}";
    // Clamped to 63 characters to stay within the tray tooltip length limit.
    tray.Text = text.Length > 63 ? text[..63] : text;
    panel.Title = text;
  }
  void UpdateTrayTheme()
  {
    using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
    var value = key?.GetValue("SystemUsesLightTheme");
    // A missing key or a non-integer value counts as dark; only an integer 1 selects the light
    // ink.
    bool dark = value is not int light || light != 1;
    var ink = System.Windows.SystemParameters.HighContrast ? SystemColors.WindowText
      : dark ? Color.White
      : Color.FromArgb(32, 32, 32);
    // The old icon is disposed only after the tray holds the new one.
    var old = trayIcon;
    trayIcon = Brand.Tray(ink);
    if (tray != null) tray.Icon = trayIcon;
    old?.Dispose();
  }
  /// <summary>
  /// Suspend stops polling before suspending the store; resume restores the store, restarts the
  /// timer and fetches at once.
  /// </summary>
  void OnPower(object? sender, PowerModeChangedEventArgs e) => Dispatcher.BeginInvoke(async () =>
  {
    if (e.Mode == PowerModes.Suspend) { timer?.Stop(); store?.Suspend(); }
    else if (e.Mode == PowerModes.Resume) { store?.Resume(); timer?.Start(); if (store != null) await store.RefreshAsync(); }
  });
  void OnPreference(object? sender, UserPreferenceChangedEventArgs e) => Dispatcher.BeginInvoke(() => { UpdateTrayTheme(); panel?.ApplyTheme(); });
  void OnDisplay(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() => { if (panel?.IsVisible == true) panel.PositionPanel(); });
  /// <summary>
  /// SystemEvents are static, so the handlers must be removed or they keep this instance
  /// referenced.
  /// </summary>
  protected override void OnExit(System.Windows.ExitEventArgs e)
  {
    SystemEvents.PowerModeChanged -= OnPower;
    SystemEvents.UserPreferenceChanged -= OnPreference;
    SystemEvents.DisplaySettingsChanged -= OnDisplay;
    timer?.Stop();ticker?.Stop();waiter?.Unregister(null);store?.Dispose();tray?.Dispose();trayIcon?.Dispose();activation?.Dispose();mutex?.Dispose();base.OnExit(e);
  }
}
