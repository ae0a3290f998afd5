/*
 * Runs the launcher's main window. The constructor loads the config and draws account, client and
 * news state. It then starts unawaited async checks for server status, the client manifest
 * version, a launcher update, the stored sessions and the client files. Timers repeat the server
 * and account checks every 10 seconds and the manifest check every 20 seconds. Each check writes
 * shared fields such as server online, launcher up to date, the file check result, update
 * available and the validated session names, then calls RefreshLauncherState, which passes them
 * all to CheckReadiness to decide whether the start button is enabled. Busy flags stop a check
 * from overlapping itself and keep a client install and a launcher update from running at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;

namespace ZalsaLin.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// SetBadge maps each badge state to a brush resource key; Gray and any value without its
        /// own case fall back to the gray brush.
        /// </summary>
        private enum BadgeColor { Gray = 0, Green = 1, Yellow = 2, Red = 3 }

        private readonly ConfigService _configService = new();
        private readonly ServerStatusService _serverStatusService = new();
        private readonly ManifestService _manifestService = new();
        private readonly LogService _logService = new();
        private readonly NewsService _newsService = new();
        private readonly CredentialService _credentialService = new();
        private readonly GameLaunchService _gameLaunchService = new();
        private readonly ClientStateService _clientStateService = new();
        /// <summary>
        /// Assigned in the constructor rather than inline, because a C# field initializer cannot
        /// reference another instance field and this service is built from _clientManifestService.
        /// </summary>
        private readonly ClientInstallService _clientInstallService;
        private readonly ClientManifestService _clientManifestService =
            new("https://patch.game-portal.example/client/manifest.json");
        private readonly LauncherSelfUpdateService _launcherSelfUpdateService = new();
        private readonly GatewayAuthService _gatewayAuthService = new();
        private readonly PortraitService _portraitService = new();
        private readonly AccountStatusService _accountStatusService = new();
        /// <summary>
        /// Obtained once when the window is constructed and passed to every session validation,
        /// launch approval and launch call below, so all of them send the same value.
        /// </summary>
        private readonly string _launcherDeviceId = LauncherDeviceService.GetOrCreateDeviceId();

        /// <summary>
        /// Marked non-null for the compiler; the constructor loads it before any method that reads
        /// it runs.
        /// </summary>
        private LauncherConfig _config = null!;
        /// <summary>
        /// Set only after a successful launch; OnClosing kills this process if it is still running
        /// when the launcher window closes.
        /// </summary>
        private Process? _gameProcess;
        /// <summary>
        /// Each busy flag is set before the first await and cleared in a finally block, so a timer
        /// tick or click that arrives while a run is still awaiting returns early instead of
        /// starting a second run.
        /// </summary>
        private bool _isCheckingServerStatus;
        private bool _isRefreshingClientManifest;
        private bool _isRefreshingAccountStatus;
        private bool _isInstallingClient;
        private bool _isUpdatingLauncher;
        /// <summary>
        /// Holds the manifest from the last update check that found an update while the updater
        /// helper was available; UpdateLauncherButton_Click does nothing while this is null.
        /// </summary>
        private LauncherAppManifest? _availableLauncherUpdate;
        /// <summary>
        /// Key into the two session sets and the credential metadata, always compared
        /// case-insensitively; it stays null until some account name is known.
        /// </summary>
        private string? _selectedAccountDisplayName;
        private bool _isServerOnline;
        private bool _isLauncherUpToDate;
        /// <summary>
        /// Null means the files have not been checked yet, the check threw, or a manifest version
        /// change or an install run discarded the last result; RefreshClientReadinessUi treats null
        /// as not verified and not ready.
        /// </summary>
        private FileCheckResult? _clientFilesCheckResult;
        /// <summary>
        /// Set when the last install, repair or update run failed; the client badge shows red until
        /// the next run resets it.
        /// </summary>
        private bool _clientDownloadFailed;
        /// <summary>
        /// Holds the last manifest that loaded with status Loaded; null after a failed load or any
        /// other status, which turns off both version migration and update detection.
        /// </summary>
        private ClientManifest? _serverClientManifest;
        private bool _isClientUpdateAvailable;
        /// <summary>
        /// Starts as not launchable, so the start button stays disabled until the first
        /// RefreshLauncherState; SpielStartenButton_Click reuses whatever result is stored here.
        /// </summary>
        private GameLaunchResult _gameLaunchReadiness = new() { CanLaunch = false, StatusText = string.Empty };
        /// <summary>
        /// Holds names whose stored session the gateway reported valid. A name can also be in the
        /// failed set after a later Unreachable result, because that branch only adds to the failed
        /// set; rendering checks this set first, so such a name still shows as ready.
        /// </summary>
        private readonly HashSet<string> _validatedSessionDisplayNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds names whose last validation could not reach the gateway or threw; an Invalid
        /// result removes a name from both sets, and the UI then shows it as needing a login.
        /// </summary>
        private readonly HashSet<string> _sessionValidationFailedDisplayNames = new(StringComparer.OrdinalIgnoreCase);

        // Particle + startup animation state
        private readonly Random _particleRng = new();

        public MainWindow()
        {
            // Must run first, because every named control used below comes from the markup it
            // loads.
            InitializeComponent();
            _clientInstallService = new ClientInstallService(_clientManifestService);

            LauncherVersionText.Text = "Launcher v0.1.54-alpha";
            _logService.Info("Launcher gestartet");
            _logService.Info("CredentialService initialisiert");
            // Loaded before ApplyAccountState and the other Apply calls, because each of them
            // reads _config.
            _config = _configService.Load();
            _logService.Info("Config geladen");
            ApplyAccountState(_config);
            if (_config.SavedAccounts.Count == 0)
            {
                _logService.Info("Account Store leer");
            }
            ApplyManifestStatus();
            ApplyClientState();
            // None of the async calls in this constructor are awaited. Each runs synchronously up
            // to its first await and then continues on the UI thread, so they overlap and each
            // redraws its own part when it finishes.
            ApplyNewsStateAsync();
            // Deferred to Loaded because particles need a laid-out canvas; SpawnParticle returns
            // early while the canvas width or height is below 1.
            Loaded += (_, _) =>
            {
                PlayStartupAudio();
                StartParticleSystem();
                PlayStartupAnimations();
            };
            // Drawn before the first status check so the live/test toggle matches the loaded
            // SelectedServer.
            RenderServerToggle();
            CheckServerStatusAsync();
            ApplyAlphaVersionAsync();
            ApplyLauncherUpdateCheckAsync();
            ApplyAccountSessionValidationAsync();
            ApplyClientFilesVerificationAsync();
            StartServerStatusRefreshTimer();
            StartClientManifestRefreshTimer();
        }

        private void StartClientManifestRefreshTimer()
        {
            // DispatcherTimer raises Tick on the UI thread, so the refresh can touch controls
            // directly; a running timer stays referenced by the dispatcher, so the local variable
            // is enough to keep it alive.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            timer.Tick += (_, _) => RefreshClientUpdateStateAsync();
            timer.Start();
        }

        private async Task RefreshClientUpdateStateAsync()
        {
            // Skipped while a refresh is already in flight or while a client install or launcher
            // update runs, so the manifest and file check result are not replaced during a
            // download.
            if (_isRefreshingClientManifest || _isInstallingClient || _isUpdatingLauncher)
                return;

            _isRefreshingClientManifest = true;
            try
            {
                // silent only suppresses the routine log line; a detected version change is still
                // logged and still starts a new file verification.
                await ApplyAlphaVersionAsync(silent: true);
            }
            finally
            {
                _isRefreshingClientManifest = false;
            }
        }

        private void StartServerStatusRefreshTimer()
        {
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // Both calls are fire-and-forget. Each has its own busy flag, so if a check takes
            // longer than 10 seconds, the next tick skips that check instead of starting a second
            // one.
            timer.Tick += (_, _) =>
            {
                CheckServerStatusAsync();
                RefreshAccountStatusAsync();
            };
            timer.Start();
        }

        private void SetBadge(Ellipse dot, BadgeColor color)
        {
            var key = color switch
            {
                BadgeColor.Green => "BadgeGreenBrush",
                BadgeColor.Yellow => "BadgeYellowBrush",
                BadgeColor.Red => "BadgeRedBrush",
                _ => "BadgeGrayBrush"
            };
            // FindResource throws if the key is not defined in the window or application
            // resources, so every key chosen above must exist there.
            dot.Fill = (Brush)FindResource(key);
        }

        private void RenderServerBadge(ServerStatus status)
        {
            // Only Online and Offline get a color; Checking and any other status render gray.
            SetBadge(ServerStatusBadge, status switch
            {
                ServerStatus.Online => BadgeColor.Green,
                ServerStatus.Offline => BadgeColor.Red,
                _ => BadgeColor.Gray
            });
        }

        private void RenderManifestAndFilesBadges(FileCheckResult fileCheck)
        {
            // Manifest badge: red when no manifest is available, green when it is valid, yellow
            // when it is present but invalid.
            SetBadge(ManifestStatusBadge,
                !fileCheck.IsManifestAvailable ? BadgeColor.Red :
                fileCheck.IsManifestValid ? BadgeColor.Green : BadgeColor.Yellow);

            // Files badge: gray until a check has run, then green when ready and yellow when files
            // are missing or invalid.
            SetBadge(FilesStatusBadge,
                !fileCheck.AreFilesChecked ? BadgeColor.Gray :
                fileCheck.IsReady ? BadgeColor.Green : BadgeColor.Yellow);
        }

        private void RenderClientBadge(bool isClientPresent, bool clientFilesVerified)
        {
            // Green needs a present client and verified files. Otherwise the badge is red after a
            // failed download run and yellow for every other gap, such as a check that has not
            // finished.
            SetBadge(ClientStatusBadge,
                isClientPresent && clientFilesVerified
                    ? BadgeColor.Green
                    : _clientDownloadFailed ? BadgeColor.Red : BadgeColor.Yellow);
        }

        /// <summary>
        /// Turns client presence, the file check result and the server manifest into the visible
        /// client buttons, the client badge and launch readiness; every client-related path in the
        /// window ends here.
        /// </summary>
        private void RefreshClientReadinessUi(bool isClientPresent)
        {
            // Both flags are false when the check result is null, so a check that has not run or
            // that threw never counts as verified or ready.
            bool filesVerified = _clientFilesCheckResult?.AreFilesChecked == true;
            bool filesReady = _clientFilesCheckResult?.IsReady == true;

            // Nur bei einem vollständig verifizierten Client die Version migrieren:
            // ein existierender Ordner mit zerstörten Dateien zählt NICHT als installierte
            // Version, sonst fehlt der Reparieren-Button.
            if (filesReady && _serverClientManifest != null
                && !string.Equals(_config.ClientVersion, _serverClientManifest.Version,
                    StringComparison.OrdinalIgnoreCase))
            {
                // Example: the config stores 1.0, the server manifest says 1.1 and the file check
                // reports ready, so 1.1 is stored and saved, and no update is offered for this
                // client.
                _config.ClientVersion = _serverClientManifest.Version;
                _configService.Save(_config);
                _logService.Info("Client-Version migriert");
            }

            // An update is offered only when the client exists, its files were checked and found
            // not ready, and the server version differs from the stored one. Example: stored 1.0,
            // server 1.1 and not ready gives Update; stored 1.1 with the same check gives Repair
            // instead.
            _isClientUpdateAvailable = _serverClientManifest != null
                && isClientPresent
                && filesVerified
                && !filesReady
                && !string.Equals(_serverClientManifest.Version, _config.ClientVersion,
                    StringComparison.OrdinalIgnoreCase);

            // Each branch sets the visibility of all four buttons, so whatever an earlier caller
            // set is replaced here.
            if (!isClientPresent)
            {
                InstallClientButton.Visibility = Visibility.Visible;
                UpdateClientButton.Visibility = Visibility.Collapsed;
                OpenClientFolderButton.Visibility = Visibility.Collapsed;
                ReparierenButton.Visibility = Visibility.Collapsed;
            }
            else if (_isClientUpdateAvailable)
            {
                InstallClientButton.Visibility = Visibility.Collapsed;
                UpdateClientButton.Visibility = Visibility.Visible;
                OpenClientFolderButton.Visibility = Visibility.Collapsed;
                ReparierenButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Reparieren wird nur angeboten, wenn die Prüfung die Dateien WIRKLICH
                // bemaengelt hat.
                bool showRepair = filesVerified && !filesReady;
                // Repair appears only when a check ran and flagged the files, and no version
                // difference turned the case into an update.
                InstallClientButton.Visibility = Visibility.Collapsed;
                UpdateClientButton.Visibility = Visibility.Collapsed;
                OpenClientFolderButton.Visibility = Visibility.Visible;
                ReparierenButton.Visibility = showRepair ? Visibility.Visible : Visibility.Collapsed;
                ReparierenButton.IsEnabled = showRepair;
            }

            // Stricter than filesVerified: the badge turns green only when the files are ready and
            // no update is pending.
            bool clientFilesVerified = isClientPresent
                && !_isClientUpdateAvailable
                && filesReady;
            RenderClientBadge(isClientPresent, clientFilesVerified);

            // Der Client-Zustand entscheidet auch über "Spiel starten" — State immer mit aktualisieren.
            RefreshLauncherState();
        }

        private void RenderAccountBadge(BadgeColor color)
        {
            SetBadge(AccountStatusBadge, color);
        }

        private void RefreshAccountBadgeAndStatusForSelection()
        {
            // The selection's state comes from the two session sets, which
            // ApplyAccountSessionValidationAsync and RefreshAccountStatusAsync fill.
            bool validated = IsSelectedAccountSessionValidated();
            bool validationFailed = _selectedAccountDisplayName != null
                && _sessionValidationFailedDisplayNames.Contains(_selectedAccountDisplayName);

            // With no selection the text is empty, and the badge below renders yellow because the
            // null name is in neither set.
            AccountStatusText.Text = _selectedAccountDisplayName == null
                ? ""
                : validated ? "Tokens verschlüsselt · kein Klartext-Passwort" : "Login erforderlich";

            // Valid is checked before failed, so a name that is in both sets still shows green.
            RenderAccountBadge(validated ? BadgeColor.Green
                : validationFailed ? BadgeColor.Red : BadgeColor.Yellow);
        }

        private bool IsSelectedAccountSessionValidated()
        {
            // Feeds both the account badge and the session input of launch readiness; returns
            // false when no account is selected.
            return _selectedAccountDisplayName != null &&
                   _validatedSessionDisplayNames.Contains(_selectedAccountDisplayName);
        }

        /// <summary>
        /// Revalidates every stored session from scratch: both sets are cleared and rebuilt from
        /// fresh gateway answers, and account flags are written back through the credential
        /// service. Runs at startup and after the add-account dialog closes.
        /// </summary>
        private async Task ApplyAccountSessionValidationAsync()
        {
            try
            {
                // Each entry pairs a display name with a stored session id that is sent to the
                // gateway.
                var sessionEntries = _credentialService.LoadSessionEntriesForValidation();
                // Cleared before the loop, so a name whose session is no longer stored drops out
                // of both sets.
                _validatedSessionDisplayNames.Clear();
                _sessionValidationFailedDisplayNames.Clear();

                foreach (var entry in sessionEntries)
                {
                    GatewaySessionValidationResult result;
                    try
                    {
                        result = await _gatewayAuthService.ValidateSessionAsync(
                            _config, entry.SessionId, _launcherDeviceId);
                    }
                    catch
                    {
                        // A thrown validation counts as Unreachable, which marks the account as
                        // failed rather than as needing a login.
                        result = new GatewaySessionValidationResult
                        {
                            Status = GatewaySessionStatus.Unreachable
                        };
                    }

                    if (result.Status == GatewaySessionStatus.Valid)
                    {
                        _validatedSessionDisplayNames.Add(entry.DisplayName);
                        // The account status service is asked only about sessions that the gateway
                        // accepted.
                        var accountStatus = await _accountStatusService.CheckAsync(entry.DisplayName);
                        // If the status call is not Ok, the account counts as not banned and as
                        // whitelisted, so a failed status call leaves the account shown as usable.
                        bool isBanned = accountStatus.Ok && accountStatus.IsBanned;
                        bool isWhitelisted = !accountStatus.Ok || accountStatus.IsWhitelisted;
                        bool whitelistRequired = accountStatus.Ok && accountStatus.WhitelistRequired;
                        // Whitelist example: Ok with WhitelistRequired true and IsWhitelisted
                        // false stores false, which the list shows as Nicht freigegeben. With
                        // WhitelistRequired false, true is stored whatever IsWhitelisted says.
                        _credentialService.UpdateAccountInfo(
                            entry.DisplayName,
                            result.PortraitKey,
                            isBanned: isBanned,
                            isWhitelisted: !whitelistRequired || isWhitelisted,
                            accountType: result.AccountType,
                            isAdmin: result.IsAdmin,
                            isGm: result.IsGm,
                            isAccounting: result.IsAccounting);
                    }
                    else if (result.Status == GatewaySessionStatus.Unreachable)
                    {
                        // Invalid sessions go into neither set, and the UI shows them as needing a
                        // login.
                        _sessionValidationFailedDisplayNames.Add(entry.DisplayName);
                    }
                }

                _logService.Info("Account-Sitzung geprüft");
            }
            catch
            {
                _logService.Error("Account-Sitzung Prüfung fehlgeschlagen");
            }
            finally
            {
                // Redraws the list, the badge and launch state in every case, including when the
                // loop threw partway through.
                ApplyAccountState(_config);
            }
        }

        /// <summary>
        /// Incremental refresh run every 10 seconds. Unlike ApplyAccountSessionValidationAsync it
        /// does not clear the sets; it only moves names between them. It redraws the account UI
        /// only when something actually changed, so a quiet tick does not rebuild every row.
        /// </summary>
        private async Task RefreshAccountStatusAsync()
        {
            if (_isRefreshingAccountStatus)
                return;

            _isRefreshingAccountStatus = true;
            try
            {
                // re-validate stored sessions against the gateway
                var metaList = _credentialService.LoadCredentialMetadataList();
                // The metadata list is read once before the loop and used to compare each gateway
                // answer with what is already stored.
                var sessionEntries = _credentialService.LoadSessionEntriesForValidation();
                bool changed = false;
                foreach (var sessionEntry in sessionEntries)
                {
                    GatewaySessionValidationResult result;
                    try
                    {
                        // As at startup, an exception from the gateway call counts as Unreachable.
                        result = await _gatewayAuthService.ValidateSessionAsync(
                            _config, sessionEntry.SessionId, _launcherDeviceId);
                    }
                    catch
                    {
                        result = new GatewaySessionValidationResult { Status = GatewaySessionStatus.Unreachable };
                    }

                    if (result.Status == GatewaySessionStatus.Valid)
                    {
                        // Coming back from invalid or unreachable is a change even when the
                        // metadata below is unchanged.
                        if (_validatedSessionDisplayNames.Add(sessionEntry.DisplayName))
                            changed = true;
                        if (_sessionValidationFailedDisplayNames.Remove(sessionEntry.DisplayName))
                            changed = true;
                        var existingMeta = metaList.FirstOrDefault(m =>
                            string.Equals(m.DisplayName, sessionEntry.DisplayName, StringComparison.OrdinalIgnoreCase));
                        // Ban and whitelist values are carried over unchanged here; the status
                        // loop further down is what updates them.
                        bool existingBanned = existingMeta?.IsBanned ?? false;
                        bool existingWhitelisted = existingMeta?.IsWhitelisted ?? true;
                        // Both sides are normalized before comparing, so a stored premium and a
                        // returned PREMIUM do not count as a change, and any unrecognized type
                        // compares as null.
                        string? newAccountType = NormalizeAccountType(result.AccountType);
                        // The credential store is written only when the portrait key, the account
                        // type or a role flag differs, or when no metadata exists yet for the
                        // name.
                        if (existingMeta == null
                            || existingMeta.PortraitKey != result.PortraitKey
                            || NormalizeAccountType(existingMeta.AccountType) != newAccountType
                            || existingMeta.IsAdmin != result.IsAdmin
                            || existingMeta.IsGm != result.IsGm
                            || existingMeta.IsAccounting != result.IsAccounting)
                        {
                            _credentialService.UpdateAccountInfo(
                                sessionEntry.DisplayName,
                                result.PortraitKey,
                                existingBanned,
                                existingWhitelisted,
                                accountType: newAccountType,
                                isAdmin: result.IsAdmin,
                                isGm: result.IsGm,
                                isAccounting: result.IsAccounting);
                            changed = true;
                        }
                    }
                    else if (result.Status == GatewaySessionStatus.Invalid)
                    {
                        // HashSet.Remove returns false when the name was in neither set, so nothing
                        // is redrawn in that case.
                        if (_validatedSessionDisplayNames.Remove(sessionEntry.DisplayName))
                            changed = true;
                        if (_sessionValidationFailedDisplayNames.Remove(sessionEntry.DisplayName))
                            changed = true;
                    }
                    else if (result.Status == GatewaySessionStatus.Unreachable)
                    {
                        // Unreachable does not remove the name from the valid set. Because
                        // rendering checks the valid set first, an account that was valid keeps
                        // showing ready while the gateway cannot be reached.
                        if (_sessionValidationFailedDisplayNames.Add(sessionEntry.DisplayName))
                            changed = true;
                    }
                }

                // update ban state for all accounts via status endpoint
                metaList = _credentialService.LoadCredentialMetadataList();
                // Reloaded because the loop above may have written new metadata; the old list
                // would write its stale portrait key back over those changes.
                foreach (var meta in metaList)
                {
                    if (string.IsNullOrWhiteSpace(meta.DisplayName)) continue;
                    var status = await _accountStatusService.CheckAsync(meta.DisplayName);
                    // A failed status call keeps the stored ban and whitelist values.
                    if (!status.Ok) continue;
                    bool newBanned = status.IsBanned;
                    // Same rule as at startup: the whitelist only matters when the server requires
                    // it, so WhitelistRequired false always yields true.
                    bool newWhitelisted = !status.WhitelistRequired || status.IsWhitelisted;
                    if (meta.IsBanned != newBanned || meta.IsWhitelisted != newWhitelisted)
                    {
                        _credentialService.UpdateAccountInfo(
                            meta.DisplayName,
                            portraitKey: meta.PortraitKey,
                            isBanned: newBanned,
                            isWhitelisted: newWhitelisted);
                        changed = true;
                    }
                }

                // changed stays false on a tick where nothing moved, so the rows are not rebuilt.
                if (changed)
                    ApplyAccountState(_config);
            }
            catch
            {
                // Updates made before the failure are drawn as well.
                _logService.Error("Account-Status-Aktualisierung fehlgeschlagen");
                ApplyAccountState(_config);
            }
            finally
            {
                _isRefreshingAccountStatus = false;
            }
        }

        /// <summary>
        /// Checks whether the client exists for the current config, logs a missing client, and
        /// passes the presence flag to RefreshClientReadinessUi, which sets the final button state.
        /// </summary>
        private void ApplyClientState()
        {
            var state = _clientStateService.CheckClientState(_config);
            _logService.Info("Client-Status geprüft");

            InstallClientButton.Visibility = state.IsClientPresent ? Visibility.Collapsed : Visibility.Visible;
            OpenClientFolderButton.Visibility = state.IsClientPresent ? Visibility.Visible : Visibility.Collapsed;

            if (!state.IsClientPresent)
            {
                _logService.Info("Spielclient fehlt");
            }

            RefreshClientReadinessUi(state.IsClientPresent);
        }

        /// <summary>
        /// Asynchronously checks the installed client files. The result feeds the repair and update
        /// decisions and launch readiness.
        /// </summary>
        private async Task ApplyClientFilesVerificationAsync()
        {
            try
            {
                _clientFilesCheckResult = await _clientInstallService.CheckClientFilesAsync();
                _logService.Info(_clientFilesCheckResult.IsReady ? "Spieldateien gültig" : "Spieldateien nicht bereit");
            }
            catch
            {
                // After a thrown check the result is null, so the UI treats the files as
                // unchecked: no repair button and a badge that is not green.
                _clientFilesCheckResult = null;
                _logService.Error("Spieldateien-Prüfung (Startvoraussetzung) fehlgeschlagen");
            }
            finally
            {
                // Presence is read again at this point, after the await, so the redraw uses the
                // state as it is once the check has finished.
                var state = _clientStateService.CheckClientState(_config);
                RefreshClientReadinessUi(state.IsClientPresent);
            }
        }

        private async Task ApplyNewsStateAsync()
        {
            List<LauncherNewsItem> news;
            try
            {
                // Any exception while loading is replaced by an empty list, so the panel shows its
                // empty-state text instead.
                news = await _newsService.LoadNewsAsync();
            }
            catch
            {
                news = new List<LauncherNewsItem>();
                _logService.Error("News konnten nicht geladen werden");
            }

            NewsItemsControl.ItemsSource = news;
            // The list and the empty-state text never show together: with 0 items only the text is
            // visible.
            NewsItemsControl.Visibility = news.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NewsEmptyStateText.Visibility = news.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            _logService.Info(news.Count > 0 ? "News geladen" : "Keine News verfügbar");
        }

        private async Task CheckServerStatusAsync()
        {
            // Drops a second call while a check is awaiting; the same guard covers clicks on the
            // status text and server switches.
            if (_isCheckingServerStatus)
                return;

            _isCheckingServerStatus = true;

            try
            {
                // A test server without a host cannot be checked, so it is shown as offline with
                // its own message. The return still runs the finally block, which clears the busy
                // flag.
                if (_config.SelectedServer == "test" && string.IsNullOrWhiteSpace(_config.TestServerHost))
                {
                    // RenderServerStatus also sets _isServerOnline to false and refreshes launch
                    // state; the lines that follow only override its texts.
                    RenderServerStatus(ServerStatusResult.Offline);
                    ServerStatusText.Text = "TESTSERVER NICHT KONFIGURIERT";
                    ServerStatusText.Foreground = (Brush)FindResource("StatusOfflineBrush");
                    OnlinePlayersText.Text = "Online Spieler: —";
                    return;
                }

                // Checking is drawn first. RenderServerStatus leaves _isServerOnline untouched for
                // this status, so readiness keeps the previous value until the answer arrives.
                RenderServerStatus(ServerStatusResult.Checking);
                _logService.Info("Serverstatus wird geprüft");
                var result = await _serverStatusService.CheckAsync(_config);
                RenderServerStatus(result);
                _logService.Info($"Serverstatus: {result.Status}");
                _logService.Info("Online-Spieler aktualisiert");
            }
            catch
            {
                // Any failure is drawn as offline, which also sets _isServerOnline to false for
                // launch readiness.
                RenderServerStatus(ServerStatusResult.Offline);
                _logService.Error("Serverstatus Prüfung fehlgeschlagen");
            }
            finally
            {
                _isCheckingServerStatus = false;
            }
        }

        /// <summary>
        /// Maps a status result to text, text color, player count and badge; any status other than
        /// Checking, Online and Offline gets its own unknown text and brush.
        /// </summary>
        private void RenderServerStatus(ServerStatusResult result)
        {
            var (statusText, brushKey) = result.Status switch
            {
                ServerStatus.Checking => ("SERVER WIRD GEPRÜFT...", "StatusCheckingBrush"),
                ServerStatus.Online => ("SERVER ONLINE", "StatusOnlineBrush"),
                ServerStatus.Offline => ("SERVER OFFLINE", "StatusOfflineBrush"),
                _ => ("SERVER STATUS: UNBEKANNT", "StatusUnknownBrush")
            };

            ServerStatusText.Text = statusText;
            ServerStatusText.Foreground = (Brush)FindResource(brushKey);

            // The player count appears only for Online with a value. Example: Online with 12 shows
            // 12; Offline, or Online without a count, shows a dash.
            OnlinePlayersText.Text = result.Status == ServerStatus.Online && result.PlayersOnline.HasValue
                ? $"Online Spieler: {result.PlayersOnline.Value}"
                : "Online Spieler: —";

            RenderServerBadge(result.Status);

            // Only a final answer updates _isServerOnline and launch readiness, so a pending check
            // does not change the start button.
            if (result.Status != ServerStatus.Checking)
            {
                _isServerOnline = result.Status == ServerStatus.Online;
                RefreshLauncherState();
            }
        }

        /// <summary>
        /// Loads the server's client manifest, shows its version and stores it for
        /// RefreshClientReadinessUi. When the version differs from the previous load, it verifies
        /// the client files again. Called at startup, and by the 20-second timer with silent set.
        /// </summary>
        private async Task ApplyAlphaVersionAsync(bool silent = false)
        {
            // Captured before loading so the new version can be compared with the one from the
            // previous call.
            string? previousManifestVersion = _serverClientManifest?.Version;
            bool manifestVersionChanged = false;
            try
            {
                var manifestResult = await _clientManifestService.LoadManifestAsync();
                // Loaded with a non-blank version shows that version; Unreachable has its own
                // text; everything else, including Loaded without a version, shows unknown.
                AlphaVersionText.Text = manifestResult.Status switch
                {
                    ClientManifestLoadStatus.Loaded when !string.IsNullOrWhiteSpace(manifestResult.Manifest?.Version)
                        => $"ALPHA v{manifestResult.Manifest!.Version}",
                    ClientManifestLoadStatus.Unreachable => "ALPHA nicht verfügbar",
                    _ => "ALPHA unbekannt"
                };
                // Only a Loaded result is kept. Any other status clears the manifest, which stops
                // version migration and update offers until a later load succeeds.
                _serverClientManifest = manifestResult.Status == ClientManifestLoadStatus.Loaded
                    ? manifestResult.Manifest
                    : null;

                string? currentManifestVersion = _serverClientManifest?.Version;
                // A change needs both versions, so the first load (previous null) and a failed
                // load (current null) never count as one. Example: 1.2 followed by 1.3 is a
                // change; 1.2 followed by an unreachable load is not.
                manifestVersionChanged = previousManifestVersion != null
                    && currentManifestVersion != null
                    && !string.Equals(previousManifestVersion, currentManifestVersion, StringComparison.OrdinalIgnoreCase);

                if (manifestVersionChanged)
                {
                    // The old file check predates the new version, so it is dropped; the files
                    // count as unchecked until the verification further down finishes.
                    _clientFilesCheckResult = null;
                    _logService.Info("Client-Manifest aktualisiert");
                }
                else if (!silent)
                {
                    _logService.Info("Alpha-Version geprueft");
                }
            }
            catch
            {
                AlphaVersionText.Text = "ALPHA unbekannt";
                _serverClientManifest = null;
                _logService.Error("Alpha-Version Prüfung fehlgeschlagen");
            }
            finally
            {
                // Runs after a failure too, so the buttons reflect the null manifest: no migration
                // and no update offer.
                var state = _clientStateService.CheckClientState(_config);
                RefreshClientReadinessUi(state.IsClientPresent);
            }

            // Runs after the finally block has redrawn the UI with the cleared result, then
            // replaces that result with a fresh check.
            if (manifestVersionChanged)
            {
                await ApplyClientFilesVerificationAsync();
            }
        }

        private void RenderLauncherBadge(BadgeColor color)
        {
            SetBadge(LauncherStatusBadge, color);
        }

        /// <summary>
        /// Sets _isLauncherUpToDate, which launch readiness reads. Only an available update sets it
        /// to false. A disabled check, an unreachable server, any other status or an exception all
        /// count as up to date, with a green badge.
        /// </summary>
        private async Task ApplyLauncherUpdateCheckAsync()
        {
            if (!_config.CheckUpdatesOnStart)
            {
                _isLauncherUpToDate = true;
                RenderLauncherBadge(BadgeColor.Green);
                // Readiness is refreshed on this early return too, so it sees the flag.
                RefreshLauncherState();
                return;
            }

            try
            {
                var updateResult = await _launcherSelfUpdateService.CheckForUpdateAsync();

                switch (updateResult.Status)
                {
                    // The when clause sends an UpdateAvailable result without a manifest to the
                    // default branch, which treats the launcher as up to date.
                    case LauncherUpdateStatus.UpdateAvailable when updateResult.Manifest != null:
                        // The update is offered only if the updater helper is available. Without
                        // it the badge turns red and no button appears, but the launcher still
                        // counts as outdated.
                        if (_launcherSelfUpdateService.IsUpdaterHelperAvailable())
                        {
                            _availableLauncherUpdate = updateResult.Manifest;
                            UpdateLauncherButton.Visibility = Visibility.Visible;
                            RenderLauncherBadge(BadgeColor.Yellow);
                            _logService.Info("Launcher-Update verfügbar");
                        }
                        else
                        {
                            RenderLauncherBadge(BadgeColor.Red);
                            _logService.Error("Launcher-Update konnte nicht vorbereitet werden.");
                        }
                        _isLauncherUpToDate = false;
                        break;

                    case LauncherUpdateStatus.UpToDate:
                        RenderLauncherBadge(BadgeColor.Green);
                        _logService.Info("Launcher-Update geprüft: kein Update verfügbar");
                        _isLauncherUpToDate = true;
                        break;

                    case LauncherUpdateStatus.Unreachable:
                        RenderLauncherBadge(BadgeColor.Green);
                        _logService.Info("Launcher-Update nicht erreichbar.");
                        _isLauncherUpToDate = true;
                        break;

                    default:
                        RenderLauncherBadge(BadgeColor.Green);
                        _logService.Info("Launcher-Update konnte nicht geprüft werden.");
                        _isLauncherUpToDate = true;
                        break;
                }
            }
            catch
            {
                RenderLauncherBadge(BadgeColor.Green);
                _logService.Error("Launcher-Update konnte nicht geprüft werden.");
                _isLauncherUpToDate = true;
            }
            finally
            {
                // Runs for every branch, including the exception path, so readiness always sees
                // the new flag.
                RefreshLauncherState();
            }
        }

        /// <summary>
        /// Downloads and verifies the offered launcher update, hands the zip to the updater and
        /// shuts the application down; on any failure the window stays open with a red badge.
        /// </summary>
        private async void UpdateLauncherButton_Click(object sender, RoutedEventArgs e)
        {
            // Refused while a client install runs. RunClientInstallOrRepairAsync likewise refuses
            // while this update runs, and both use the same progress panel.
            if (_isUpdatingLauncher || _isInstallingClient || _availableLauncherUpdate == null)
                return;

            // Copied to a local so the rest of the method keeps using the manifest that was
            // offered at click time.
            var manifest = _availableLauncherUpdate;

            _isUpdatingLauncher = true;
            UpdateLauncherButton.IsEnabled = false;
            _logService.Info("Launcher-Update angeklickt");
            _logService.Info("Launcher-Update Download gestartet");

            ResetDownloadProgress();
            ClientDownloadProgressPanel.Visibility = Visibility.Visible;

            try
            {
                // Progress<T> captures the UI synchronization context when it is created here, so
                // RenderDownloadProgress runs on the UI thread for each report.
                var progress = new Progress<ClientDownloadProgress>(RenderDownloadProgress);
                var result = await _launcherSelfUpdateService.DownloadAndVerifyUpdateAsync(
                    manifest,
                    progress);

                if (!result.Success || string.IsNullOrWhiteSpace(result.ZipPath))
                {
                    _logService.Info("Launcher-Update fehlgeschlagen: " + result.StatusText);
                    RenderLauncherBadge(BadgeColor.Red);
                    return;
                }

                ClientDownloadProgressBar.Value = 100;
                ClientDownloadProgressText.Text = "Launcher wird neu gestartet...";
                // Short pause so the full bar and the restart text are visible before the updater
                // starts.
                await Task.Delay(800);

                if (!_launcherSelfUpdateService.TryLaunchUpdater(result.ZipPath, manifest))
                {
                    _logService.Info("Launcher-Update Neustart fehlgeschlagen");
                    RenderLauncherBadge(BadgeColor.Red);
                    return;
                }

                _logService.Info("Launcher wird für Update beendet");
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
                _logService.Error("Launcher-Update fehlgeschlagen");
                RenderLauncherBadge(BadgeColor.Red);
            }
            finally
            {
                // Restored on every path; on success the application has already been told to shut
                // down.
                ClientDownloadProgressPanel.Visibility = Visibility.Collapsed;
                _isUpdatingLauncher = false;
                UpdateLauncherButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Synchronous manifest and file check whose only job here is to color the manifest and
        /// files badges at startup.
        /// </summary>
        private void ApplyManifestStatus()
        {
            var fileCheck = _manifestService.CheckManifestAndFiles();
            RenderManifestAndFilesBadges(fileCheck);
        }

        /// <summary>
        /// Builds the list of account names and redraws everything that depends on the selection.
        /// Names come from config.SavedAccounts when it has any; only when it is empty are
        /// credential store names used, skipping blank ones.
        /// </summary>
        private void ApplyAccountState(LauncherConfig config)
        {
            var displayNames = new List<string>();
            if (config.SavedAccounts.Count > 0)
            {
                foreach (var saved in config.SavedAccounts)
                {
                    displayNames.Add(saved.DisplayName);
                }
            }
            else
            {
                foreach (var meta in _credentialService.LoadCredentialMetadataList())
                {
                    if (!string.IsNullOrWhiteSpace(meta.DisplayName))
                        displayNames.Add(meta.DisplayName);
                }
            }

            // The selected account drives the account badge and the launch state.
            if (_selectedAccountDisplayName == null && displayNames.Count > 0)
            {
                // Selects the first name only when nothing is selected yet; a selected name that
                // is no longer in the list stays selected.
                _selectedAccountDisplayName = displayNames[0];
            }

            // Rows are rebuilt after the selection is settled, because each row reads the
            // selection for its highlight.
            RebuildAccountListUi(displayNames);

            RefreshAccountBadgeAndStatusForSelection();
            RefreshLauncherState();
        }

        /// <summary>
        /// Recreates every row from scratch. A row click calls ApplyAccountState, which rebuilds
        /// the whole list again, so no row keeps state between redraws.
        /// </summary>
        private void RebuildAccountListUi(List<string> displayNames)
        {
            AccountListPanel.Children.Clear();

            // With no names, a single placeholder text is shown and no account row exists.
            if (displayNames.Count == 0)
            {
                AccountListPanel.Children.Add(new TextBlock
                {
                    Text = "Kein Account gespeichert",
                    Foreground = (Brush)FindResource("MutedTextBrush"),
                    FontSize = 14,
                    Margin = new Thickness(0, 4, 0, 4)
                });
                return;
            }

            foreach (var name in displayNames)
            {
                // Compared case-insensitively, which matches the comparer of the session sets.
                bool isSelected = string.Equals(name, _selectedAccountDisplayName, StringComparison.OrdinalIgnoreCase);
                bool sessionValidated = _validatedSessionDisplayNames.Contains(name);
                bool validationFailed = _sessionValidationFailedDisplayNames.Contains(name);
                // Rows that are not selected get a white border at alpha 51 of 255, about 20
                // percent opacity.
                var row = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 14, 8),
                    Margin = new Thickness(0, 0, 0, 6),
                    Cursor = Cursors.Hand,
                    Background = isSelected
                        ? (Brush)FindResource("FieldHighlightBrush")
                        : (Brush)FindResource("FieldBackgroundBrush"),
                    BorderBrush = isSelected
                        ? (Brush)FindResource("AccentBlueBrush")
                        : new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                    BorderThickness = new Thickness(1)
                };

                var rowGrid = new Grid();
                // Three columns: the portrait (auto width), name and status (star, taking the
                // remaining width) and the status dot (auto width).
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Auto) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Auto) });

                // Portrait
                var storedMeta = _credentialService.LoadCredentialMetadataList().FirstOrDefault(m =>
                    string.Equals(m.DisplayName, name, StringComparison.OrdinalIgnoreCase));
                // Type and role flags come from credential metadata first, then from the saved
                // config entry, then default to null or false. Ban and whitelist come only from
                // metadata and default to not banned and whitelisted.
                var storedEntry = _config.SavedAccounts.FirstOrDefault(a =>
                    string.Equals(a.DisplayName, name, StringComparison.OrdinalIgnoreCase));
                string? portraitKey = storedMeta?.PortraitKey;
                bool isBanned = storedMeta?.IsBanned ?? false;
                bool isWhitelisted = storedMeta?.IsWhitelisted ?? true;
                string? accountType = storedMeta?.AccountType ?? storedEntry?.AccountType;
                string? normalizedAccountType = NormalizeAccountType(accountType);
                // Premium is derived from the normalized type; a type outside the four recognized
                // values normalizes to null and gets no badge.
                bool isPremium = normalizedAccountType == "PREMIUM";
                bool isAdmin = storedMeta?.IsAdmin ?? storedEntry?.IsAdmin ?? false;
                bool isGm = storedMeta?.IsGm ?? storedEntry?.IsGm ?? false;
                bool isAccounting = storedMeta?.IsAccounting ?? storedEntry?.IsAccounting ?? false;

                var portraitBorder = new Border
                {
                    Width = 42,
                    Height = 42,
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(Color.FromArgb(68, 128, 192, 255)),
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ClipToBounds = true
                };
                var portraitImg = new Image
                {
                    Width = 42,
                    Height = 42,
                    Stretch = Stretch.UniformToFill
                };
                // A cached bitmap is set immediately. Otherwise a non-blank key is loaded in the
                // background; a blank key leaves only the tinted placeholder background.
                var cachedBitmap = _portraitService.GetCachedPortrait(portraitKey);
                if (cachedBitmap != null)
                {
                    portraitImg.Source = cachedBitmap;
                }
                else if (!string.IsNullOrWhiteSpace(portraitKey))
                {
                    // Load async off the main thread so the UI never hangs
                    string capturedKey = portraitKey;
                    // Each row's image element is captured so the background load fills this row's
                    // image. Dispatcher.Invoke is needed because WPF elements can only be changed
                    // on the thread that created them.
                    Image capturedImage = portraitImg;
                    _ = Task.Run(async () =>
                    {
                        var bitmap = await _portraitService.LoadPortraitAsync(capturedKey);
                        if (bitmap != null)
                            Dispatcher.Invoke(() => capturedImage.Source = bitmap);
                    });
                }
                portraitBorder.Child = portraitImg;
                Grid.SetColumn(portraitBorder, 0);
                rowGrid.Children.Add(portraitBorder);

                // Name column
                var nameCol = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                var nameRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var nameText = new TextBlock
                {
                    Text = name,
                    Foreground = isSelected ? Brushes.White : new SolidColorBrush(Color.FromArgb(217, 230, 240, 250)),
                    FontSize = 15,
                    FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                nameRow.Children.Add(nameText);
                // The badge is built only for a recognized type, so BuildAccountTypeBadge always
                // receives ALPHA, PREMIUM, ADMIN or GM here.
                if (!string.IsNullOrWhiteSpace(normalizedAccountType))
                {
                    var badge = BuildAccountTypeBadge(normalizedAccountType, isPremium, isAdmin, isGm, isAccounting);
                    badge.Margin = new Thickness(8, 1, 0, 0);
                    nameRow.Children.Add(badge);
                }

                nameCol.Children.Add(nameRow);

                string statusText;
                Brush statusBrush;
                Brush dotColor;
                // Status priority is banned, then not whitelisted, then valid session, then failed
                // validation, then login required. Example: a banned account with a valid session
                // still shows Gesperrt in red.
                if (isBanned)
                {
                    statusText = "Gesperrt";
                    statusBrush = (Brush)FindResource("StatusOfflineBrush");
                    dotColor = (Brush)FindResource("BadgeRedBrush");
                }
                else if (!isWhitelisted)
                {
                    statusText = "Nicht freigegeben";
                    statusBrush = (Brush)FindResource("MutedTextBrush");
                    dotColor = (Brush)FindResource("BadgeYellowBrush");
                }
                else if (sessionValidated)
                {
                    statusText = "Bereit";
                    statusBrush = (Brush)FindResource("StatusOnlineBrush");
                    dotColor = (Brush)FindResource("BadgeGreenBrush");
                }
                else if (validationFailed)
                {
                    statusText = "Fehler";
                    statusBrush = (Brush)FindResource("StatusOfflineBrush");
                    dotColor = (Brush)FindResource("BadgeRedBrush");
                }
                else
                {
                    statusText = "Login nötig";
                    statusBrush = (Brush)FindResource("MutedTextBrush");
                    dotColor = (Brush)FindResource("BadgeYellowBrush");
                }

                var statusLabel = new TextBlock
                {
                    Text = statusText,
                    Foreground = statusBrush,
                    FontSize = 11,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                nameCol.Children.Add(statusLabel);

                Grid.SetColumn(nameCol, 1);
                rowGrid.Children.Add(nameCol);

                var dot = new Ellipse { Width = 10, Height = 10, Fill = dotColor, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(dot, 2);
                rowGrid.Children.Add(dot);

                row.Child = rowGrid;

                // Clicking a row selects it and redraws the list, the badge and launch state
                // through ApplyAccountState.
                var capturedName = name;
                row.MouseLeftButtonDown += (_, _) =>
                {
                    _selectedAccountDisplayName = capturedName;
                    ApplyAccountState(_config);
                };
                // Hover colors change only rows that are not selected, so the selected highlight
                // stays; alpha 34 of 255 is about 13 percent white.
                row.MouseEnter += (_, _) =>
                {
                    if (!string.Equals(capturedName, _selectedAccountDisplayName, StringComparison.OrdinalIgnoreCase))
                        row.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                };
                row.MouseLeave += (_, _) =>
                {
                    if (!string.Equals(capturedName, _selectedAccountDisplayName, StringComparison.OrdinalIgnoreCase))
                        row.Background = (Brush)FindResource("FieldBackgroundBrush");
                };

                AccountListPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Role labels appear in the fixed order Admin, GM, Buchhaltung, Premium and are joined
        /// with slashes. Only when no role applies does the type itself appear, with ALPHA shown as
        /// Alpha. Example: admin plus premium gives Admin / Premium in gold; a GM type with no
        /// flags set gives GM in blue.
        /// </summary>
        private Border BuildAccountTypeBadge(string accountType, bool isPremium, bool isAdmin, bool isGm, bool isAccounting)
        {
            var labels = new List<string>();
            if (isAdmin) labels.Add("Admin");
            if (isGm) labels.Add("GM");
            if (isAccounting) labels.Add("Buchhaltung");
            if (isPremium) labels.Add("Premium");
            if (labels.Count == 0) labels.Add(accountType == "ALPHA" ? "Alpha" : accountType);

            string text = string.Join(" / ", labels);
            // Any role flag or premium switches the badge to the gold palette; otherwise the blue
            // palette is used.
            bool isGold = isPremium || isAdmin || isGm || isAccounting;
            var border = Color.FromArgb(153, 56, 213, 255);
            var top = Color.FromArgb(36, 56, 213, 255);
            var foreground = Color.FromRgb(139, 232, 255);
            if (isGold)
            {
                border = Color.FromArgb(170, 255, 165, 34);
                top = Color.FromArgb(40, 255, 165, 34);
                foreground = Color.FromRgb(255, 210, 122);
            }

            var badge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 2),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(border),
                Background = new SolidColorBrush(top)
            };

            var label = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(foreground),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold
            };
            badge.Child = label;

            return badge;
        }

        /// <summary>
        /// Trims and upper-cases the value, then keeps only ALPHA, PREMIUM, ADMIN or GM. Example: "
        /// premium " becomes PREMIUM; blank input or any other value returns null.
        /// </summary>
        private static string? NormalizeAccountType(string? accountType)
        {
            if (string.IsNullOrWhiteSpace(accountType))
                return null;
            string normalized = accountType.Trim().ToUpperInvariant();
            if (normalized == "ALPHA" || normalized == "PREMIUM" || normalized == "ADMIN" || normalized == "GM")
                return normalized;
            return null;
        }

        private void AddAccountButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Account hinzufügen geöffnet");
            // ShowDialog blocks until the dialog closes, so the redraw and revalidation that
            // follow see whatever the dialog stored through the shared services.
            var dialog = new AccountLoginWindow(_credentialService, _logService, _gatewayAuthService, _config, _launcherDeviceId)
            {
                Owner = this
            };
            dialog.ShowDialog();
            ApplyAccountState(_config);
            // Not awaited; it rebuilds both session sets and redraws again when it finishes.
            ApplyAccountSessionValidationAsync();
        }

        /// <summary>
        /// Collects every shared status field and asks the launch service whether a start is
        /// possible. The result sets the status text and the start button, and the launch call
        /// reuses it. Called after each change to server, launcher, client or account state.
        /// </summary>
        private void RefreshLauncherState()
        {
            // Missing metadata counts as not banned and as whitelisted.
            var meta = _selectedAccountDisplayName == null
                ? null
                : _credentialService.LoadCredentialMetadataList().FirstOrDefault(m => string.Equals(m.DisplayName, _selectedAccountDisplayName, StringComparison.OrdinalIgnoreCase));

            _gameLaunchReadiness = _gameLaunchService.CheckReadiness(
                _config,
                _isLauncherUpToDate,
                _isServerOnline,
                _clientFilesCheckResult,
                _isClientUpdateAvailable,
                IsSelectedAccountSessionValidated(),
                _manifestService,
                _clientStateService,
                isAccountBanned: meta?.IsBanned ?? false,
                isAccountWhitelisted: meta?.IsWhitelisted ?? true);
            GameLaunchStatusText.Text = _gameLaunchReadiness.StatusText;
            SpielStartenButton.IsEnabled = _gameLaunchReadiness.CanLaunch;
        }

        private async void SpielStartenButton_Click(object sender, RoutedEventArgs e)
        {
            // The session id is looked up again at click time rather than cached, so the latest
            // stored session for the selected name is used.
            var sessionEntry = _selectedAccountDisplayName == null
                ? null
                : _credentialService.LoadSessionEntriesForValidation()
                    .FirstOrDefault(entry => string.Equals(
                        entry.DisplayName,
                        _selectedAccountDisplayName,
                        StringComparison.OrdinalIgnoreCase));

            // Without a stored session only the text changes; the button is not disabled.
            if (string.IsNullOrWhiteSpace(sessionEntry?.SessionId))
            {
                GameLaunchStatusText.Text = "Login erforderlich.";
                return;
            }

            // Disabled while the gateway decides, so a second click cannot send the request again.
            SpielStartenButton.IsEnabled = false;
            GameLaunchStatusText.Text = "Start wird geprueft...";

            // The gateway must approve the launch first; only an approved request reaches
            // TryLaunch.
            var approval = await _gatewayAuthService.RequestLaunchAsync(
                _config,
                sessionEntry.SessionId,
                _launcherDeviceId);

            if (!approval.Success)
            {
                GameLaunchStatusText.Text = approval.StatusText;
                // After a denial the button returns to whatever readiness allows, rather than
                // simply being enabled.
                SpielStartenButton.IsEnabled = _gameLaunchReadiness.CanLaunch;
                return;
            }

            // Uses the readiness result stored by the last RefreshLauncherState, not a fresh
            // check.
            var attempt = _gameLaunchService.TryLaunch(
                _gameLaunchReadiness,
                _config,
                sessionEntry.SessionId,
                _launcherDeviceId,
                _logService);
            GameLaunchStatusText.Text = attempt.StatusText;
            if (attempt.Success)
            {
                StopStartupAudio();
                // After a successful start the button stays disabled until readiness is
                // recomputed, for example by the next server check on the 10-second timer.
                _gameProcess = attempt.GameProcess;
            }
            else
            {
                RefreshLauncherState();
            }
        }

        /// <summary>
        /// Opens the settings modally, and only a true dialog result saves. On save, the active
        /// server is written into ServerHost and ServerPort; then a requested repair takes
        /// precedence over a requested file check.
        /// </summary>
        private async void EinstellungenButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Einstellungen geöffnet");
            var dialog = new SettingsWindow(_config) { Owner = this };
            bool? applied = dialog.ShowDialog();
            if (applied == true)
            {
                // Must run before saving so the stored host and port follow any changed test
                // server values.
                ApplyActiveServerToConfig();
                _configService.Save(_config);
                _logService.Info("Einstellungen gespeichert");
                ShowSavedStatus();
                if (dialog.RepairRequested)
                {
                    _logService.Info("Reparatur aus Einstellungen angefordert");
                    // Awaited, so this handler stays in progress until the repair run finishes.
                    await RunClientInstallOrRepairAsync(ReparierenButton);
                }
                else if (dialog.FileCheckRequested)
                {
                    _logService.Info("Dateiprüfung aus Einstellungen angefordert");
                    await ApplyClientFilesVerificationAsync();
                }
            }
            else
            {
                _logService.Info("Einstellungen abgebrochen");
            }
        }

        /// <summary>
        /// Each call starts its own 3-second timer, which stops itself after its first tick, so the
        /// saved message disappears again without further action.
        /// </summary>
        private void ShowSavedStatus()
        {
            ReadyStatusText.Text = "Einstellungen gespeichert";
            ReadyStatusText.Visibility = Visibility.Visible;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                ReadyStatusText.Visibility = Visibility.Collapsed;
                ReadyStatusText.Text = string.Empty;
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Clicking the status text starts a check; the busy flag ignores the click while a check
        /// is already running.
        /// </summary>
        private void ServerStatusText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckServerStatusAsync();
        }

        /// <summary>
        /// Runs the synchronous manifest and file check, redraws both badges and launch readiness,
        /// then starts the async client file verification without awaiting it.
        /// </summary>
        private void DateienPruefenButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Dateien prüfen angeklickt");
            _logService.Info("Dateiprüfung gestartet");

            FileCheckResult fileCheck;
            try
            {
                fileCheck = _manifestService.CheckManifestAndFiles();
            }
            catch
            {
                _logService.Info("Dateiprüfung fehlgeschlagen");
                // A thrown check only turns the files badge red; readiness is not recomputed on
                // this path.
                SetBadge(FilesStatusBadge, BadgeColor.Red);
                return;
            }

            RenderManifestAndFilesBadges(fileCheck);
            if (fileCheck.IsReady)
            {
                _logService.Info("Dateiprüfung abgeschlossen");
            }
            else
            {
                _logService.Info($"Dateiprüfung fehlgeschlagen: fehlend={fileCheck.MissingFileCount}, ungültig={fileCheck.InvalidFileCount}");
            }
            RefreshLauncherState();
            ApplyClientFilesVerificationAsync(); // Client-Dateien separat prüfen
        }

        private async void ReparierenButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Reparieren angeklickt");
            await RunClientInstallOrRepairAsync(ReparierenButton);
        }

        private async void InstallClientButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Spiel installieren angeklickt");
            await RunClientInstallOrRepairAsync(InstallClientButton);
        }

        private async void UpdateClientButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Client-Update angeklickt");
            await RunClientInstallOrRepairAsync(UpdateClientButton);
        }

        /// <summary>
        /// Shared by the install, update and repair buttons and by the repair request from
        /// settings, which all call the same InstallOrUpdateAsync. Refused while another install or
        /// a launcher update runs.
        /// </summary>
        private async Task RunClientInstallOrRepairAsync(Button triggeringButton)
        {
            if (_isInstallingClient || _isUpdatingLauncher)
                return;

            _isInstallingClient = true;
            triggeringButton.IsEnabled = false;
            _logService.Info("Client-Download gestartet");

            // Reset so that only this run's outcome decides whether the client badge turns red.
            _clientDownloadFailed = false;
            ResetDownloadProgress();
            ClientDownloadProgressPanel.Visibility = Visibility.Visible;

            try
            {
                var progress = new Progress<ClientDownloadProgress>(RenderDownloadProgress);
                // A single call covers install, repair and update; its result carries success,
                // status text, the main executable path and the installed version.
                var result = await _clientInstallService.InstallOrUpdateAsync(progress);

                if (result.Success)
                {
                    _logService.Info("Client-Download abgeschlossen");
                    // Path and version are written only when they come back non-blank, so an empty
                    // value keeps the previous config entry.
                    if (!string.IsNullOrWhiteSpace(result.MainExecutablePath))
                        _config.GameExecutablePath = result.MainExecutablePath;
                    if (!string.IsNullOrWhiteSpace(result.InstalledVersion))
                        _config.ClientVersion = result.InstalledVersion;
                    _configService.Save(_config);
                    ClientDownloadProgressBar.Value = 100;
                    // Short pause so the full bar is visible before the finally block hides the
                    // panel.
                    await Task.Delay(600);
                }
                else
                {
                    _logService.Info("Client-Download fehlgeschlagen: " + result.StatusText);
                    _clientDownloadFailed = true;
                }
            }
            catch (Exception)
            {
                _logService.Error("Client-Download fehlgeschlagen");
                _clientDownloadFailed = true;
            }
            finally
            {
                ClientDownloadProgressPanel.Visibility = Visibility.Collapsed;
                _isInstallingClient = false;
                triggeringButton.IsEnabled = true;
                // The old file check predates this run, so it is cleared; the client shows as
                // unchecked until the re-verification below completes.
                _clientFilesCheckResult = null;
                ApplyClientState();
                ApplyClientFilesVerificationAsync(); // nach dem Lauf die echten Datei-Status nachziehen
            }
        }

        private void OpenClientFolderButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Client-Ordner öffnen angeklickt");
            try
            {
                // Shell-executing the folder path with the open verb lets the operating system
                // open it in its file browser; any exception is ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _clientInstallService.ClientInstallDirectory,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch
            {
            }
        }

        private void LogsButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Logs geöffnet");
            var dialog = new LogsWindow(_logService)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void LiveServerButton_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking the server that is already active does nothing, so no save and no check
            // happen.
            if (_config.SelectedServer == "live")
                return;

            _config.SelectedServer = "live";
            // Host and port are rewritten from the new selection before saving, so the status
            // check that follows targets the live server.
            ApplyActiveServerToConfig();
            _configService.Save(_config);
            RenderServerToggle();
            _logService.Info("Server gewechselt: Live");
            CheckServerStatusAsync();
        }

        private void TestServerButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (_config.SelectedServer == "test")
                return;

            _config.SelectedServer = "test";
            ApplyActiveServerToConfig();
            _configService.Save(_config);
            RenderServerToggle();
            _logService.Info("Server gewechselt: Test");

            // Without a test host no check is started. The offline state is drawn directly, which
            // also sets _isServerOnline to false.
            if (string.IsNullOrWhiteSpace(_config.TestServerHost))
            {
                RenderServerStatus(ServerStatusResult.Offline);
                RenderServerBadge(ServerStatus.Offline);
                ServerStatusText.Text = "TESTSERVER NICHT KONFIGURIERT";
                ServerStatusText.Foreground = (Brush)FindResource("StatusOfflineBrush");
                OnlinePlayersText.Text = "Online Spieler: —";
                _logService.Info("Testserver: keine Verbindungsdaten hinterlegt");
                return;
            }

            CheckServerStatusAsync();
        }

        /// <summary>
        /// Copies the effective target into ServerHost and ServerPort: the test values when test is
        /// selected and a test host is set, otherwise the fixed live host and port 7777. Example:
        /// test selected with a blank test host still writes the live target.
        /// </summary>
        private void ApplyActiveServerToConfig()
        {
            if (_config.SelectedServer == "test" && !string.IsNullOrWhiteSpace(_config.TestServerHost))
            {
                _config.ServerHost = _config.TestServerHost;
                _config.ServerPort = _config.TestServerPort;
            }
            else
            {
                _config.ServerHost = "play.game-portal.example";
                _config.ServerPort = 7777;
            }
        }

        private void RenderServerToggle()
        {
            var activeBrush = (Brush)FindResource("AccentBlueBrush");
            var activeBorder = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
            var inactiveText = (Brush)FindResource("MutedTextBrush");
            var greenDot = (Brush)FindResource("BadgeGreenBrush");
            var grayDot = (Brush)FindResource("BadgeGrayBrush");

            // Any SelectedServer value other than live renders the test side as active.
            bool isLive = _config.SelectedServer == "live";

            LiveServerButton.Background = isLive ? activeBrush : Brushes.Transparent;
            LiveServerButton.BorderBrush = isLive ? activeBrush : activeBorder;
            LiveServerText.Foreground = isLive ? Brushes.White : inactiveText;
            LiveServerDot.Fill = isLive ? greenDot : grayDot;

            TestServerButton.Background = isLive ? Brushes.Transparent : activeBrush;
            TestServerButton.BorderBrush = isLive ? activeBorder : activeBrush;
            TestServerText.Foreground = isLive ? inactiveText : Brushes.White;
            TestServerDot.Fill = isLive ? grayDot : greenDot;
        }

        private void WebseiteButton_Click(object sender, RoutedEventArgs e)
        {
            _logService.Info("Webseite geöffnet");
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://game-portal.example",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left mouse button is held down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs the base handling first, then ends the game process if this launcher started one
        /// and it is still running; a failed kill is ignored.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_gameProcess != null && !_gameProcess.HasExited)
            {
                try { _gameProcess.Kill(); } catch { }
            }
        }

        // ===== Startup audio (MediaPlayer, no blocking SoundPlayer) =====

        private MediaPlayer? _startupMusicPlayer;
        /// <summary>
        /// Kept in fields so StopStartupAudio can stop both players when the game starts.
        /// </summary>
        private MediaPlayer? _startupVoicePlayer;
        private const double StartupMusicVolume = 0.25;
        private const double StartupVoiceVolume = 0.9;

        private void PlayStartupAudio()
        {
            // With sound muted no players are created, so both fields stay null and stopping them
            // later does nothing.
            if (_config.MuteStartupSound)
                return;

            _startupMusicPlayer = TryCreateStartupPlayer("LauncherMusic.wav", StartupMusicVolume, loop: true);
            _startupVoicePlayer = TryCreateStartupPlayer("LauncherVoice.mp3", StartupVoiceVolume);
        }

        private static MediaPlayer? TryCreateStartupPlayer(string fileName, double volume, bool loop = false)
        {
            try
            {
                // Audio files are read from the Assets folder under the application base
                // directory. A missing file returns null, and the other sound still plays.
                string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
                if (!File.Exists(path))
                    return null;

                var player = new MediaPlayer
                {
                    Volume = volume
                };

                // Looping works by moving back to position zero and playing again each time the
                // media ends.
                if (loop)
                {
                    player.MediaEnded += (s, _) =>
                    {
                        if (s is MediaPlayer mp) { mp.Position = TimeSpan.Zero; mp.Play(); }
                    };
                }

                // MediaPlayer opens media asynchronously, so playback starts in the MediaOpened
                // handler rather than right after Open.
                player.Open(new Uri(path));
                player.MediaOpened += (_, _) => player.Play();

                return player;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clears the fields after stopping, so a second call finds nothing to stop.
        /// </summary>
        private void StopStartupAudio()
        {
            StopStartupPlayer(_startupMusicPlayer);
            StopStartupPlayer(_startupVoicePlayer);
            _startupMusicPlayer = null;
            _startupVoicePlayer = null;
        }

        /// <summary>
        /// A null player is skipped, and errors from Stop or Close are swallowed, so stopping audio
        /// never throws into the launch flow.
        /// </summary>
        private static void StopStartupPlayer(MediaPlayer? player)
        {
            if (player == null)
                return;
            try { player.Stop(); player.Close(); } catch { }
        }

        // ===== Client install/repair download progress =====

        private void RenderDownloadProgress(ClientDownloadProgress p)
        {
            // Called through Progress<T> on the UI thread for each report from the download.
            ClientDownloadProgressBar.Value = p.PercentComplete;
            // Shows the current file name when there is one, otherwise the reported status text.
            ClientDownloadFileText.Text = string.IsNullOrEmpty(p.CurrentFileName)
                ? p.StatusText
                : p.CurrentFileName;
            ClientDownloadPercentText.Text = $"{p.PercentComplete}%";

            if (p.TotalBytes > 0)
            {
                // Bytes are divided by 1024*1024. Example: 52,428,800 of 104,857,600 bytes shows
                // 50.0 MB / 100.0 MB; a total of 0 leaves the text empty.
                double mbDown = p.BytesDownloaded / (1024.0 * 1024.0);
                double mbTotal = p.TotalBytes / (1024.0 * 1024.0);
                ClientDownloadSizeText.Text = $"Download: {mbDown:F1} MB / {mbTotal:F1} MB";
            }
            else
            {
                ClientDownloadSizeText.Text = "";
            }

            if (p.SpeedBytesPerSecond > 0)
            {
                // Speed uses the same conversion, so 3,145,728 bytes per second shows 3.0 MB/s; a
                // speed of zero hides the text.
                double mbSec = p.SpeedBytesPerSecond / (1024.0 * 1024.0);
                ClientDownloadSpeedText.Text = $"Geschwindigkeit: {mbSec:F1} MB/s";
            }
            else
            {
                ClientDownloadSpeedText.Text = "";
            }
        }

        /// <summary>
        /// Clears every field before a run so values from an earlier download are not shown.
        /// </summary>
        private void ResetDownloadProgress()
        {
            ClientDownloadProgressBar.Value = 0;
            ClientDownloadFileText.Text = "";
            ClientDownloadPercentText.Text = "";
            ClientDownloadSizeText.Text = "";
            ClientDownloadSpeedText.Text = "";
            ClientDownloadProgressText.Text = "";
        }

        // ===== Particle System =====

        private void StartParticleSystem()
        {
            // Spawn a particle every 300ms
            var spawnTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // A new particle is added every 300 ms for as long as the window lives. Each removes
            // itself when its rise ends, so with rise times of at most 22 s roughly 74 are on
            // screen at once.
            spawnTimer.Tick += (_, _) => SpawnParticle();
            spawnTimer.Start();

            // Pre-populate some particles
            for (int i = 0; i < 20; i++)
                SpawnParticle(randomizeStart: true);
        }

        /// <summary>
        /// Creates one rising dot. Regular particles start 10 px below the bottom edge; the initial
        /// ones start at a random height so the canvas is filled at once.
        /// </summary>
        private void SpawnParticle(bool randomizeStart = false)
        {
            double w = ParticleCanvas.ActualWidth;
            double h = ParticleCanvas.ActualHeight;
            if (w < 1 || h < 1) return; // not yet laid out

            // Size is 1 to 3.5 px, base opacity 0.15 to 0.55 and rise time 10 to 22 seconds.
            double size = _particleRng.NextDouble() * 2.5 + 1;
            double opacity = _particleRng.NextDouble() * 0.4 + 0.15;
            double duration = _particleRng.NextDouble() * 12 + 10;
            double startX = _particleRng.NextDouble() * w;
            // Particles with a random start height cover a shorter distance in the same rise time,
            // so they move more slowly.
            double startY = randomizeStart ? _particleRng.NextDouble() * h : h + 10;

            // The base opacity goes into the alpha channel, so 0.35 gives (byte)(0.35*255) = 89.
            // Red 100 to 179 and green 180 to 229 with full blue give light blue tones, and
            // turning off hit testing lets clicks pass through to the controls beneath.
            var dot = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb(
                    (byte)(opacity * 255),
                    (byte)_particleRng.Next(100, 180),
                    (byte)_particleRng.Next(180, 230),
                    255)),
                IsHitTestVisible = false
            };

            Canvas.SetLeft(dot, startX);
            Canvas.SetTop(dot, startY);
            ParticleCanvas.Children.Add(dot);

            // Animate float up
            var flyUp = new DoubleAnimation
            {
                From = startY,
                To = -10,
                Duration = TimeSpan.FromSeconds(duration)
            };

            // Fade out near top
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                BeginTime = TimeSpan.FromSeconds(duration * 0.7),
                Duration = TimeSpan.FromSeconds(duration * 0.3)
            };

            // Removing the dot when its rise completes stops the canvas from growing. The fade
            // covers the last 30 percent of the rise: for 20 s it starts at 14 s and lasts 6 s.
            flyUp.Completed += (_, _) => ParticleCanvas.Children.Remove(dot);

            dot.BeginAnimation(Canvas.TopProperty, flyUp);
            dot.BeginAnimation(OpacityProperty, fadeOut);
        }

        // ===== Startup Animations =====

        private void PlayStartupAnimations()
        {
            // Stagger the panels sliding in
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            // Delay, then slide logo up/in
            AnimateElement(LogoPanel, LogoTranslate, delay: 0, translateY: -20, ease: ease);

            // Account panel slides in from right
            AnimateElement(AccountPanel, AccountPanelTranslate, delay: 0.3, translateX: 30, ease: ease);

            // News panel slides up from bottom
            AnimateElement(NewsGrid, NewsGridTranslate, delay: 0.6, translateY: 25, ease: ease);
        }

        /// <summary>
        /// Fades an element in over 0.7 s after the delay and slides its transform from the given
        /// offset back to 0; an offset of 0 skips that axis. PlayStartupAnimations uses it to
        /// stagger the logo, account and news panels at 0, 0.3 and 0.6 s.
        /// </summary>
        private static void AnimateElement(UIElement element, TranslateTransform transform,
            double delay, double translateX = 0, double translateY = 0,
            IEasingFunction? ease = null)
        {
            var duration = TimeSpan.FromSeconds(0.7);
            var begin = TimeSpan.FromSeconds(delay);

            // Fade in
            var fadeIn = new DoubleAnimation
            {
                From = 0, To = 1,
                Duration = duration,
                BeginTime = begin,
                EasingFunction = ease
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            if (translateY != 0)
            {
                var slideY = new DoubleAnimation
                {
                    From = translateY, To = 0,
                    Duration = duration,
                    BeginTime = begin,
                    EasingFunction = ease
                };
                transform.BeginAnimation(TranslateTransform.YProperty, slideY);
            }

            if (translateX != 0)
            {
                var slideX = new DoubleAnimation
                {
                    From = translateX, To = 0,
                    Duration = duration,
                    BeginTime = begin,
                    EasingFunction = ease
                };
                transform.BeginAnimation(TranslateTransform.XProperty, slideX);
            }
        }
    }
}
