/*
 * Describes one VPN server's connection settings, and the states a connection passes through,
 * including an error state.
 */
namespace BrareRix.Models;

public sealed record VpnServer(
    string? Id,
    string Name,
    string Address,
    int Port,
    string Domain,
    string PublicKey,
    string? ShortId,
    string Fingerprint,
    string? Flow,
    string? Network,
    string? Security,
    string? Encryption,
    bool TestOnly = false
);

public enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
