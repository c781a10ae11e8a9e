using System.Text.Json;
using NAudio.CoreAudioApi;
using PrineRo.Audio;

if (args is ["--self-test"])
{
    try { EngineTests.Run(); return 0; }
    catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
}
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: PrineRoAudio --self-test | <media folder> [device id]");
    return 1;
}

NativeOutput output;
try
{
    var devices = new MMDeviceEnumerator();
    var device = args.Length == 2 ? devices.GetDevice(args[1])
        : devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    // Each render report is one JSON line on standard output for whoever started the host.
    var engine = new PlaybackEngine(args[0], MediaVoice.Open,
        result => Console.WriteLine(JsonSerializer.Serialize(result)));
    output = new NativeOutput(device, engine);
}
catch (Exception ex)
{
    // On a system without Windows audio (Linux) the start ends here.
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// A device that stopped rendering ends the host, so whoever started it knows and can start it again.
var health = new Timer(_ =>
{
    if (output.Healthy) return;
    Console.Error.WriteLine(output.Error);
    Environment.Exit(1);
}, null, 1000, 1000);

// One JSON command per line; a bad line or a failing command is reported and the next one read.
while (Console.ReadLine() is { } line)
{
    try
    {
        using var command = JsonDocument.Parse(line);
        output.Engine.Handle(command.RootElement);
    }
    catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
}
health.Dispose();
output.Dispose();
return 0;
