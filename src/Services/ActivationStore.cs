using System.IO;
using System.Text.Json;
using BrareRix.Models;

namespace BrareRix.Services;

/// <summary>
/// Keeps the last activation as JSON in one file.
/// </summary>
public sealed class ActivationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public ActivationStore(string path)
    {
        _path = path;
    }

    public void Save(DeviceActivation activation)
    {
        File.WriteAllText(_path, JsonSerializer.Serialize(activation, JsonOptions));
    }

    /// <summary>
    /// Null when nothing is saved or the file cannot be read.
    /// </summary>
    public DeviceActivation? Load()
    {
        try
        {
            return JsonSerializer.Deserialize<DeviceActivation>(File.ReadAllText(_path), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Clear() => File.Delete(_path);
}
