using System.Threading;
using System.Windows;

namespace ZalsaLin.Launcher;

public partial class App : Application
{
	private static Mutex? _singleInstanceMutex;
	private static bool _ownsMutex;

	protected override void OnStartup(StartupEventArgs e)
	{
		// A Global\ name makes the check span all sessions on the machine, not just the current
		// login.
		_singleInstanceMutex = new Mutex(true, @"Global\ZalsaLinLauncher_SingleInstance", out var createdNew);
		_ownsMutex = createdNew;
		if (!createdNew)
		{
			MessageBox.Show("ZalsaLin Launcher läuft bereits.", "ZalsaLin", MessageBoxButton.OK, MessageBoxImage.Information);
			// WPF loads StartupUri after OnStartup and Shutdown only queues the exit, so clearing
			// StartupUri is what keeps the main window from being built.
			StartupUri = null;
			Shutdown();
			return;
		}

		base.OnStartup(e);
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// ReleaseMutex throws if this thread does not own the mutex, so only the first instance
		// releases it.
		if (_ownsMutex)
			_singleInstanceMutex?.ReleaseMutex();
		_singleInstanceMutex?.Dispose();
		base.OnExit(e);
	}
}
