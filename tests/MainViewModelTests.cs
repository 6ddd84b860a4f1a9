/*
 * Tests the main view model end to end. Each test builds it with real identity, store,
 * callable-client and process services rooted in a fresh temporary folder, while an in-memory HTTP
 * handler answers each backend function by name. Commands run without being awaited, so helpers
 * execute a command and then spin until IsBusy clears or the VPN status leaves its transitional
 * values. Dispose ends the view model and deletes the folder.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using BrareRix.Models;
using BrareRix.Services;
using BrareRix.ViewModels;
using Xunit;
using static BrareRix.Tests.Backend;

namespace BrareRix.Tests;

/// <summary>
/// Drives MainViewModel as App builds it, with the real services on a temporary folder; the
/// backend's answers come from the test's own handler, so every test begins behind the licence
/// check.
/// </summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Thirty days ahead in Unix milliseconds, computed once from the clock, so Licensed counts as
    /// unexpired; the settings test formats this same value to compare ExpiresOn.
    /// </summary>
    private static readonly long NextMonth = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds();
    /// <summary>
    /// An unexpired activation whose user id "user-1" must appear in the config written on connect.
    /// </summary>
    private static readonly DeviceActivation Licensed = new("user-1", "a", NextMonth, null, null, "license_key");
    /// <summary>
    /// Alpha on port 443 is selected by default and Beta uses 8443; the selection list shows them
    /// as "host:port".
    /// </summary>
    private static readonly VpnServer[] Servers =
    {
        new("a", "Alpha", "alpha.test", 443, "alpha.test", "public-key", "short-id", "chrome", "xtls-rprx-vision", null, null, null),
        new("b", "Beta", "beta.test", 8443, "", "public-key", null, "chrome", null, null, null, null)
    };

    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own folder for the device
    /// id, activation file and core config.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("brarerix-").FullName;
    private readonly Backend _backend = new();
    private MainViewModel? _viewModel;

    /// <summary>
    /// A new store on the same file at each read, so assertions check what is on disk rather than
    /// any in-memory copy.
    /// </summary>
    private ActivationStore Store => new(Path.Combine(_folder, "activation.json"));

    public void Dispose()
    {
        // The view model is disposed before the folder is deleted, because disposing it ends any
        // core process still running from that folder.
        _viewModel?.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void ActivationCheck_AtStartAndOnRefresh_AppliesSavesAndLoadsServers()
    {
        // The status answer is nested as result.status. Its reason is echoed into ErrorMessage as
        // "Server status: no trial".
        _backend.Answers["getDeviceActivation"] = Result(new { status = new { status = "trial_unavailable", reason = "no trial" } });
        var viewModel = Start();
        Assert.True(viewModel.ActivationRequired);
        Assert.Equal("Trial is not available for this device. Enter a license key to continue.", viewModel.ActivationMessage);
        Assert.Equal("Server status: no trial", viewModel.ErrorMessage);

        // An auto-started 7-day trial must be saved and announced with a notice beginning "Trial
        // started for 7 days."
        var trial = Licensed with { SubscriptionType = "trial", TrialAutoStarted = true, TrialDurationDays = 7 };
        _backend.Answers["getDeviceActivation"] = Result(new { activation = trial });
        _backend.Answers["getVpnServers"] = Result(Servers);
        // Refresh repeats the startup check against the new answers.
        Run(viewModel, viewModel.RefreshCommand);

        Assert.True(viewModel.IsActivated);
        Assert.Equal(trial, Store.Load());
        Assert.StartsWith("Trial started for 7 days.", viewModel.NoticeMessage);
        Assert.Equal("Alpha", viewModel.CurrentServerName);
    }

    /// <summary>
    /// Every status here asks for a key, but only "expired" deletes the saved activation, as the
    /// kept column states.
    /// </summary>
    [Theory]
    [InlineData("expired", "License expired. Please activate again.", false)]
    [InlineData("trial_quota_exceeded", "Trial capacity is currently full. Enter a license key to continue.", true)]
    [InlineData("paused", "Enter your license key to continue.", true)]
    public void ActivationCheck_StatusAsksForAKey_AndOnlyExpiredClearsTheSavedActivation(string status, string message, bool kept)
    {
        // A licence is saved first so each case shows whether its status removed it.
        Store.Save(Licensed);
        _backend.Answers["getDeviceActivation"] = Result(new { status = new { status } });
        var viewModel = Start();

        Assert.True(viewModel.ActivationRequired);
        Assert.False(viewModel.IsActivated);
        Assert.Equal(message, viewModel.ActivationMessage);
        Assert.Equal(kept, Store.Load() is not null);
    }

    /// <summary>
    /// With no answer set, the handler throws as if the backend were unreachable. The saved
    /// activation is then used only while its expiry lies ahead: 30 days ahead is used, while one
    /// day past is removed and a key requested.
    /// </summary>
    [Theory]
    [InlineData(30, true)]
    [InlineData(-1, false)]
    public void ActivationCheck_UnreachableBackend_UsesTheSavedActivationOnlyWhileUnexpired(int expiresInDays, bool used)
    {
        Store.Save(Licensed with { ExpiresAtMillis = DateTimeOffset.UtcNow.AddDays(expiresInDays).ToUnixTimeMilliseconds() });
        var viewModel = Start();

        Assert.Equal(used, viewModel.IsActivated);
        Assert.Equal(used, Store.Load() is not null);
        if (used)
        {
            Assert.Equal("Unable to check trial activation. No connection could be made to the backend. Using saved activation.", viewModel.NoticeMessage);
        }
        else
        {
            Assert.Equal("License expired. Please activate again.", viewModel.ActivationMessage);
        }
    }

    [Fact]
    public void ActivationCheck_CallableErrors_AnUnreadableSaveAsksForAKey_AndAnExpiredLicenceClearsTheSave()
    {
        // The store cannot parse this file and loads null, so the callable error below leaves
        // nothing to fall back on.
        File.WriteAllText(Path.Combine(_folder, "activation.json"), "{ not json");
        // Error answers come back with HTTP 400; the client throws on the error body, and its
        // message reaches ActivationMessage.
        _backend.Answers["getDeviceActivation"] = Error("INTERNAL", "backend failed");
        var viewModel = Start();
        Assert.True(viewModel.ActivationRequired);
        Assert.Equal("Unable to check trial activation: backend failed", viewModel.ActivationMessage);

        Store.Save(Licensed);
        // An expiry failure reported as FAILED_PRECONDITION is handled like an expired status and
        // removes the licence saved just before.
        _backend.Answers["getDeviceActivation"] = Error("FAILED_PRECONDITION", "License has expired.");
        Run(viewModel, viewModel.RefreshCommand);
        Assert.Equal("License expired. Please activate again.", viewModel.ActivationMessage);
        Assert.Null(Store.Load());
    }

    [Fact]
    public void ActivateLicenseKey_SendsTheKey_SavesAndLoadsServers()
    {
        // Result(null) is sent as {"result": null}, which the client turns into a result with
        // neither activation nor status, so a key is requested.
        _backend.Answers["getDeviceActivation"] = Result(null);
        var viewModel = Start();
        Assert.True(viewModel.ActivationRequired);

        viewModel.OpenLicenseDialogCommand.Execute(null);
        Assert.True(viewModel.LicenseDialogVisible);
        // ActivateCommand is disabled while LicenseKey is empty and enabled once a key is entered.
        Assert.False(viewModel.ActivateCommand.CanExecute(null));
        viewModel.LicenseKey = "KEY-1234";
        Assert.True(viewModel.ActivateCommand.CanExecute(null));

        _backend.Answers["activateDevice"] = Result(Licensed);
        _backend.Answers["getDeviceActivation"] = Result(new { activation = Licensed });
        _backend.Answers["getVpnServers"] = Result(Servers);
        Run(viewModel, viewModel.ActivateCommand);

        // The handler recorded each request's data object, so the key and device id actually sent
        // can be checked.
        var request = _backend.Calls.Single(call => call.Function == "activateDevice").Data;
        Assert.Equal("KEY-1234", request.GetProperty("licenseKey").GetString());
        // A second identity service on the same folder reads the stored id, which must match what
        // the view model sent.
        Assert.Equal(new DeviceIdentityService(_folder).DeviceId, request.GetProperty("deviceId").GetString());
        Assert.True(viewModel.IsActivated);
        Assert.False(viewModel.LicenseDialogVisible);
        Assert.Equal(Licensed, Store.Load());
        Assert.StartsWith("The processing time may take up to 5 minutes", viewModel.NoticeMessage);
        Assert.Equal("Alpha", viewModel.CurrentServerName);
        Assert.Empty(viewModel.LicenseKey);
    }

    [Fact]
    public void ActivateLicenseKey_Refused_ShowsTheReasonInTheDialog()
    {
        _backend.Answers["getDeviceActivation"] = Result(null);
        _backend.Answers["activateDevice"] = Error("NOT_FOUND", "not found");
        var viewModel = Start();
        viewModel.OpenLicenseDialogCommand.Execute(null);
        viewModel.LicenseKey = "WRONG-KEY";
        Run(viewModel, viewModel.ActivateCommand);

        Assert.True(viewModel.LicenseDialogVisible);
        Assert.True(viewModel.ActivationRequired);
        Assert.Equal("License key was not found.", viewModel.ErrorMessage);
        // A refused key stays in the field so it can be corrected.
        Assert.Equal("WRONG-KEY", viewModel.LicenseKey);
        viewModel.CloseLicenseDialogCommand.Execute(null);
        Assert.False(viewModel.LicenseDialogVisible);
    }

    [Fact]
    public void ExtendLicense_AFailureShowsTheErrorOverSettings_AndSuccessItsNotice()
    {
        var viewModel = StartActivated();
        viewModel.OpenSettingsCommand.Execute(null);
        viewModel.OpenExtendLicenseCommand.Execute(null);
        Assert.Equal("Extend License", viewModel.LicenseDialogTitle);
        Assert.Equal("Extend", viewModel.LicenseDialogAction);

        // ALREADY_EXISTS maps to a message about another device. It is shown in an error dialog
        // over the still-open settings, and the current activation stays in force.
        _backend.Answers["activateDevice"] = Error("ALREADY_EXISTS", "in use");
        viewModel.LicenseKey = "USED-KEY";
        Run(viewModel, viewModel.ActivateCommand);
        Assert.Equal("License Key Error", viewModel.ErrorDialogTitle);
        Assert.Equal("License key is already activated on another device.", viewModel.ErrorDialogMessage);
        Assert.True(viewModel.ErrorDialogVisible && viewModel.SettingsVisible && viewModel.IsActivated);

        // 86_400_000 ms is one day, so this expiry lies 30 days after NextMonth.
        var extended = Licensed with { ExpiresAtMillis = NextMonth + 86_400_000L * 30 };
        _backend.Answers["activateDevice"] = Result(extended);
        _backend.Answers["getDeviceActivation"] = Result(new { activation = extended });
        viewModel.CloseErrorDialogCommand.Execute(null);
        viewModel.OpenExtendLicenseCommand.Execute(null);
        viewModel.LicenseKey = "NEW-KEY";
        Run(viewModel, viewModel.ActivateCommand);
        Assert.Equal("License extended successfully. Processing may take up to 5 minutes.", viewModel.NoticeMessage);
        Assert.Equal(extended, Store.Load());
    }

    [Fact]
    public void ChooseServer_ListsTheLocations_AndSelectsOneById()
    {
        var viewModel = StartActivated();
        viewModel.OpenServerSelectionCommand.Execute(null);
        Assert.True(viewModel.ServerSelectionVisible);
        // ServerSelectionItem compares by value, so id, name, "address:port" and the selected flag
        // must all match; Alpha starts selected.
        Assert.Equal(
            new[] { new ServerSelectionItem("a", "Alpha", "alpha.test:443", true), new ServerSelectionItem("b", "Beta", "beta.test:8443", false) },
            viewModel.ServerSelectionItems);

        // The parameter is a server id, here "b" for Beta. Choosing it closes the list and moves
        // the SELECTED marker.
        viewModel.SelectServerCommand.Execute("b");
        Assert.False(viewModel.ServerSelectionVisible);
        Assert.Equal("Beta", viewModel.CurrentServerName);
        Assert.Equal(new[] { "", "SELECTED" }, viewModel.ServerSelectionItems.Select(item => item.SelectionText));

        viewModel.OpenServerSelectionCommand.Execute(null);
        viewModel.CloseServerSelectionCommand.Execute(null);
        Assert.False(viewModel.ServerSelectionVisible);
    }

    [Fact]
    public void ChooseServer_WithoutLocations_GivesANoticeInstead()
    {
        _backend.Answers["getDeviceActivation"] = Result(new { activation = Licensed });
        // A server-list error leaves no locations, so opening the selection gives a notice instead
        // of the list.
        _backend.Answers["getVpnServers"] = Error("PERMISSION_DENIED", "no servers");
        var viewModel = Start();
        viewModel.OpenServerSelectionCommand.Execute(null);

        Assert.False(viewModel.ServerSelectionVisible);
        Assert.Equal("Server locations unavailable", viewModel.CurrentServerName);
        Assert.Equal("Server locations are unavailable. Restart the app and try again.", viewModel.NoticeMessage);
    }

    [Fact]
    public void Connect_StartsXrayWithTheServersConfig_AndDisconnectOrDisposeEndsIt()
    {
        var viewModel = StartActivated();
        Toggle(viewModel);
        Assert.Equal("CONNECTED", viewModel.VpnStatusText);
        Assert.Equal("Connected to Alpha. Local SOCKS proxy: 127.0.0.1:10808", viewModel.NoticeMessage);
        // The config written on connect is read back to confirm that the chosen server and the
        // activation's user id reached the outbound.
        using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(_folder, "xray-config.json")));
        var server = config.RootElement.GetProperty("outbounds")[0].GetProperty("settings").GetProperty("vnext")[0];
        Assert.Equal("alpha.test", server.GetProperty("address").GetString());
        Assert.Equal(443, server.GetProperty("port").GetInt32());
        Assert.Equal("user-1", server.GetProperty("users")[0].GetProperty("id").GetString());

        // Start points the process service at "xray" in the test output folder, so exactly one
        // process of that name is expected.
        var xray = Assert.Single(Process.GetProcessesByName("xray"));
        Toggle(viewModel);
        Assert.Equal("DISCONNECTED", viewModel.VpnStatusText);
        Assert.True(xray.HasExited);

        Toggle(viewModel);
        xray = Assert.Single(Process.GetProcessesByName("xray"));
        // Dispose does not wait for the process to exit, hence the bounded WaitForExit below.
        viewModel.Dispose();
        Assert.True(xray.WaitForExit(5000));
    }

    /// <summary>
    /// Shell scripts take the core's place in this theory. Each prints one line to stderr and exits
    /// with code 1 before any started line, and the attribute marks the theory as not for Windows.
    /// </summary>
    [Theory]
    [UnsupportedOSPlatform("windows")]
    [InlineData("failed to listen on 127.0.0.1:10808", "failed to listen on 127.0.0.1:10808")]
    [InlineData("Access is denied.", "Administrator permission is required")]
    public void Connect_XrayExitsBeforeStarting_ShowsWhatItPrintedOrTheAdministratorMessage(string printed, string shown)
    {
        var script = Path.Combine(_folder, "exits-early");
        // The line goes to stderr, which the process service captures too. "Access is denied." is
        // expected to become the administrator message instead of being shown as printed.
        File.WriteAllText(script, $"#!/bin/sh\necho '{printed}' >&2\nexit 1\n");
        // Without the execute bit the script could not be launched at all.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var viewModel = StartActivated(script);
        Toggle(viewModel);

        Assert.Equal("ERROR", viewModel.VpnStatusText);
        Assert.True(viewModel.ErrorDialogVisible);
        Assert.Equal("VPN Connection Error", viewModel.ErrorDialogTitle);
        Assert.Contains(shown, viewModel.ErrorDialogMessage);
        viewModel.CloseErrorDialogCommand.Execute(null);
        Assert.False(viewModel.ErrorDialogVisible);
    }

    [Fact]
    public void SettingsAndHelp_ShowTheLicenceAndDevice_AndTheirNotices()
    {
        _backend.Answers["getDeviceActivation"] = Result(new { activation = Licensed with { SubscriptionType = "trial" } });
        var viewModel = Start();
        viewModel.OpenSettingsCommand.Execute(null);
        Assert.True(viewModel.SettingsVisible);
        Assert.Equal("Active", viewModel.LicenseStatusText);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(NextMonth).LocalDateTime.ToString("D"), viewModel.ExpiresOn);
        Assert.Equal("Trial", viewModel.SubscriptionType);
        // The reference is eight upper-case hex digits; the footer shows only the first 12
        // characters of the device id.
        Assert.Matches("^[0-9A-F]{8}$", viewModel.SupportReference);
        var deviceId = new DeviceIdentityService(_folder).DeviceId;
        Assert.Equal($"Device: {deviceId[..12]}...  Reference: {viewModel.SupportReference}", viewModel.DeviceFooter);

        viewModel.OpenSupportCommand.Execute(null);
        Assert.Equal("Contact support: support@sybeza.me", viewModel.NoticeMessage);
        viewModel.OpenFacebookCommand.Execute(null);
        Assert.Equal("Facebook Page: SybeZa.me", viewModel.NoticeMessage);
        viewModel.CloseSettingsCommand.Execute(null);
        Assert.False(viewModel.SettingsVisible);

        Assert.StartsWith($"Your trial ends on {viewModel.ExpiresOn}.", viewModel.TrialPromoText);
        viewModel.SubscribeCommand.Execute(null);
        Assert.Equal("Windows subscriptions are not available yet. Enter a license key to continue.", viewModel.NoticeMessage);

        // ShowActivation returns to the key prompt even while a licence is active.
        viewModel.ShowActivationCommand.Execute(null);
        Assert.True(viewModel.ActivationRequired);
        Assert.False(viewModel.IsActivated);
        Assert.Equal("Enter a new license key to activate this device.", viewModel.ActivationMessage);
    }

    /// <summary>
    /// Builds the view model as App does, but with the handler behind HttpClient and a core path
    /// defaulting to "xray" in the test output folder. Construction starts the activation check, so
    /// this waits for IsBusy to clear.
    /// </summary>
    private MainViewModel Start(string? xrayPath = null)
    {
        _viewModel = new MainViewModel(
            new DeviceIdentityService(_folder),
            Store,
            new FirebaseCallableClient(new HttpClient(_backend), "http://backend.test/"),
            new XrayProcessService(xrayPath ?? Path.Combine(AppContext.BaseDirectory, "xray"), Path.Combine(_folder, "xray-config.json")),
            new WindowsElevationService());
        WaitUntil(() => !_viewModel.IsBusy);
        return _viewModel;
    }

    /// <summary>
    /// Answers with the unexpired licence and both servers, so the view model starts activated with
    /// Alpha selected.
    /// </summary>
    private MainViewModel StartActivated(string? xrayPath = null)
    {
        _backend.Answers["getDeviceActivation"] = Result(new { activation = Licensed });
        _backend.Answers["getVpnServers"] = Result(Servers);
        var viewModel = Start(xrayPath);
        Assert.True(viewModel.IsActivated);
        return viewModel;
    }

    /// <summary>
    /// AsyncRelayCommand.Execute returns before its task ends, so completion is detected by polling
    /// IsBusy.
    /// </summary>
    private static void Run(MainViewModel viewModel, AsyncRelayCommand command)
    {
        command.Execute(null);
        WaitUntil(() => !viewModel.IsBusy);
    }

    /// <summary>
    /// Toggling either connects or disconnects. It counts as done once the status leaves CONNECTING
    /// or DISCONNECTING, whether it lands on CONNECTED, DISCONNECTED or ERROR.
    /// </summary>
    private static void Toggle(MainViewModel viewModel)
    {
        viewModel.ToggleConnectionCommand.Execute(null);
        WaitUntil(() => viewModel.VpnStatusText is not ("CONNECTING" or "DISCONNECTING"));
    }

    /// <summary>
    /// SpinUntil gives up after 20 seconds and returns false, which fails the test instead of
    /// hanging it.
    /// </summary>
    private static void WaitUntil(Func<bool> condition) =>
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(20)));
}
