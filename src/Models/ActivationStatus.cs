namespace BrareRix.Models;

/// <summary>
/// A server-reported reason why the device has no activation, for example "expired".
/// </summary>
public sealed record ActivationStatus(string Status, string? Reason);
