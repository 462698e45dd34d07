// Stands in for the voice catalog server (VoiceCatalogStore.Server) and its published voices.
//
//   Leggio.VoiceServer [serve] [--root DIR] [--port N] [--rate BYTES_PER_SECOND]
//       Serves DIR on http://127.0.0.1:N/ (port 8787 by default, 0 = any free port). When DIR has no
//       catalog yet, the default voices are made there first. Prints "listening on URL" once ready.
//   Leggio.VoiceServer make [DIR] [--version N] [--model-version N] [--broken]
//       Builds (or rebuilds) DIR: a higher --version publishes newer voices (the app's update job),
//       --broken adds a voice whose archive does not match its catalogued SHA-256.
//
// DIR defaults to $TMPDIR/leggio-voices. The app reaches the server through LEGGIO_VOICE_SERVER.
using Leggio.VoiceServer;

string command = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0] : "serve";
var rest = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[1..] : args;
string root = Path.Combine(Path.GetTempPath(), "leggio-voices");
int port = 8787, version = 1, modelVersion = 1;
long rate = 0;
bool broken = false;
for (int i = 0; i < rest.Length; i++)
{
    string Value() => i + 1 < rest.Length ? rest[++i] : throw new ArgumentException("missing value for " + rest[i]);
    switch (rest[i])
    {
        case "--root": root = Value(); break;
        case "--port": port = int.Parse(Value()); break;
        case "--rate": rate = long.Parse(Value()); break;
        case "--version": version = int.Parse(Value()); break;
        case "--model-version": modelVersion = int.Parse(Value()); break;
        case "--broken": broken = true; break;
        case "-h" or "--help":
            Console.WriteLine("usage: Leggio.VoiceServer [serve] [--root DIR] [--port N] [--rate BYTES_PER_SECOND]\n       Leggio.VoiceServer make [DIR] [--version N] [--model-version N] [--broken]");
            return 0;
        default:
            if (command == "make" && !rest[i].StartsWith("--", StringComparison.Ordinal)) { root = rest[i]; break; }
            Console.Error.WriteLine("unknown argument: " + rest[i]);
            return 2;
    }
}

root = Path.GetFullPath(root);
if (command == "make")
{
    VoiceFolder.Make(root, new VoiceFolderOptions { Version = version, ModelVersion = modelVersion, Broken = broken });
    Console.WriteLine($"voices made in {root} (version {version}, model version {modelVersion}{(broken ? ", with a broken archive" : "")})");
    return 0;
}
if (command != "serve")
{
    Console.Error.WriteLine("unknown command: " + command);
    return 2;
}

if (!File.Exists(Path.Combine(root, VoiceCatalogServer.CatalogPath)))
{
    VoiceFolder.Make(root);
    Console.WriteLine($"voices made in {root}");
}
using var server = new VoiceCatalogServer(root, port, rate, line => Console.WriteLine(line));
Console.WriteLine($"listening on {server.Address} serving {root}");
Console.WriteLine($"start the app with LEGGIO_VOICE_SERVER={server.Address}");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;
