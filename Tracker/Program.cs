// The start: wires the tracker's parts together in place of its window.
//   pair HUB_URL CODE DEVICE_NAME   link this computer and keep the settings on disk
//   run [--replay FILE]             run the tracker on the game, or on the stand-in game's FILE
using System.Text.Json;
using PellaNia.Tracker.Core;
using PellaNia.Tracker.Stubs;

// The path is relative, so it resolves against the current working directory; pair and run must be
// started from the same directory to share one settings file.
const string SettingsFile = "tracker-settings.json";

// List patterns match the whole argument array by length and literal words, so an extra argument,
// a misspelled command or "run --replay" with no file all fall through to Usage.
return args switch
{
    ["pair", var hubUrl, var code, var deviceName] => await Pair(hubUrl, code, deviceName),
    ["run"] => await Run(null),
    ["run", "--replay", var file] => await Run(file),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("usage: Tracker pair HUB_URL CODE DEVICE_NAME | Tracker run [--replay FILE]");
    // Exit code 2 marks bad arguments, apart from 1 for a failed pairing or start and 0 for
    // success.
    return 2;
}

static HttpClient Http(string hubUrl) => new() { BaseAddress = new Uri(hubUrl.EndsWith('/') ? hubUrl : hubUrl + "/") };

static async Task<int> Pair(string hubUrl, string code, string deviceName)
{
    try
    {
        var paired = await HubClient.PairAsync(Http(hubUrl), code, deviceName);
        // The settings are written only after pairing succeeds, and WriteAllText replaces any
        // earlier file, so pairing again swaps in the new token; the URL is stored as typed, and
        // Http adds the slash again at run time.
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new TrackerSettings(hubUrl, paired.DeviceName, paired.AccountName, paired.Token)));
        Console.WriteLine($"This computer ({paired.DeviceName}) is linked to {paired.AccountName}.");
        return 0;
    }
    catch (PairingFailedException e)
    {
        // Only PairingFailedException is caught here; its reason code becomes a sentence for the
        // member, such as "bad_code" giving the invalid-code message.
        Console.Error.WriteLine(PairingMessages.For(e.Reason));
        return 1;
    }
}

static async Task<int> Run(string? replay)
{
    if (!File.Exists(SettingsFile))
    {
        Console.Error.WriteLine("This computer is not linked yet: run 'pair HUB_URL CODE DEVICE_NAME' first.");
        return 1;
    }
    var settings = JsonSerializer.Deserialize<TrackerSettings>(File.ReadAllText(SettingsFile))!;

    ISnapshotSource source;
    // Replay is checked before the platform, so "--replay" works on any operating system.
    if (replay is not null)
        source = new ReplaySource(replay);
    else if (OperatingSystem.IsWindows())
        source = new SharedMemorySource();
    else
    {
        Console.Error.WriteLine("The game can only be read on Windows; use 'run --replay FILE'.");
        return 1;
    }

    using var cts = new CancellationTokenSource();
    // Setting e.Cancel keeps the process alive after Ctrl+C, so the engine stops through the token
    // and the using blocks still dispose the outbox and the source.
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
    using (source)
    using (var outbox = new Outbox("outbox.db"))
    {
        var engine = new TrackerEngine(source, outbox, new HubClient(Http(settings.HubUrl), settings.Token),
            () => DateTimeOffset.UtcNow, positionEvery: TimeSpan.FromSeconds(3));
        engine.Log += Console.WriteLine;
        // A Connection equal to the enum's default is shown as "not checked"; LastSent is shown in
        // local time with the long time pattern.
        engine.StateChanged += s => Console.WriteLine(
            $"[{(s.GameRunning ? s.Game : "no game")}] job: {(s.Job is { } j ? $"{j.Cargo}, {j.From} -> {j.To}" : "none")}"
            + $" | pending {s.Pending}, refused {s.Refused}, last sent {s.LastSent?.ToLocalTime().ToString("T") ?? "never"}"
            + $" | connection {(s.Connection == default ? "not checked" : s.Connection)}, account {s.AccountName ?? "?"}"
            + $", counting for {s.CountingFor ?? "-"}{(s.UsesTrucky ? ", uses another tracker" : "")}");
        // The tests cancel the token and then await RunAsync without an exception, so a Ctrl+C
        // ends here and the program exits with 0.
        await engine.RunAsync(cts.Token);
    }
    return 0;
}
