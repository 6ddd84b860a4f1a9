/*
 * Sets the application up at startup. It takes a per-user data folder, the backend address and the
 * core executable's path, with the latter two read from environment variables or given local
 * defaults. It wires the services into one view model and shows the main window bound to it. It
 * disposes the view model on exit.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using BrareRix.Services;
using BrareRix.ViewModels;

namespace BrareRix;

/// <summary>
/// Builds the services and the one window. FUNCTIONS_BASE_URL names the backend and XRAY_PATH the
/// Xray core.
/// </summary>
public partial class App : Application
{
    private MainViewModel? _viewModel;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrareRix");
        // With the variable unset, calls go to a loopback backend on port 5001. A base URL without
        // a trailing slash also works, because the client appends one.
        var functionsBaseUrl = Environment.GetEnvironmentVariable("FUNCTIONS_BASE_URL") ?? "http://127.0.0.1:5001/";
        var xrayPath = Environment.GetEnvironmentVariable("XRAY_PATH") ?? Path.Combine(AppContext.BaseDirectory, "xray.exe");

        _viewModel = new MainViewModel(
            new DeviceIdentityService(dataDirectory),
            new ActivationStore(Path.Combine(dataDirectory, "activation.json")),
            new FirebaseCallableClient(new HttpClient(), functionsBaseUrl),
            new XrayProcessService(xrayPath, Path.Combine(dataDirectory, "xray-config.json")),
            new WindowsElevationService());
        new MainWindow { DataContext = _viewModel }.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _viewModel?.Dispose();
        base.OnExit(e);
    }
}
