/*
 * Starts a local client program aimed at a loopback port, picking the executable and its arguments
 * from the mapping's application type.
 */
using System.Diagnostics;
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.AdminClient;

public sealed class ApplicationLauncher
{
    public void Launch(MappingApplicationType type, int localPort)
    {
        var target = $"127.0.0.1:{localPort}";
        var (fileName, arguments) = type switch
        {
            MappingApplicationType.Rdp => ("mstsc.exe", "/v:" + target),
            MappingApplicationType.Ssh => ("ssh.exe", $"127.0.0.1 -p {localPort}"),
            MappingApplicationType.Http => ("cmd.exe", $"/c start http://{target}"),
            MappingApplicationType.Https => ("cmd.exe", $"/c start https://{target}"),
            _ => throw new NotSupportedException($"Автозапуск для {type} ещё не настроен"),
        };
        Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true });
    }
}
