using System.Windows;
using Microsoft.Win32;
using Velbelix.RemoteDsk.UI;

namespace Velbelix.PortMapping.AdminClient;

public partial class ClientSettingsWindow : Window
{
    public ClientOptions? Result { get; private set; }

    public ClientSettingsWindow(ClientOptions options)
    {
        InitializeComponent();
        ServerAddressBox.Text = options.ServerAddress;
        ApiPortBox.Text = options.ApiPort.ToString();
        RelayPortBox.Text = options.RelayPort.ToString();
        ApplicationKeyBox.Text = options.ApplicationKey;
        RecordingFolderBox.Text = options.RecordingFolder;
        WpfLocalization.Attach(this);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = RecordingFolderBox.Text };
        if (dialog.ShowDialog(this) == true)
            RecordingFolderBox.Text = dialog.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParsePort(ApiPortBox.Text, out var apiPort) || !TryParsePort(RelayPortBox.Text, out var relayPort))
        {
            ValidationError.Text = "Порт должен быть числом от 1 до 65535";
            return;
        }
        Result = new ClientOptions(ServerAddressBox.Text.Trim(), apiPort, relayPort, ApplicationKeyBox.Text.Trim(), RecordingFolderBox.Text.Trim());
        DialogResult = true;
    }

    private static bool TryParsePort(string text, out int port)
        => int.TryParse(text.Trim(), out port) && port is >= 1 and <= 65535;
}
