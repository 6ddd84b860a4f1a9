/*
 * Decides whether this device may use the VPN and drives the main window around that answer. The
 * constructor starts a check with the remote client, which falls back to a locally saved
 * activation, and on success it loads the server list. License keys entered in the dialog either
 * activate or extend the device. The toggle command starts or stops the tunnel process for the
 * chosen server. Each bindable value is raised through SetField or OnPropertyChanged, and derived
 * properties are re-raised in groups by RefreshActivationProperties and RefreshVisibility whenever
 * _activation, the busy flag or the server list changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using BrareRix.Models;
using BrareRix.Services;

namespace BrareRix.ViewModels;

/// <summary>
/// Dispose passes disposal on to the process service, the only resource this class releases.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly DeviceIdentityService _identity;
    private readonly ActivationStore _activationStore;
    private readonly FirebaseCallableClient _firebaseClient;
    private readonly XrayProcessService _xrayProcessService;
    private readonly WindowsElevationService _elevationService;
    /// <summary>
    /// Holds the activation in force, or null when the user must activate. IsActivated, ExpiresOn,
    /// SubscriptionType and the license texts all read from it.
    /// </summary>
    private DeviceActivation? _activation;
    /// <summary>
    /// Stays empty until LoadServersAsync succeeds, and goes back to empty when loading throws.
    /// </summary>
    private IReadOnlyList<VpnServer> _servers = Array.Empty<VpnServer>();
    /// <summary>
    /// A null id, or an id that is no longer in _servers, makes ActiveServer fall back to the first
    /// server.
    /// </summary>
    private string? _activeServerId;
    private VpnConnectionState _vpnConnectionState = VpnConnectionState.Disconnected;
    /// <summary>
    /// Stored flag only. The public ActivationRequired getter also hides it while a request is
    /// busy.
    /// </summary>
    private bool _activationRequired;
    private bool _licenseDialogVisible;
    private bool _serverSelectionVisible;
    private bool _settingsVisible;
    private bool _errorDialogVisible;
    /// <summary>
    /// Set by OpenExtendLicense and cleared by OpenLicenseDialog, CloseLicenseDialog and the end of
    /// a submission. ActivateAsync reads it once to choose messages and how a failure is handled.
    /// </summary>
    private bool _isExtendingLicense;
    private string _licenseKey = string.Empty;
    private string _statusMessage = "Checking device activation...";
    private string _activationMessage = "Enter your license key to continue.";
    private string _errorMessage = string.Empty;
    private string _noticeMessage = string.Empty;
    private string _licenseDialogTitle = "Enter license key";
    private string _licenseDialogMessage = "Enter your license key exactly as provided. It will be converted to uppercase automatically.";
    private string _licenseDialogAction = "Activate";
    private string _errorDialogTitle = string.Empty;
    private string _errorDialogMessage = string.Empty;
    /// <summary>
    /// Starts true, so IsActivated and the toggle command stay false until the constructor's
    /// restore reaches its finally block.
    /// </summary>
    private bool _isBusy = true;

    public MainViewModel(
        DeviceIdentityService identity,
        ActivationStore activationStore,
        FirebaseCallableClient firebaseClient,
        XrayProcessService xrayProcessService,
        WindowsElevationService elevationService)
    {
        _identity = identity;
        _activationStore = activationStore;
        _firebaseClient = firebaseClient;
        _xrayProcessService = xrayProcessService;
        _elevationService = elevationService;
        // Activation is only allowed for a non-blank key, and the LicenseKey setter re-queries
        // this each time the key changes.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, CanActivate);
        RefreshCommand = new AsyncRelayCommand(RestoreActivationAsync);
        ToggleConnectionCommand = new AsyncRelayCommand(ToggleConnectionAsync, CanToggleConnection);
        ShowActivationCommand = new RelayCommand(ShowActivationForm);
        OpenServerSelectionCommand = new RelayCommand(OpenServerSelection);
        CloseServerSelectionCommand = new RelayCommand(CloseServerSelection);
        SelectServerCommand = new RelayCommand(SelectServer);
        OpenSettingsCommand = new RelayCommand(() => SettingsVisible = true);
        CloseSettingsCommand = new RelayCommand(() => SettingsVisible = false);
        OpenExtendLicenseCommand = new RelayCommand(OpenExtendLicense);
        OpenSupportCommand = new RelayCommand(() => NoticeMessage = "Contact support: support@sybeza.me");
        OpenFacebookCommand = new RelayCommand(() => NoticeMessage = "Facebook Page: SybeZa.me");
        CloseErrorDialogCommand = new RelayCommand(() => ErrorDialogVisible = false);
        // Runs without being awaited, so the constructor returns at once. RestoreActivationAsync
        // catches its own exceptions and clears IsBusy in finally, and the bound properties update
        // when the check completes.
        _ = RestoreActivationAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AsyncRelayCommand ActivateCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ToggleConnectionCommand { get; }
    public RelayCommand ShowActivationCommand { get; }
    public RelayCommand OpenServerSelectionCommand { get; }
    public RelayCommand CloseServerSelectionCommand { get; }
    public RelayCommand SelectServerCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand CloseSettingsCommand { get; }
    public RelayCommand OpenExtendLicenseCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand OpenFacebookCommand { get; }
    public RelayCommand CloseErrorDialogCommand { get; }

    public string Subtitle => "Private VPN access for Windows";

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (SetField(ref _licenseKey, value))
            {
                // Re-queries CanActivate only on a real change, so clearing an already empty key
                // raises nothing.
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string ActivationMessage
    {
        get => _activationMessage;
        private set => SetField(ref _activationMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public string NoticeMessage
    {
        get => _noticeMessage;
        private set => SetField(ref _noticeMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // IsActivated and the toggle's CanExecute both depend on IsBusy, so both are re-raised
            // here whenever the value flips.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsActivated));
                ToggleConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool ActivationRequired
    {
        // Reads false while busy even if the stored flag is true, which keeps the activation
        // prompt hidden during any request. Callers use RefreshVisibility to re-raise it after
        // IsBusy changes.
        get => _activationRequired && !IsBusy;
        private set
        {
            if (SetField(ref _activationRequired, value))
            {
                OnPropertyChanged(nameof(IsActivated));
                ToggleConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Example: after a successful restore, _activation is set, the flag is false and IsBusy drops
    /// to false, so this becomes true. During any later request, IsBusy alone turns it false again.
    /// </summary>
    public bool IsActivated => _activation is not null && !ActivationRequired && !IsBusy;

    public bool LicenseDialogVisible
    {
        get => _licenseDialogVisible;
        private set => SetField(ref _licenseDialogVisible, value);
    }

    public bool ServerSelectionVisible
    {
        get => _serverSelectionVisible;
        private set => SetField(ref _serverSelectionVisible, value);
    }

    public bool SettingsVisible
    {
        get => _settingsVisible;
        private set => SetField(ref _settingsVisible, value);
    }

    public bool ErrorDialogVisible
    {
        get => _errorDialogVisible;
        private set => SetField(ref _errorDialogVisible, value);
    }

    /// <summary>
    /// Shown only for an activated trial with a positive expiry time. The trial must either have
    /// been started by the server or have the subscription type trial, in any letter case. A null
    /// or zero ExpiresAtMillis hides the promo.
    /// </summary>
    public bool TrialPromoVisible =>
        IsActivated &&
        _activation is not null &&
        (_activation.TrialAutoStarted || string.Equals(_activation.SubscriptionType, "trial", StringComparison.OrdinalIgnoreCase)) &&
        _activation.ExpiresAtMillis is > 0;

    public string TrialPromoText => TrialPromoVisible
        ? $"Your trial ends on {ExpiresOn}. Subscribe now to keep using VPN without interruption."
        : string.Empty;

    public string CurrentServerName => ActiveServer?.Name ?? "Server locations unavailable";

    /// <summary>
    /// Builds a new array on every read and marks the entry whose id equals _activeServerId.
    /// SelectServer and LoadServersAsync raise this property so bindings fetch the new list.
    /// </summary>
    public IReadOnlyList<ServerSelectionItem> ServerSelectionItems =>
        _servers
            .Select(server => new ServerSelectionItem(
                server.Id,
                server.Name,
                ServerEndpoint(server),
                server.Id == _activeServerId))
            .ToArray();

    public string ActiveProfileName => _activation is null ? "No configuration selected" : "All traffics";
    public string VpnStatusText => _vpnConnectionState switch
    {
        VpnConnectionState.Connecting => "CONNECTING",
        VpnConnectionState.Connected => "CONNECTED",
        VpnConnectionState.Disconnecting => "DISCONNECTING",
        VpnConnectionState.Error => "ERROR",
        _ => "DISCONNECTED"
    };
    public string ProtectionText => _vpnConnectionState switch
    {
        VpnConnectionState.Connecting => "Starting secure connection...",
        VpnConnectionState.Connected => "VPN tunnel is active",
        VpnConnectionState.Disconnecting => "Stopping secure connection...",
        VpnConnectionState.Error => "Connection failed",
        _ => "Your connection is not protected"
    };
    /// <summary>
    /// The comparison with true makes a null activation read as Active rather than Expired.
    /// </summary>
    public string LicenseStatus => _activation?.IsExpired(DateTimeOffset.UtcNow) == true ? "Expired" : "Active";
    public bool IsLicenseExpired => _activation?.IsExpired(DateTimeOffset.UtcNow) == true;
    public string LicenseStatusText => IsLicenseExpired ? "Expired" : "Active";

    public string LicenseDialogTitle
    {
        get => _licenseDialogTitle;
        private set => SetField(ref _licenseDialogTitle, value);
    }

    public string LicenseDialogMessage
    {
        get => _licenseDialogMessage;
        private set => SetField(ref _licenseDialogMessage, value);
    }

    public string LicenseDialogAction
    {
        get => _licenseDialogAction;
        private set => SetField(ref _licenseDialogAction, value);
    }

    public string ErrorDialogTitle
    {
        get => _errorDialogTitle;
        private set => SetField(ref _errorDialogTitle, value);
    }

    public string ErrorDialogMessage
    {
        get => _errorDialogMessage;
        private set => SetField(ref _errorDialogMessage, value);
    }

    /// <summary>
    /// Converts the millisecond Unix timestamp to local time and formats it with the current
    /// culture's long date pattern. A null or non-positive value gives the fallback text.
    /// </summary>
    public string ExpiresOn =>
        _activation?.ExpiresAtMillis is > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(_activation.ExpiresAtMillis.Value).LocalDateTime.ToString("D")
            : "No expiration date";

    /// <summary>
    /// Known codes map to fixed labels. Any other non-empty code is shown with underscores turned
    /// into spaces, so monthly_plan becomes monthly plan.
    /// </summary>
    public string SubscriptionType => _activation?.SubscriptionType switch
    {
        "license_key" => "License Key",
        "trial" => "Trial",
        "google_play" => "Google Play",
        "app_store" => "App Store",
        "" or null => "Unknown",
        var value => value.Replace('_', ' ')
    };
    public string SupportReference => _identity.SupportReference;
    /// <summary>
    /// The range slice throws if DeviceId has fewer than 12 characters; a longer id shows only its
    /// first 12.
    /// </summary>
    public string DeviceFooter => $"Device: {_identity.DeviceId[..12]}...  Reference: {_identity.SupportReference}";

    /// <summary>
    /// Uses the first server when no id is chosen or the chosen id has gone, and is null only when
    /// _servers is empty.
    /// </summary>
    private VpnServer? ActiveServer =>
        _activeServerId is null
            ? _servers.FirstOrDefault()
            : _servers.FirstOrDefault(server => server.Id == _activeServerId) ?? _servers.FirstOrDefault();

    /// <summary>
    /// Checks sources in order. A non-expired activation from the server wins and is cached. A
    /// server status with no usable activation picks a specific prompt. Otherwise the cached
    /// activation is tried. Errors also fall back to the cache, except an expired-license error,
    /// which deletes the cache.
    /// </summary>
    private async Task RestoreActivationAsync()
    {
        IsBusy = true;
        // Cleared before the request so an earlier prompt does not stay in effect while the check
        // runs.
        ActivationRequired = false;
        ErrorMessage = string.Empty;
        StatusMessage = "Checking device activation...";
        RefreshVisibility();

        try
        {
            var serverResult = await _firebaseClient.GetDeviceActivationAsync(_identity.DeviceId);
            var serverActivation = serverResult.Activation;
            if (serverActivation is not null && !serverActivation.IsExpired(DateTimeOffset.UtcNow))
            {
                ApplyActivation(serverActivation);
                // Stored only after the expiry check, so
                // RestoreCachedActivationOrRequireActivation can later fall back to it when the
                // server cannot be reached.
                _activationStore.Save(serverActivation);
                NoticeMessage = TrialNotice(serverActivation);

                // Servers load only on this path. Falling back to a cached activation leaves
                // _servers unchanged, which is empty on the first check after launch.
                await LoadServersAsync();
                return;
            }

            // Reached when the activation is null or expired. A server status is handled before
            // the cache, so a saved copy cannot override the server's answer.
            if (serverResult.Status is not null)
            {
                HandleActivationStatus(serverResult.Status);
                return;
            }

            RestoreCachedActivationOrRequireActivation();
        }
        catch (FirebaseCallableException exception) when (exception.IsLicenseExpired())
        {
            // An expired-license error deletes the saved activation, so the offline fallback
            // cannot bring it back later.
            _activationStore.Clear();
            RequireActivation("License expired. Please activate again.");
        }
        catch (FirebaseCallableException exception)
        {
            // Other call failures still let a valid cached activation be used; the user-facing
            // error text is prefixed to its notice.
            RestoreCachedActivationOrRequireActivation("Unable to check trial activation: " + exception.ToUserMessage(exception.Message));
        }
        catch (Exception exception)
        {
            RestoreCachedActivationOrRequireActivation("Unable to check trial activation. " + exception.Message);
        }
        finally
        {
            // Runs after the early returns as well, so IsBusy is always cleared. RefreshVisibility
            // then re-raises the properties that depend on it.
            IsBusy = false;
            RefreshVisibility();
        }
    }

    /// <summary>
    /// Submits the key, then reads the activation back from the server and applies that copy. If
    /// the read-back fails or returns nothing valid, the activation returned by the submit call is
    /// used instead.
    /// </summary>
    private async Task ActivateAsync()
    {
        // Captured into a local so the whole attempt, including the catch blocks, follows the mode
        // in force when the key was submitted.
        var isExtensionAttempt = _isExtendingLicense;
        LicenseDialogVisible = false;
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = isExtensionAttempt ? "Extending license..." : "Activating license key...";
        RefreshVisibility();

        try
        {
            var activation = await _firebaseClient.ActivateDeviceAsync(_identity.DeviceId, LicenseKey);
            // A null result with no exception counts as a plain activation failure, and the
            // finally block still clears IsBusy.
            if (activation is null)
            {
                ErrorMessage = "Unable to activate this license key.";
                ActivationRequired = true;
                return;
            }

            // Saved at once, then overwritten below by the refreshed copy whenever one comes back.
            _activationStore.Save(activation);

            var refreshedActivation = await RefreshActivationAfterLicenseChangeAsync() ?? activation;
            _activationStore.Save(refreshedActivation);
            ApplyActivation(refreshedActivation);

            // The notice comes from the submit result, not the refreshed copy, and an extension
            // replaces it with fixed text.
            NoticeMessage = activation.ActivationMessage ??
                "The processing time may take up to 5 minutes after activation. Please try again soon if it is not working yet.";
            if (isExtensionAttempt)
            {
                NoticeMessage = "License extended successfully. Processing may take up to 5 minutes.";
            }

            // Clearing the key also disables ActivateCommand through the LicenseKey setter.
            LicenseKey = string.Empty;
            _isExtendingLicense = false;
            await LoadServersAsync();
        }
        catch (FirebaseCallableException exception)
        {
            var message = exception.ToUserMessage(isExtensionAttempt ? "Unable to extend this license key." : "Unable to activate this license key.");
            HandleLicenseSubmitFailure(isExtensionAttempt, message);
        }
        catch
        {
            // Any exception other than a call error gets a generic connection message worded for
            // the current mode.
            HandleLicenseSubmitFailure(isExtensionAttempt, isExtensionAttempt
                ? "Unable to extend this license key. Please check your connection and try again."
                : "Unable to activate this license key. Please check your connection and try again.");
        }
        finally
        {
            IsBusy = false;
            RefreshVisibility();
        }
    }

    /// <summary>
    /// A failed extension keeps the device activated and reports through the error dialog, with
    /// settings reopened. A failed activation shows the error inline, requires activation and
    /// reopens the license dialog.
    /// </summary>
    private void HandleLicenseSubmitFailure(bool isExtensionAttempt, string message)
    {
        if (isExtensionAttempt)
        {
            _isExtendingLicense = false;
            SettingsVisible = true;
            ActivationRequired = false;
            ErrorDialogTitle = "License Key Error";
            ErrorDialogMessage = message;
            ErrorDialogVisible = true;
            ErrorMessage = string.Empty;
            return;
        }

        ErrorMessage = message;
        ActivationRequired = true;
        LicenseDialogVisible = true;
    }

    /// <summary>
    /// Three outcomes. A valid cached activation is applied, with a notice. An expired one is
    /// deleted and gives the expiry prompt. No cache at all gives failureMessage or the default
    /// prompt.
    /// </summary>
    private void RestoreCachedActivationOrRequireActivation(string? failureMessage = null)
    {
        var cachedActivation = _activationStore.Load();
        if (cachedActivation is not null && !cachedActivation.IsExpired(DateTimeOffset.UtcNow))
        {
            ApplyActivation(cachedActivation);
            NoticeMessage = failureMessage is null
                ? "Using saved activation while the server is unreachable."
                : $"{failureMessage} Using saved activation.";
            return;
        }

        if (cachedActivation?.IsExpired(DateTimeOffset.UtcNow) == true)
        {
            _activationStore.Clear();
            RequireActivation("License expired. Please activate again.");
            return;
        }

        RequireActivation(failureMessage ?? "Enter your license key to continue.");
    }

    private void HandleActivationStatus(ActivationStatus status)
    {
        // The code is lower-cased, so matching ignores case, and any unknown code gets the default
        // prompt.
        switch (status.Status.ToLowerInvariant())
        {
            case "expired":
                _activationStore.Clear();
                RequireActivation("License expired. Please activate again.");
                break;
            case "trial_quota_exceeded":
                RequireActivation("Trial capacity is currently full. Enter a license key to continue.");
                break;
            case "trial_unavailable":
                RequireActivation("Trial is not available for this device. Enter a license key to continue.");
                break;
            default:
                RequireActivation("Enter your license key to continue.");
                break;
        }

        // Set after the switch; RequireActivation does not touch ErrorMessage, so the server's
        // reason, or an empty string, is the final value.
        ErrorMessage = status.Reason is null ? string.Empty : $"Server status: {status.Reason}";
    }

    /// <summary>
    /// Clears the required flag and the error, then re-raises every property derived from
    /// _activation.
    /// </summary>
    private void ApplyActivation(DeviceActivation activation)
    {
        _activation = activation;
        ActivationRequired = false;
        ErrorMessage = string.Empty;
        RefreshActivationProperties();
    }

    private void RequireActivation(string message)
    {
        // Dropping the activation turns IsActivated false and, through the ActivationRequired
        // setter, re-queries the toggle command.
        _activation = null;
        ActivationMessage = message;
        ActivationRequired = true;
        RefreshActivationProperties();
    }

    /// <summary>
    /// Shows the inline activation prompt instead of the dialog. Its message depends on whether the
    /// current activation has expired.
    /// </summary>
    private void ShowActivationForm()
    {
        ActivationMessage = _activation?.IsExpired(DateTimeOffset.UtcNow) == true
            ? "License expired. Please activate again."
            : "Enter a new license key to activate this device.";
        // _activation is left in place, but this flag alone makes IsActivated false until
        // activation is applied again.
        ActivationRequired = true;
        ErrorMessage = string.Empty;
        LicenseDialogVisible = false;
        RefreshVisibility();
    }

    private bool CanActivate() => !string.IsNullOrWhiteSpace(LicenseKey);

    public void OpenLicenseDialog()
    {
        _isExtendingLicense = false;

        LicenseDialogTitle = "Enter license key";
        LicenseDialogMessage = "Enter your license key exactly as provided. It will be converted to uppercase automatically.";
        LicenseDialogAction = "Activate";
        ErrorMessage = string.Empty;

        LicenseDialogVisible = true;
    }

    public void CloseLicenseDialog()
    {
        // Ignored while a submission is running, so the dialog and mode stay as they are until
        // ActivateAsync finishes.
        if (_isBusy)
        {
            return;
        }

        LicenseDialogVisible = false;
        ErrorMessage = string.Empty;
        _isExtendingLicense = false;
    }

    /// <summary>
    /// A new command object is created on each read of this property.
    /// </summary>
    public RelayCommand OpenLicenseDialogCommand => new(OpenLicenseDialog);

    public RelayCommand CloseLicenseDialogCommand => new(CloseLicenseDialog);

    /// <summary>
    /// The notice is copied into ErrorMessage only while the activation prompt is showing; that
    /// prompt reads false while busy.
    /// </summary>
    public RelayCommand SubscribeCommand => new(() =>
    {
        NoticeMessage = "Windows subscriptions are not available yet. Enter a license key to continue.";

        if (ActivationRequired)
        {
            ErrorMessage = NoticeMessage;
        }
    });

    private void OpenExtendLicense()
    {
        // Extend mode makes ActivateAsync use extension messages and report failures through the
        // error dialog instead of the license prompt.
        _isExtendingLicense = true;

        LicenseDialogTitle = "Extend License";
        LicenseDialogMessage = "Enter a new license key to extend this device. Remaining days will be kept.";
        LicenseDialogAction = "Extend";
        ErrorMessage = string.Empty;

        LicenseDialogVisible = true;
    }

    private void OpenServerSelection()
    {
        // With no servers loaded, the picker stays closed and a notice is shown instead.
        if (_servers.Count == 0)
        {
            NoticeMessage = "Server locations are unavailable. Restart the app and try again.";
            return;
        }

        ServerSelectionVisible = true;
    }

    private void CloseServerSelection()
    {
        ServerSelectionVisible = false;
    }

    private void SelectServer(object? parameter)
    {
        // Non-string, blank or unknown ids are ignored, so only a server present in _servers can
        // become active.
        var serverId = parameter as string;
        if (string.IsNullOrWhiteSpace(serverId) || _servers.All(server => server.Id != serverId))
        {
            return;
        }

        _activeServerId = serverId;
        ServerSelectionVisible = false;
        NoticeMessage = string.Empty;
        // ActiveServer is computed, so its dependants must be raised by hand once the id changes.
        OnPropertyChanged(nameof(CurrentServerName));
        OnPropertyChanged(nameof(ServerSelectionItems));
    }

    private async Task ToggleConnectionAsync()
    {
        // Only Connected stops the tunnel; Disconnected and Error both start a new connection.
        // Connecting and Disconnecting are excluded by CanToggleConnection.
        if (_vpnConnectionState == VpnConnectionState.Connected)
        {
            await StopVpnAsync();
            return;
        }

        await StartVpnAsync();
    }

    private bool CanToggleConnection() => IsActivated && !IsBusy && _vpnConnectionState is
        VpnConnectionState.Disconnected or
        VpnConnectionState.Connected or
        VpnConnectionState.Error;

    private async Task StartVpnAsync()
    {
        // Copied into a local so the same activation is checked and passed to the process service
        // even if _activation is replaced during the await.
        var activation = _activation;
        if (activation is null || activation.IsExpired(DateTimeOffset.UtcNow))
        {
            RequireActivation("License expired. Please activate again.");
            return;
        }

        var server = ActiveServer;
        if (server is null)
        {
            NoticeMessage = "Server locations are unavailable. Restart the app and try again.";
            return;
        }

        // Checked before any state change, so without elevation the state stays as it was and only
        // the error dialog appears.
        if (!_elevationService.IsRunningAsAdministrator())
        {
            ShowConnectionError("Administrator permission is required to start the VPN tunnel. Close the app and reopen it as administrator.");
            return;
        }

        SetVpnConnectionState(VpnConnectionState.Connecting);
        NoticeMessage = string.Empty;

        try
        {
            await _xrayProcessService.StartAsync(server, activation);
            SetVpnConnectionState(VpnConnectionState.Connected);
            NoticeMessage = $"Connected to {server.Name}. Local SOCKS proxy: 127.0.0.1:10808";
        }
        catch (Exception exception)
        {
            // Elevation-related failures get the administrator hint; every other failure shows its
            // raw message. Both paths end in Error, from which the toggle tries to start again.
            if (RequiresElevation(exception))
            {
                SetVpnConnectionState(VpnConnectionState.Error);
                ShowConnectionError("Administrator permission is required to start the VPN tunnel. Close the app and reopen it as administrator.");
                return;
            }

            SetVpnConnectionState(VpnConnectionState.Error);
            ShowConnectionError(exception.Message);
        }
    }

    private async Task StopVpnAsync()
    {
        // Disconnecting makes CanToggleConnection false, so the command cannot run again until the
        // stop settles.
        SetVpnConnectionState(VpnConnectionState.Disconnecting);

        try
        {
            await _xrayProcessService.StopAsync();
            SetVpnConnectionState(VpnConnectionState.Disconnected);
            NoticeMessage = "VPN connection stopped.";
        }
        catch (Exception exception)
        {
            // A failed stop lands in Error, from which the next toggle starts a connection rather
            // than retrying the stop.
            SetVpnConnectionState(VpnConnectionState.Error);
            NoticeMessage = $"Unable to stop VPN connection. {exception.Message}";
        }
    }

    /// <summary>
    /// Keeps the chosen server if it is still in the new list; otherwise it picks the first server,
    /// or null for an empty list. Any failure empties the list and clears the choice.
    /// </summary>
    private async Task LoadServersAsync()
    {
        try
        {
            _servers = await _firebaseClient.GetVpnServersAsync(_identity.DeviceId);
            if (_activeServerId is null || _servers.All(server => server.Id != _activeServerId))
            {
                _activeServerId = _servers.FirstOrDefault()?.Id;
            }
        }
        catch
        {
            _servers = Array.Empty<VpnServer>();
            _activeServerId = null;
        }

        OnPropertyChanged(nameof(CurrentServerName));
        OnPropertyChanged(nameof(ActiveProfileName));
        OnPropertyChanged(nameof(ServerSelectionItems));
        // Server availability does not enter CanToggleConnection, so this only lets the command
        // re-query after the list changes.
        ToggleConnectionCommand.RaiseCanExecuteChanged();
    }

    private void SetVpnConnectionState(VpnConnectionState state)
    {
        // An unchanged state raises nothing, which avoids repeated notifications when the same
        // state is set twice.
        if (_vpnConnectionState == state)
        {
            return;
        }

        _vpnConnectionState = state;
        OnPropertyChanged(nameof(VpnStatusText));
        OnPropertyChanged(nameof(ProtectionText));
        ToggleConnectionCommand.RaiseCanExecuteChanged();
    }

    private void ShowConnectionError(string message)
    {
        ErrorDialogTitle = "VPN Connection Error";
        ErrorDialogMessage = message;
        ErrorDialogVisible = true;
    }

    private static bool RequiresElevation(Exception exception)
    {
        // ToString includes the exception type, message, inner exceptions and stack trace, so
        // matching text anywhere in them counts.
        string combinedMessage = exception.ToString();
        return combinedMessage.Contains("private namespace", StringComparison.OrdinalIgnoreCase) ||
            combinedMessage.Contains("device installation mutex", StringComparison.OrdinalIgnoreCase) ||
            combinedMessage.Contains("Access is denied", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null instead of throwing, so ActivateAsync can fall back to the activation returned
    /// by the submit call.
    /// </summary>
    private async Task<DeviceActivation?> RefreshActivationAfterLicenseChangeAsync()
    {
        try
        {
            var result = await _firebaseClient.GetDeviceActivationAsync(_identity.DeviceId);
            return result.Activation is not null && !result.Activation.IsExpired(DateTimeOffset.UtcNow)
                ? result.Activation
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string TrialNotice(DeviceActivation activation)
    {
        // A message from the server wins. Otherwise an auto-started trial with a positive duration
        // gets a notice with the right plural, so 1 gives 1 day and 7 gives 7 days. Anything else
        // gives empty text, which clears the previous notice.
        if (!string.IsNullOrWhiteSpace(activation.ActivationMessage))
        {
            return activation.ActivationMessage;
        }

        return activation.TrialAutoStarted && activation.TrialDurationDays is > 0
            ? $"Trial started for {activation.TrialDurationDays} day{(activation.TrialDurationDays == 1 ? "" : "s")}. Processing may take up to 5 minutes. Please try again soon if it is not working yet."
            : string.Empty;
    }

    private void RefreshVisibility()
    {
        // Both getters depend on IsBusy, which their own setters do not raise, so busy transitions
        // call this.
        OnPropertyChanged(nameof(ActivationRequired));
        OnPropertyChanged(nameof(IsActivated));
    }

    /// <summary>
    /// Raises every property computed from _activation or the server list, then the visibility
    /// pair.
    /// </summary>
    private void RefreshActivationProperties()
    {
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(IsLicenseExpired));
        OnPropertyChanged(nameof(ExpiresOn));
        OnPropertyChanged(nameof(SubscriptionType));
        OnPropertyChanged(nameof(TrialPromoVisible));
        OnPropertyChanged(nameof(TrialPromoText));
        OnPropertyChanged(nameof(CurrentServerName));
        OnPropertyChanged(nameof(ActiveProfileName));
        OnPropertyChanged(nameof(ServerSelectionItems));
        RefreshVisibility();
    }

    private static string ServerEndpoint(VpnServer server)
    {
        // Prefers Domain over Address. With Domain blank and Address set, the result is
        // Address:Port. With both blank, it is the generic label and the port is dropped.
        var host = string.IsNullOrWhiteSpace(server.Domain) ? server.Address : server.Domain;
        return string.IsNullOrWhiteSpace(host) ? "VPN server" : $"{host}:{server.Port}";
    }

    /// <summary>
    /// Returns whether the value changed, so setters raise dependent notifications only on a real
    /// change; CallerMemberName supplies the property name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Dispose()
    {
        // Disposal is passed on without stopping the connection state first, so
        // _vpnConnectionState is not updated here.
        _xrayProcessService.Dispose();
    }
}
