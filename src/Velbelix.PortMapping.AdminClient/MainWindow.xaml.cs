/*
 * Runs the admin window. A login, or a restored access token, leads to a directory of machines and
 * their mappings that the user can filter and select. Activating a mapping asks the API for a
 * tunnel session and polls it until it is Active. It then opens a LocalTunnelEndpoint whose port
 * the launcher connects to. _activeSessionId, _activeMappingId and _localEndpoint together
 * describe the one tunnel this window tracks, and UpdateActions uses them to decide which buttons
 * show. Stop and logout tear this state down, and saving settings clears the stored token and
 * returns to login.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Velbelix.PortMapping.Shared;
using Velbelix.RemoteDsk.UI;

namespace Velbelix.PortMapping.AdminClient;

public partial class MainWindow : Window
{
    private readonly MappingApiClient _api;
    private readonly SecureCredentialStore _credentials;
    private readonly LoginCredentialStore _loginCredentials;
    private readonly ApplicationLauncher _launcher;
    private readonly ClientSettingsStore _settingsStore;
    private readonly ObservableCollection<MachineItem> _machines = new();
    /// <summary>
    /// Holds the last directory fetched, and ApplyFilter and Machine_SelectionChanged do nothing
    /// with it while it is null.
    /// </summary>
    private DirectoryResponse? _directory;
    /// <summary>
    /// Set on activation and cleared by Stop_Click. UpdateActions compares _activeMappingId with
    /// the selected row, so Connect and Stop apply only to the tracked mapping.
    /// </summary>
    private Guid? _activeSessionId;
    private Guid? _activeMappingId;
    private LocalTunnelEndpoint? _localEndpoint;

    public MainWindow(MappingApiClient api, SecureCredentialStore credentials,
        LoginCredentialStore loginCredentials, ApplicationLauncher launcher, ClientSettingsStore settingsStore)
    {
        _api = api;
        _credentials = credentials;
        _loginCredentials = loginCredentials;
        _launcher = launcher;
        _settingsStore = settingsStore;
        InitializeComponent();
        MachinesList.ItemsSource = _machines;
        // Restoring runs on Loaded, after InitializeComponent, so the named controls already
        // exist.
        Loaded += RestoreSessionAsync;
        MappingsGrid.SelectionChanged += (_, _) => UpdateActions();
        WpfLocalization.Attach(this);
    }

    /// <summary>
    /// A saved username and password only prefill the form. A non-blank saved token skips the login
    /// step, and ShowDirectoryAsync falls back to the login view if loading fails.
    /// </summary>
    private async void RestoreSessionAsync(object sender, RoutedEventArgs e)
    {
        var saved = _loginCredentials.Load();
        if (saved is not null)
        {
            UserNameBox.Text = saved.UserName;
            PasswordBox.Password = saved.Password;
            RememberPasswordBox.IsChecked = true;
        }
        var savedToken = _credentials.Load();
        if (string.IsNullOrWhiteSpace(savedToken)) return;
        _api.SetAccessToken(savedToken);
        await ShowDirectoryAsync();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginError.Text = "";
        LoginButton.IsEnabled = false;
        try
        {
            var login = await _api.LoginAsync(UserNameBox.Text, PasswordBox.Password, Environment.MachineName);
            // The checkbox decides whether the login is saved or any earlier saved one is cleared.
            // The access token is saved either way.
            if (RememberPasswordBox.IsChecked == true)
                _loginCredentials.Save(new SavedLogin(UserNameBox.Text, PasswordBox.Password));
            else
                _loginCredentials.Clear();
            _credentials.Save(login.AccessToken);
            _api.SetAccessToken(login.AccessToken);
            await ShowDirectoryAsync();
        }
        catch (Exception ex) { LoginError.Text = "Не удалось войти: " + ex.Message; }
        finally { LoginButton.IsEnabled = true; }
    }

    /// <summary>
    /// Views switch before loading, so an error from LoadDirectoryAsync, such as a rejected saved
    /// token, flips back to login and shows its message.
    /// </summary>
    private async Task ShowDirectoryAsync()
    {
        try
        {
            LoginView.Visibility = Visibility.Collapsed;
            DirectoryView.Visibility = Visibility.Visible;
            await LoadDirectoryAsync();
        }
        catch (Exception ex)
        {
            DirectoryView.Visibility = Visibility.Collapsed;
            LoginView.Visibility = Visibility.Visible;
            LoginError.Text = "Сессия недоступна: " + ex.Message;
        }
    }

    private async Task LoadDirectoryAsync()
    {
        _directory = await _api.GetDirectoryAsync();
        ApplyFilter();
        ActionStatus.Text = $"Обновлено {DateTime.Now:t}";
    }

    /// <summary>
    /// Rebuilds the list on each call from new MachineItem wrappers. An empty query keeps every
    /// machine; otherwise a machine is kept if its display name or host name contains the query,
    /// ignoring case.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchBox.Text.Trim();
        // Read before Clear, because clearing the bound collection drops the selection. The id is
        // then used to reselect, and if that machine was filtered out the selection becomes null.
        var selected = (MachinesList.SelectedItem as MachineItem)?.Id;
        _machines.Clear();
        if (_directory is null) return;
        foreach (var machine in _directory.Machines.Where(m =>
            query.Length == 0 || m.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            m.HostName.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            _machines.Add(new MachineItem(machine));
        MachinesList.SelectedItem = _machines.FirstOrDefault(m => m.Id == selected);
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void Machine_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = MachinesList.SelectedItem as MachineItem;
        EmptySelection.Visibility = selected is null ? Visibility.Visible : Visibility.Collapsed;
        MachineDetails.Visibility = selected is null ? Visibility.Collapsed : Visibility.Visible;
        if (selected is null || _directory is null) return;
        MachineName.Text = selected.DisplayName;
        MachineStatus.Text = selected.Online ? "В сети · " + selected.HostName : "Не в сети · " + selected.HostName;
        MappingsGrid.ItemsSource = _directory.Mappings.Where(m => m.MachineId == selected.Id).Select(m => new MappingItem(m)).ToList();
        // Selects the first mapping, or -1 when the machine has none, so the buttons reflect a row
        // straight away.
        MappingsGrid.SelectedIndex = MappingsGrid.Items.Count > 0 ? 0 : -1;
        UpdateActions();
    }

    /// <summary>
    /// Example: the selected mapping is Active, its Id equals _activeMappingId and an endpoint
    /// exists, so Connect replaces Activate. Activate is enabled only for an online machine whose
    /// mapping is Stopped or Error and whose mode is not Disabled.
    /// </summary>
    private void UpdateActions()
    {
        var machine = MachinesList.SelectedItem as MachineItem;
        var mapping = MappingsGrid.SelectedItem as MappingItem;
        var isReady = mapping is not null && mapping.State == TunnelState.Active && _localEndpoint is not null &&
            mapping.Id == _activeMappingId;
        ActivateButton.IsEnabled = machine?.Online == true && mapping?.Mode != MappingMode.Disabled &&
            mapping?.State is TunnelState.Stopped or TunnelState.Error;
        ActivateButton.Visibility = isReady ? Visibility.Collapsed : Visibility.Visible;
        ConnectButton.Visibility = isReady ? Visibility.Visible : Visibility.Collapsed;
        // With no row selected the State pattern fails, so Stop stays hidden even when both ids
        // are null.
        StopButton.Visibility = mapping?.Id == _activeMappingId && mapping?.State is TunnelState.StartRequested or TunnelState.Starting or
            TunnelState.AgentReady or TunnelState.ClientReady or TunnelState.Active ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (MachinesList.SelectedItem is not MachineItem machine || MappingsGrid.SelectedItem is not MappingItem mapping) return;
        ActivateButton.IsEnabled = false;
        ActionStatus.Text = "Запуск туннеля…";
        try
        {
            var response = await _api.CreateTunnelAsync(machine.Id, mapping.Id);
            // The session is recorded before polling, so Stop can still reach it if polling throws
            // or times out.
            _activeSessionId = response.SessionId;
            _activeMappingId = mapping.Id;
            await PollUntilReadyAsync(response.SessionId, mapping);
        }
        catch (Exception ex) { ActionStatus.Text = "Ошибка: " + ex.Message; }
        finally { UpdateActions(); }
    }

    /// <summary>
    /// Polls every 750 ms for up to 25 s. One token covers both the status request and the delay,
    /// so a timeout during the delay throws and Activate_Click reports it.
    /// </summary>
    private async Task PollUntilReadyAsync(Guid sessionId, MappingItem mapping)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        while (!timeout.IsCancellationRequested)
        {
            var status = await _api.GetTunnelStatusAsync(sessionId, timeout.Token);
            // The grid row's object is changed in place, and Items.Refresh makes the grid re-read
            // it.
            mapping.State = status.State;
            MappingsGrid.Items.Refresh();
            ActionStatus.Text = status.Message ?? $"Туннель: {status.State}";
            if (status.State == TunnelState.Active)
            {
                // Any earlier listener is disposed first, so only one is kept. Settings are
                // reloaded so the relay host and port reflect the latest save.
                _localEndpoint?.Dispose();
                _localEndpoint = LocalTunnelEndpoint.Start(_settingsStore.Load(), sessionId);
                ActionStatus.Text = $"Готово: 127.0.0.1:{_localEndpoint.Port}";
                return;
            }
            // These states end polling without an error. The state stays on the row, so Stopped or
            // Error lets Activate be enabled again.
            if (status.State is TunnelState.Stopped or TunnelState.Error or TunnelState.Expired) return;
            await Task.Delay(750, timeout.Token);
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (MappingsGrid.SelectedItem is MappingItem mapping && _localEndpoint is not null)
            _launcher.Launch(mapping.ApplicationType, _localEndpoint.Port);
    }

    private void Record_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show("Видеозапись пока недоступна: медиаканал удалённого экрана ещё не реализован. " +
            "Папка хранения задаётся в настройках.", "VELBELIX REMOTE DSK — запись", MessageBoxButton.OK, MessageBoxImage.Information);

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Only the tracked session can be stopped. The local state below is cleared even when the
        // API call fails.
        if (_activeSessionId is not { } sessionId) return;
        try { await _api.StopTunnelAsync(sessionId); ActionStatus.Text = "Туннель остановлен"; }
        catch (Exception ex) { ActionStatus.Text = "Ошибка остановки: " + ex.Message; }
        _activeSessionId = null;
        _activeMappingId = null;
        _localEndpoint?.Dispose();
        _localEndpoint = null;
        // Stop is only visible when the selected row is the tracked mapping, so that row is the
        // one marked Stopped.
        if (MappingsGrid.SelectedItem is MappingItem mapping) mapping.State = TunnelState.Stopped;
        MappingsGrid.Items.Refresh();
        UpdateActions();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadDirectoryAsync(); }
        catch (Exception ex) { ActionStatus.Text = ex.Message; }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ClientSettingsWindow(_settingsStore.Load()) { Owner = this };
        // Cancelling, or a null Result, leaves everything unchanged. Saving applies the new
        // options to the API client and clears the stored token, so the next launch will not
        // restore the old session.
        if (dialog.ShowDialog() != true || dialog.Result is null) return;
        _settingsStore.Save(dialog.Result);
        _api.ApplyOptions(dialog.Result);
        _credentials.Clear();
        LoginError.Text = "Настройки сохранены. Выполните вход на новом сервере.";
        DirectoryView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closes any local listener, clears both the stored and the in-client token, and empties the
    /// machine list. The saved username and password are kept, so the form stays prefilled.
    /// </summary>
    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        _localEndpoint?.Dispose();
        _localEndpoint = null;
        _credentials.Clear();
        _api.SetAccessToken(null);
        _machines.Clear();
        DirectoryView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
    }
}

/// <summary>
/// A read-only view over a MachineSummary that adds a status label and brush for the list. Each
/// property reads the source on every access.
/// </summary>
public sealed class MachineItem(MachineSummary source)
{
    public Guid Id => source.Id;
    public string DisplayName => source.DisplayName;
    public string HostName => source.HostName;
    public bool Online => source.Online;
    public string OnlineLabel => Online ? "● В сети" : "○ Не в сети";
    public System.Windows.Media.Brush OnlineBrush => Online ?
        System.Windows.Media.Brushes.SpringGreen : System.Windows.Media.Brushes.SlateGray;
}
