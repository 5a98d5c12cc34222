using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using BeldeBex.ViewModels;
using MySqlConnector;
using BeldeBex.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(BeldeBex.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace BeldeBex.Tests;

/// <summary>
/// Runs the tests as a user of ./start.sh: its own home and data folder, the opener stand-in on
/// PATH, and the stand-in server serving a copy of stubs/data on test ports.
/// </summary>
public static class TestSetup
{
    public static readonly string Repo = _FindRepo(AppContext.BaseDirectory);
    public static readonly string Temp = Directory.CreateTempSubdirectory("beldebex-tests").FullName;
    public static readonly string Data = Path.Join(Temp, "data");
    public static readonly string Home = Path.Join(Temp, "home");
    public const int HttpPort = 18480;
    public static readonly string Url = $"http://127.0.0.1:{HttpPort}";

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Join(Home, ".config"));
        Environment.SetEnvironmentVariable("PATH", $"{Path.Join(Repo, "stubs", "bin")}:{Environment.GetEnvironmentVariable("PATH")}");

        Directory.CreateDirectory(Path.Join(Home, ".steam"));
        File.CreateSymbolicLink(Path.Join(Home, ".steam", "steam"), Path.Join(Repo, "stubs", "steam"));
        Process.Start("cp", new[] { "-r", Path.Join(Repo, "stubs", "data"), Data })!.WaitForExit();
        string access = File.ReadAllText(Path.Join(Data, "access.json")).Replace(":8480", $":{HttpPort}").Replace("2303", "12303");
        File.WriteAllText(Path.Join(Data, "access.json"), access);
        Directory.CreateDirectory(Path.Join(Home, ".config", "BeldeBex"));
        File.WriteAllText(Path.Join(Home, ".config", "BeldeBex", "access.json"), access);

        var server = Process.Start("python3", new[] { Path.Join(Repo, "stubs", "Server", "server.py"), "--root", Data,
            "--http-port", $"{HttpPort}", "--query-port", "12303", "--game", "Test Game", "--map", "Stratis", "--players", "3", "--max-players", "40" })!;
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
        for (int i = 0; i < 100 && !_IsListening(); i++)
        {
            System.Threading.Thread.Sleep(100);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI();
    }

    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();

    /// <summary>
    /// Opens a new main window as App does on a desktop, once the boot of the last one has ended;
    /// its splash starts the boot.
    /// </summary>
    public static async Task<MainWindow> StartLauncher()
    {
        // The headless session gives the application no lifetime, and it can't be set after setup.
        typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(Application.Current, Lifetime);
        if (Lifetime.MainWindow?.DataContext is MainWindowViewModel last)
        {
            await Until(() => last.Child is ShellView || Lifetime.MainWindow.OwnedWindows.Any() ? last : null);
        }

        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        Lifetime.MainWindow = window;
        window.Show();
        return window;
    }

    /// <summary>
    /// Waits, with the UI running, until probe gives something.
    /// </summary>
    public static async Task<T> Until<T>(Func<T?> probe, int seconds = 30) where T : class
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; await Task.Delay(50))
        {
            if (probe() is T value)
            {
                return value;
            }
        }
        throw new TimeoutException("The launcher did not get there.");
    }

    /// <summary>
    /// The dialog the launcher shows over its main window, once it shows one.
    /// </summary>
    public static Task<T> Dialog<T>(Window window) where T : Window
    {
        return Until(() => window.OwnedWindows.OfType<T>().LastOrDefault());
    }

    /// <summary>
    /// Runs SQL on the whitelist database that access.json names.
    /// </summary>
    public static void Database(string sql)
    {
        using var connection = new MySqlConnection("Server=127.0.0.1;UserID=beldebex;Password=beldebex;Database=beldebex");
        connection.Open();
        new MySqlCommand(sql, connection).ExecuteNonQuery();
    }

    private static bool _IsListening()
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", HttpPort);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string _FindRepo(string folder)
    {
        return Directory.Exists(Path.Join(folder, "stubs")) ? folder : _FindRepo(Path.GetDirectoryName(folder)!);
    }
}
