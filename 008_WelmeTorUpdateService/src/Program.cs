/*
 * Runs as a Windows service, or with --console runs the pipe server in the foreground until
 * Ctrl+C.
 */
namespace WelmeTor.UpdateService;

internal static class Program
{
    private static void Main(string[] args)
    {
        if (args.Contains("--console"))
        {
            var engine = new UpdateEngine();
            // Pending relaunch and vendor recovery both finish before the pipe accepts commands.
            engine.HandlePendingRelaunch();
            // Sandbox use only; the service never runs with this flag.
            var allowUnproven = args.Contains("--allow-unproven");
            if (allowUnproven)
                ServiceLog.Write("console mode with --allow-unproven: unproven vendor products may be applied (sandbox only)");
            var vendor = VendorCatalog.CreateEngine(allowUnproven);
            vendor.RecoverAfterStart();
            using var cts = new CancellationTokenSource();
            // Setting Cancel keeps the process alive, so RunAsync can leave its loop through the
            // token.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            Console.WriteLine("WelmeTor update service running in console mode - Ctrl+C to exit.");
            // This call blocks until the server loop returns.
            PipeServer.RunAsync(engine, vendor, cts.Token).GetAwaiter().GetResult();
        }
        else
        {
            System.ServiceProcess.ServiceBase.Run(new UpdateWindowsService());
        }
    }
}
