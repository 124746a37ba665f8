using System.ServiceProcess;
using WelmeTor.UpdateService.Vendor;

namespace WelmeTor.UpdateService;

/// <summary>
/// The update service: it serves the update engine and the vendor updates
/// over a pipe, and restarts itself when the runtime it was started from
/// is removed.
/// </summary>
public sealed class UpdateWindowsService : ServiceBase
{
	public const string ScmName = "WelmeTorUpdateService";

	private readonly UpdateEngine _engine = new();
	private readonly VendorUpdateEngine _vendor = VendorCatalog.CreateEngine();
	private CancellationTokenSource? _cts;
	private Task? _pipeLoop;

	// A runtime update can remove the shared framework this service was
	// started from. This checks the runtime every minute and, once the loss
	// is confirmed, exits with a distinct code so the service control manager
	// restarts the service on the installed runtime.
	private static readonly TimeSpan RuntimeCheckInterval = TimeSpan.FromSeconds(60);
	// The exit code of a confirmed runtime loss.
	private const int RuntimeLossExitCode = 3;

	private readonly RuntimeLossTracker _runtimeLoss = new();
	private Timer? _runtimeTimer;
	private RuntimeVerdict _lastRuntimeVerdict;
	private bool _runtimeRestartHeld;

	public UpdateWindowsService()
	{
		ServiceName = ScmName;
		CanStop = true;
		CanShutdown = true;
	}

	protected override void OnStart(string[] args)
	{
		ServiceLog.Write($"service starting (version {typeof(UpdateWindowsService).Assembly.GetName().Version})");
		_engine.HandlePendingRelaunch();
		_vendor.RecoverAfterStart();
		_cts = new CancellationTokenSource();
		_pipeLoop = Task.Run(() => PipeServer.RunAsync(_engine, _vendor, _cts.Token));
		_runtimeTimer = new Timer(_ => CheckRuntime(), null, RuntimeCheckInterval, RuntimeCheckInterval);
	}

	private void CheckRuntime()
	{
		try
		{
			var assessment = RuntimeIntegrity.Check(typeof(object));
			var verdict = _runtimeLoss.Observe([assessment]);
			if (verdict != _lastRuntimeVerdict)
			{
				ServiceLog.Write($"runtime: {assessment} - {verdict.ToString().ToLowerInvariant()}");
				_lastRuntimeVerdict = verdict;
			}

			if (verdict != RuntimeVerdict.Restart) return;
			// Never exit under an install: hold the restart until the
			// running install finishes, and take it then.
			if (_engine.IsInstalling || _vendor.IsApplying)
			{
				if (!_runtimeRestartHeld) ServiceLog.Write("runtime: restart held until the running install finishes");
				_runtimeRestartHeld = true;
				return;
			}
			ServiceLog.Write("runtime: exiting so the service control manager restarts this service on the installed runtime");
			Environment.Exit(RuntimeLossExitCode);
		}
		catch (Exception e)
		{
			ServiceLog.Write($"runtime: check failed - {e.GetType().Name}: {e.Message}");
		}
	}

	protected override void OnStop()
	{
		StopInternal("stop");
	}

	protected override void OnShutdown()
	{
		StopInternal("shutdown");
	}

	private void StopInternal(string reason)
	{
		ServiceLog.Write($"service {reason} requested");
		try
		{
			_runtimeTimer?.Dispose();
			_cts?.Cancel();
			_pipeLoop?.Wait(TimeSpan.FromSeconds(5));
		}
		catch { /* stopping anyway */ }
	}
}
