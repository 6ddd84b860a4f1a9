// Stand-in for the Xray core, which no registry here serves. `xray run -c FILE` reads and parses
// the config, prints one line saying it started, and runs until it is ended. It does not proxy.
using System.Text.Json;

if (args is not ["run", "-c", var configPath])
{
    Console.Error.WriteLine("usage: xray run -c FILE");
    return 23;
}

string started;
try
{
    var config = JsonDocument.Parse(File.ReadAllText(configPath)).RootElement;
    var inbound = config.GetProperty("inbounds")[0];
    var server = config.GetProperty("outbounds")[0].GetProperty("settings").GetProperty("vnext")[0];
    started = $"Xray (stand-in) started: {inbound.GetProperty("protocol")} {inbound.GetProperty("listen")}:{inbound.GetProperty("port")}"
        + $" -> {server.GetProperty("address")}:{server.GetProperty("port")}";
}
catch (Exception exception)
{
    Console.Error.WriteLine($"Failed to read config file {configPath}: {exception.Message}");
    return 23;
}

Console.WriteLine(started);
Thread.Sleep(Timeout.Infinite);
return 0;
