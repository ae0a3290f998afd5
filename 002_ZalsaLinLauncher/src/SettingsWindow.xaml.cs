/*
 * Backs the settings dialog. The constructor copies a subset of the caller's LauncherConfig into
 * text boxes and check boxes. Save, file check and repair all write them back into that same
 * object through TryApplyToConfig, and only then close with DialogResult true. File check and
 * repair each also set only their own flag, which the caller reads after the dialog closes. Cancel
 * closes with false and writes nothing.
 */
using System.Windows;
using System.Windows.Input;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher;

public partial class SettingsWindow : Window
{
	/// <summary>
	/// This is the caller's own instance, not a copy, so a successful apply changes it in place.
	/// </summary>
	private readonly LauncherConfig _config;

	public bool RepairRequested { get; private set; }

	public bool FileCheckRequested { get; private set; }

	public SettingsWindow(LauncherConfig config)
	{
		// Must run first, because the named controls used below exist only after it.
		InitializeComponent();
		_config = config;
		DisplayModeTextBox.Text = config.DisplayMode;
		ResolutionWidthTextBox.Text = config.ResolutionWidth.ToString();
		ResolutionHeightTextBox.Text = config.ResolutionHeight.ToString();
		FpsLimitTextBox.Text = config.FpsLimit.ToString();
		MonitorIndexTextBox.Text = config.MonitorIndex.ToString();
		UiScaleTextBox.Text = config.UiScale.ToString();
		GraphicsQualityTextBox.Text = config.GraphicsQuality;
		ShadowQualityTextBox.Text = config.ShadowQuality;
		EffectsQualityTextBox.Text = config.EffectsQuality;
		ParticleQualityTextBox.Text = config.ParticleQuality;
		// IsChecked is a nullable bool. Reading it back below with == true turns null into false.
		VsyncCheckBox.IsChecked = config.VsyncEnabled;
		MasterVolumeTextBox.Text = config.MasterVolume.ToString();
		MusicVolumeTextBox.Text = config.MusicVolume.ToString();
		SfxVolumeTextBox.Text = config.SfxVolume.ToString();
		UiVolumeTextBox.Text = config.UiVolume.ToString();
		MuteStartupSoundCheckBox.IsChecked = config.MuteStartupSound;
		TestServerHostTextBox.Text = config.TestServerHost;
		TestServerPortTextBox.Text = config.TestServerPort.ToString();
		CheckUpdatesOnStartCheckBox.IsChecked = config.CheckUpdatesOnStart;
	}

	/// <summary>
	/// Every number is parsed before anything is written, so one bad field leaves the whole config
	/// unchanged and the window open.
	/// </summary>
	private bool TryApplyToConfig()
	{
		// Uses int.TryParse with its default rules, so " 60 " and "-5" are accepted, while "",
		// "60.5" and "1e3" fail. The || chain stops at the first failure, so one bad field skips
		// parsing the ones after it.
		if (!int.TryParse(ResolutionWidthTextBox.Text, out var resolutionWidth)
			|| !int.TryParse(ResolutionHeightTextBox.Text, out var resolutionHeight)
			|| !int.TryParse(FpsLimitTextBox.Text, out var fpsLimit)
			|| !int.TryParse(MonitorIndexTextBox.Text, out var monitorIndex)
			|| !int.TryParse(UiScaleTextBox.Text, out var uiScale)
			|| !int.TryParse(MasterVolumeTextBox.Text, out var masterVolume)
			|| !int.TryParse(MusicVolumeTextBox.Text, out var musicVolume)
			|| !int.TryParse(SfxVolumeTextBox.Text, out var sfxVolume)
			|| !int.TryParse(UiVolumeTextBox.Text, out var uiVolume)
			|| !int.TryParse(TestServerPortTextBox.Text, out var testServerPort))
		{
			StatusText.Text = "Bitte in Zahlenfeldern nur ganze Zahlen eingeben.";
			return false;
		}

		// Text fields are only trimmed, not checked, so an empty or blank box is stored as an
		// empty string.
		_config.DisplayMode = DisplayModeTextBox.Text.Trim();
		_config.ResolutionWidth = resolutionWidth;
		_config.ResolutionHeight = resolutionHeight;
		_config.FpsLimit = fpsLimit;
		_config.MonitorIndex = monitorIndex;
		_config.UiScale = uiScale;
		_config.GraphicsQuality = GraphicsQualityTextBox.Text.Trim();
		_config.ShadowQuality = ShadowQualityTextBox.Text.Trim();
		_config.EffectsQuality = EffectsQualityTextBox.Text.Trim();
		_config.ParticleQuality = ParticleQualityTextBox.Text.Trim();
		_config.VsyncEnabled = VsyncCheckBox.IsChecked == true;
		_config.MasterVolume = masterVolume;
		_config.MusicVolume = musicVolume;
		_config.SfxVolume = sfxVolume;
		_config.UiVolume = uiVolume;
		_config.MuteStartupSound = MuteStartupSoundCheckBox.IsChecked == true;
		_config.TestServerHost = TestServerHostTextBox.Text.Trim();
		_config.TestServerPort = testServerPort;
		_config.CheckUpdatesOnStart = CheckUpdatesOnStartCheckBox.IsChecked == true;
		return true;
	}

	private void SaveButton_Click(object sender, RoutedEventArgs e)
	{
		// On a parse failure the dialog stays open and shows the message in StatusText.
		if (TryApplyToConfig())
			DialogResult = true;
	}

	private void FileCheckButton_Click(object sender, RoutedEventArgs e)
	{
		if (!TryApplyToConfig())
			return;
		// The flag is set before DialogResult, which closes the dialog, so it is in place when the
		// caller inspects it.
		FileCheckRequested = true;
		DialogResult = true;
	}

	private void RepairButton_Click(object sender, RoutedEventArgs e)
	{
		if (!TryApplyToConfig())
			return;
		RepairRequested = true;
		DialogResult = true;
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		// Closes without touching _config, so all edits made in the boxes are discarded.
		DialogResult = false;
	}

	private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// DragMove throws unless the left button is down, hence the pressed check.
		if (e.ButtonState == MouseButtonState.Pressed)
		{
			DragMove();
		}
	}
}
