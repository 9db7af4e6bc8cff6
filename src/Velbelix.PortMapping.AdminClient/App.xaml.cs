/*
 * Creates the main window at startup, giving it an API client built from loaded settings, plus the
 * credential and settings stores.
 */
namespace Velbelix.PortMapping.AdminClient;

public partial class App
{
    private void OnStartup(object sender, System.Windows.StartupEventArgs e)
    {
        var settingsStore = new ClientSettingsStore();
        new MainWindow(new MappingApiClient(settingsStore.Load()), new SecureCredentialStore(), new LoginCredentialStore(), new ApplicationLauncher(), settingsStore).Show();
    }
}
