/*
 * Shows the launcher log from LogService in a text box and offers refresh, copy to clipboard and
 * clear after a Yes/No confirmation.
 */
using System.Windows;
using System.Windows.Input;
using ZalsaLin.Launcher.Services;

namespace ZalsaLin.Launcher;

public partial class LogsWindow : Window
{
	private readonly LogService _logService;

	public LogsWindow(LogService logService)
	{
		InitializeComponent();
		_logService = logService;
		LoadLogs();
	}

	private void LoadLogs()
	{
		var text = _logService.ReadAll();
		// Empty or whitespace-only log text is replaced by a hint.
		LogTextBox.Text = string.IsNullOrWhiteSpace(text)
			? "Noch keine Logs vorhanden."
			: text;
	}

	private void RefreshButton_Click(object sender, RoutedEventArgs e)
	{
		LoadLogs();
		StatusText.Text = "Logs aktualisiert.";
	}

	private void CopyButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// Any exception from the clipboard call is caught and reported in the status line
			// instead of being raised.
			Clipboard.SetText(LogTextBox.Text);
			StatusText.Text = "Logtext kopiert.";
		}
		catch
		{
			StatusText.Text = "Kopieren fehlgeschlagen.";
		}
	}

	private void ClearButton_Click(object sender, RoutedEventArgs e)
	{
		var result = MessageBox.Show(
			"Logs wirklich löschen?",
			"Launcher Logs",
			MessageBoxButton.YesNo,
			MessageBoxImage.Question);

		if (result != MessageBoxResult.Yes)
			return;

		_logService.Clear();
		// Logged after Clear, so the reloaded view shows this single entry rather than the
		// empty-log hint.
		_logService.Info("Logs gelöscht");
		LoadLogs();
		StatusText.Text = "Logs gelöscht.";
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState == MouseButtonState.Pressed)
		{
			DragMove();
		}
	}
}
