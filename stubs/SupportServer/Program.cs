// Stands in for the support endpoint (SupportDiagnostics: https://support-worker.example/support).
//
//   Leggio.SupportServer [--root DIR] [--port N] [--refuse STATUS]
//       Takes reports on http://127.0.0.1:N/support (port 8788 by default, 0 = any free port) and keeps
//       each one as DIR/<reportId>.json. --refuse answers every report with STATUS instead (e.g. 503).
//       Prints "listening on URL" once ready.
//
// DIR defaults to $TMPDIR/leggio-support. The app reaches the server through LEGGIO_SUPPORT_SERVER.
using Leggio.SupportServer;

string root = Path.Combine(Path.GetTempPath(), "leggio-support");
int port = 8788;
int? refuse = null;
for (int i = 0; i < args.Length; i++)
{
    string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value for " + args[i]);
    switch (args[i])
    {
        case "--root": root = Value(); break;
        case "--port": port = int.Parse(Value()); break;
        case "--refuse": refuse = int.Parse(Value()); break;
        case "-h" or "--help":
            Console.WriteLine("usage: Leggio.SupportServer [--root DIR] [--port N] [--refuse STATUS]");
            return 0;
        default:
            Console.Error.WriteLine("unknown argument: " + args[i]);
            return 2;
    }
}

using var server = new SupportReportServer(root, port, line => Console.WriteLine(line)) { Refuse = refuse };
Console.WriteLine($"listening on {server.Address}{SupportReportServer.ReportPath} keeping reports in {server.Root}");
Console.WriteLine($"start the app with LEGGIO_SUPPORT_SERVER={server.Address}");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;
