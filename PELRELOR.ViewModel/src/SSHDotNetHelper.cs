/*
 * Runs shell commands over an SSH.NET client and collects their text output.
 */
using Lantevel;
using Lantevel.IO;
using Renci.SshNet;
namespace PELRELOR.ViewModel;

public static class SSHDotNetHelper
{
    public static async Task<string> ExecuteOnNewShellAsync(this SshClient client, string command)
    {
        // Each call opens a new shell stream, which is disposed once the command completes.
        using var shell = client.CreateShellStream("custom", 100, 60, 800, 600, 1024);
        return await shell.ExecuteCommandAsync(command);
    }

    public static async Task<string> ExecuteCommandAsync(this ShellStream shell, string command)
    {
        // An empty command sends nothing and only collects output that is already pending.
        if (!String.IsNullOrEmpty(command))
            await shell.WriteAsync(command.ToUTF8Array());

        string output = string.Empty;
        // Reads 2048-byte blocks, pausing 100 ms after each, until a read returns nothing or no
        // more data is waiting. Output that arrives after that is not collected.
        do
        {
            var buffer = new byte[2048];
            int bytesRead = await shell.ReadExAsync(buffer, 1000);
            if (bytesRead == 0)
                break;

            var byteRead = buffer.Take(bytesRead).ToUTF8String();
            output += $"{byteRead}";
            await Task.Delay(100);
        } while (shell.DataAvailable);

        return output;
    }
}
