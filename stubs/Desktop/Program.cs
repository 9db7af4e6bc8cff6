// Stand-in for the desktop approval/screen UI, which runs in the user's desktop session and is not part of this code base.
//   save-settings PATH PASSWORD FEATURES  saves the machine settings as the "Постоянный доступ" panel's save button would
//   approve | deny                        serves the approval pipe, answers each prompt, and shares a generated screen
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velbelix.PortMapping.Agent;
using Velbelix.PortMapping.Shared;

if (args is ["save-settings", var path, var password, var features])
{
    var salt = RandomNumberGenerator.GetBytes(16);
    var allowed = Enum.Parse<RemoteCapability>(features);
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    File.WriteAllText(path, JsonSerializer.Serialize(new
    {
        UnattendedAccessEnabled = true,
        AllowedCapabilities = allowed,
        PasswordSalt = Convert.ToBase64String(salt),
        PasswordHash = Convert.ToBase64String(UnattendedAccessPolicy.HashPassword(password, salt))
    }));
    Console.WriteLine($"Unattended access on, allowed: {allowed}; saved to {path}");
    return;
}
if (args is not ["approve" or "deny"])
{
    Console.WriteLine("usage: save-settings PATH PASSWORD FEATURES | approve | deny");
    return;
}
var approve = args[0] == "approve";
Console.WriteLine($"Approval UI listening on pipe {LocalApprovalBroker.PipeName}; it will {args[0]} each request");
while (true)
{
    await using var pipe = new NamedPipeServerStream(LocalApprovalBroker.PipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    var prompt = JsonSerializer.Deserialize<LocalApprovalPrompt>(await new StreamReader(pipe).ReadLineAsync() ?? "null");
    Console.WriteLine($"Prompt: {prompt}");
    if (prompt is null)
        continue;
    if (!prompt.AlreadyApproved)
    {
        var response = new LocalApprovalResponse(approve, approve ? prompt.RequestedCapabilities : RemoteCapability.None);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response) + "\n"));
        Console.WriteLine($"Answered: {response}");
    }
    if (approve || prompt.AlreadyApproved)
        _ = ShareScreenAsync(prompt.SessionId);
}

static async Task ShareScreenAsync(Guid sessionId)
{
    try
    {
        await using var screen = new NamedPipeClientStream(".", AgentScreenRelay.PipePrefix + sessionId.ToString("N"), PipeDirection.InOut, PipeOptions.Asynchronous);
        await screen.ConnectAsync(20_000);
        Console.WriteLine($"Sharing the screen of session {sessionId}");
        var controls = PrintControlsAsync(screen);
        await WriteFrameAsync(screen, 0x02, Encoding.UTF8.GetBytes($"{{\"screen\":\"64x64\",\"host\":\"{Environment.MachineName}\"}}"));
        for (var frame = 0; !controls.IsCompleted; frame++)
        {
            var image = new byte[64 * 64 * 3];
            for (var i = 0; i < image.Length; i++)
                image[i] = (byte)(i / 3 % 64 * 4 + frame * 8);
            await WriteFrameAsync(screen, 0x01, image);
            await Task.Delay(1000);
        }
        await controls;
    }
    catch (Exception exception)
    {
        Console.WriteLine($"Screen of session {sessionId} no longer shared: {exception.Message}");
    }
}

static async Task WriteFrameAsync(Stream pipe, byte type, byte[] payload)
{
    await pipe.WriteAsync(BitConverter.GetBytes(payload.Length + 1));
    await pipe.WriteAsync(new[] { type });
    await pipe.WriteAsync(payload);
}

static async Task PrintControlsAsync(Stream pipe)
{
    var length = new byte[4];
    while (true)
    {
        await pipe.ReadExactlyAsync(length);
        var message = new byte[BitConverter.ToInt32(length)];
        await pipe.ReadExactlyAsync(message);
        Console.WriteLine(message[0] == 0x02
            ? $"Control text: {Encoding.UTF8.GetString(message, 1, message.Length - 1)}"
            : $"Control input: {Convert.ToHexString(message)}");
    }
}
