/*
 * Lets the user sign in against the gateway, store the returned session locally and remove stored
 * accounts. A login click sends the typed name and password to GatewayAuthService.LoginAsync; on
 * success the session flags go to CredentialService.SaveSession. RefreshCredentialStatus then
 * rebuilds the account list and the status line from CredentialService. The `_isLoggingIn` flag
 * keeps logins from overlapping. The placeholder constant is shared by the list builder and the
 * removal handler.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;

namespace ZalsaLin.Launcher;

public partial class AccountLoginWindow : Window
{
	/// <summary>
	/// Also serves as a marker: the removal handler compares the selected text against this value,
	/// so the filler entry is never passed to ClearCredential.
	/// </summary>
	private const string NoLocalAccountsPlaceholder = "Keine lokalen Accounts";
	private readonly CredentialService _credentialService;
	private readonly LogService _logService;
	private readonly GatewayAuthService _gatewayAuthService;
	private readonly LauncherConfig _config;
	private readonly string _launcherDeviceId;
	/// <summary>
	/// Set before the awaited login and reset in finally. A second click during the await returns
	/// early instead of starting a parallel login.
	/// </summary>
	private bool _isLoggingIn;

	public AccountLoginWindow(
		CredentialService credentialService,
		LogService logService,
		GatewayAuthService gatewayAuthService,
		LauncherConfig config,
		string launcherDeviceId)
	{
		InitializeComponent();
		_credentialService = credentialService;
		_logService = logService;
		_gatewayAuthService = gatewayAuthService;
		_config = config;
		_launcherDeviceId = launcherDeviceId;
		RefreshCredentialStatus();
	}

	private void RefreshCredentialStatus()
	{
		var accounts = _credentialService.LoadCredentialMetadataList();
		// Clearing first lets this run again after each login or removal without duplicating
		// entries.
		LocalAccountsComboBox.Items.Clear();

		if (accounts.Count > 0)
		{
			foreach (var account in accounts)
			{
				LocalAccountsComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
				{
					Content = account.DisplayName
				});
			}
			LocalAccountsComboBox.SelectedIndex = 0;
		}
		else
		{
			LocalAccountsComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
			{
				Content = NoLocalAccountsPlaceholder
			});
			// Both branches select index 0, so after a refresh the list always has a selected
			// item, even when there are no accounts.
			LocalAccountsComboBox.SelectedIndex = 0;
		}

		// For example, three stored accounts give "3 gespeicherte Accounts", and one account shows
		// its display name.
		CredentialStatusText.Text = accounts.Count switch
		{
			0 => "Keine gespeicherten Sitzungen",
			1 => $"1 gespeicherter Account: {accounts[0].DisplayName}",
			_ => $"{accounts.Count} gespeicherte Accounts"
		};
	}

	private async void LoginButton_Click(object sender, RoutedEventArgs e)
	{
		if (_isLoggingIn)
			return;

		var accountName = AccountNameTextBox.Text;
		var password = PasswordPreviewBox.Password;

		if (string.IsNullOrWhiteSpace(accountName) || string.IsNullOrWhiteSpace(password))
		{
			LoginStatusText.Text = "Bitte Accountname und Passwort eingeben.";
			return;
		}

		_isLoggingIn = true;
		LoginButton.IsEnabled = false;
		LoginStatusText.Text = "Anmeldung läuft...";
		_logService.Info("Login angeklickt");
		try
		{
			var result = await _gatewayAuthService.LoginAsync(
				_config,
				accountName,
				password,
				_launcherDeviceId);
			// The gateway's text is shown in every case. Only a failed save replaces it.
			LoginStatusText.Text = result.StatusText;

			// A success flag without a session id takes the failure branch and is logged as a
			// failed login.
			if (result.Success && !string.IsNullOrWhiteSpace(result.SessionId))
			{
				var savedSession = _credentialService.SaveSession(
					accountName,
					result.SessionId,
					result.PortraitKey,
					result.IsBanned,
					result.IsWhitelisted,
					result.AccountType,
					result.IsAdmin,
					result.IsGm,
					result.IsAccounting);
				if (savedSession)
				{
					_logService.Info("Login erfolgreich, Sitzung gespeichert");
					RefreshCredentialStatus();
				}
				else
				{
					LoginStatusText.Text = "Sitzung konnte nicht gespeichert werden.";
					_logService.Error("Sitzung konnte nicht gespeichert werden");
				}
			}
			else
			{
				_logService.Info("Login fehlgeschlagen: " + result.StatusText);
			}
		}
		catch (Exception)
		{
			LoginStatusText.Text = "Anmeldung fehlgeschlagen.";
			_logService.Error("Login fehlgeschlagen");
		}
		finally
		{
			// Runs on success, failure and exception, so the password never stays in the field
			// after an attempt.
			PasswordPreviewBox.Clear();
			_isLoggingIn = false;
			LoginButton.IsEnabled = true;
		}
	}

	private void ClearLocalDataButton_Click(object sender, RoutedEventArgs e)
	{
		var selectedItem = LocalAccountsComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
		var selectedContent = selectedItem?.Content as string;

		if (string.IsNullOrWhiteSpace(selectedContent) || selectedContent == NoLocalAccountsPlaceholder)
			return;

		var dialogResult = System.Windows.MessageBox.Show(
			"Diesen lokalen Account wirklich entfernen?",
			"ZalsaLin of Space — Alpha Launcher",
			System.Windows.MessageBoxButton.YesNo,
			System.Windows.MessageBoxImage.Question);

		if (dialogResult != System.Windows.MessageBoxResult.Yes)
			return;

		// The display name shown in the list is the key used to remove the stored credential.
		_credentialService.ClearCredential(selectedContent);
		_logService.Info("Lokale Credential-Daten entfernt");
		RefreshCredentialStatus();
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		var originalSource = e.OriginalSource as DependencyObject;
		// Presses that start inside a Button are left to that button. Dragging would capture the
		// mouse and swallow the click.
		if (originalSource != null && FindAncestor<System.Windows.Controls.Button>(originalSource) != null)
		{
			return;
		}

		if (e.ButtonState == MouseButtonState.Pressed)
		{
			try
			{
				// DragMove throws InvalidOperationException when the left button is no longer
				// down.
				DragMove();
			}
			catch (System.InvalidOperationException)
			{
				// Ignoriert Drag-Fehler ausserhalb gueltiger Eingabeereignisse
			}
		}
	}

	private static T? FindAncestor<T>(DependencyObject current) where T : DependencyObject
	{
		// Walks up the visual tree from the pressed element until a T or the root is reached.
		while (current != null)
		{
			if (current is T match)
				return match;
			current = System.Windows.Media.VisualTreeHelper.GetParent(current);
		}
		return null;
	}
}
