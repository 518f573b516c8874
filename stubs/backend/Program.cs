// stubs/backend — stand-in for the program's backend. Usage: SolriRen.Backend <port> <catalogue folder>
// (port 0 picks a free one); it listens on http://127.0.0.1:<port>/ until Ctrl+C.
namespace SolriRen.Backend;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port) || port < 0 || port > 65535 || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: SolriRen.Backend <port> <catalogue folder>");
            return 2;
        }

        using var server = new BackendServer(args[1], port);
        server.Start();
        Console.WriteLine($"Backend stand-in listening on {server.Url}/ serving {Path.GetFullPath(args[1])}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
