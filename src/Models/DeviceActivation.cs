/*
 * Holds the data returned when a device's license is activated and the outcome of an activation
 * attempt. It also defines an exception that carries a callable error status and turns it into
 * text for the user. The result factories fill either the activation or the status, leaving the
 * other null.
 */
namespace BrareRix.Models;

public sealed record DeviceActivation(
    string VpnUserId,
    string ServerId,
    long? ExpiresAtMillis,
    long? ActivatedAtMillis,
    long? TrafficLimitBytes,
    string? SubscriptionType = null,
    bool RevenueReportable = false,
    string? RevenueEventId = null,
    long? RevenueAmountMicros = null,
    string? RevenueCurrencyCode = null,
    string? RevenueAmountSource = null,
    bool TrialAutoStarted = false,
    int? TrialDurationDays = null,
    string? ActivationMessage = null,
    bool IsTestDevice = false)
{
    /// <summary>
    /// A null, zero or negative expiry counts as never expiring. A positive timestamp counts as
    /// expired once now reaches or passes it.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => ExpiresAtMillis is > 0
        && DateTimeOffset.FromUnixTimeMilliseconds(ExpiresAtMillis.Value) <= now;
}

public sealed record DeviceActivationResult(
    DeviceActivation? Activation,
    ActivationStatus? Status)
{
    public static DeviceActivationResult Activated(DeviceActivation activation) => new(activation, null);

    public static DeviceActivationResult WithStatus(ActivationStatus status) => new(null, status);
}

public sealed class FirebaseCallableException : Exception
{
    public FirebaseCallableException(string status, string message) : base(message)
    {
        Status = status;
    }

    public string Status { get; }

    /// <summary>
    /// The failed-precondition and permission-denied cases show the server's message only when it
    /// has text; otherwise they fall through to the caller's fallback.
    /// </summary>
    public string ToUserMessage(string fallback) => Status switch
    {
        "NOT_FOUND" => "License key was not found.",
        "ALREADY_EXISTS" => "License key is already activated on another device.",
        "FAILED_PRECONDITION" when !string.IsNullOrWhiteSpace(Message) => Message,
        "PERMISSION_DENIED" when !string.IsNullOrWhiteSpace(Message) => Message,
        _ => fallback
    };

    /// <summary>
    /// Expiry is recognised only by a failed-precondition status whose message contains "expired",
    /// in any letter case.
    /// </summary>
    public bool IsLicenseExpired() => Status == "FAILED_PRECONDITION"
        && Message?.Contains("expired", StringComparison.OrdinalIgnoreCase) == true;
}
