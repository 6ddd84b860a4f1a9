using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrareRix.Services;

/// <summary>
/// The device id is made on the first start and kept in the data folder, so every later start
/// sends the same id to the backend.
/// </summary>
public sealed class DeviceIdentityService
{
    public DeviceIdentityService(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "device-id");
        if (File.Exists(path))
        {
            DeviceId = File.ReadAllText(path).Trim();
            return;
        }

        DeviceId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(path, DeviceId);
    }

    public string DeviceId { get; }

    /// <summary>
    /// The first eight hex digits of the id's SHA-256, upper-case, to quote to support.
    /// </summary>
    public string SupportReference => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DeviceId)))[..8];
}
