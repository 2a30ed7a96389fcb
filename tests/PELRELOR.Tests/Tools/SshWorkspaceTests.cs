/*
 * Tests the SSH workspace and the SFTP document against a real sshd found through environment
 * variables, and skips when any variable is missing. Host-key approval is replaced by fakes that
 * record what they were shown and give a fixed answer. Commands, listings and downloads must run
 * only once the key is trusted. A refused key leaves only error text, and a pin whose key bytes
 * differ from the server's makes the backend throw.
 */
using System.Reflection;
using PELRELOR.Contracts.Remote;
using PELRELOR.Model.Entities;
using PELRELOR.Platform.Desktop.Remote;
using PELRELOR.Shared.Services;
using PELRELOR.Tests.App;
using PELRELOR.Tests.Model;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.Tools;

/// <summary>
/// Session ▸ Open SSH/SFTP against the loopback sshd that .ci/run starts, through the
/// workspace and backend the SSH dialog is built from, and the saved-host SFTP document. In the
/// app-start collection, since a refused SFTP connection posts its error to any app's dialogs.
/// </summary>
[Collection(nameof(AppStartTests))]
public sealed class SshWorkspaceTests : IDisposable
{
    /// <summary>
    /// Disposed after each test, so every test gets its own root directory for downloads.
    /// </summary>
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private static (string Host, int Port, string User, string Password) Server()
    {
        string? Read(string name) => Environment.GetEnvironmentVariable("PELRELOR_TEST_SSH_" + name);
        // Any missing variable marks the test as skipped rather than failed; a non-numeric port
        // still fails in int.Parse.
        Assert.SkipWhen(new[] { "HOST", "PORT", "USER", "PASSWORD" }.Any(name => string.IsNullOrEmpty(Read(name))),
            "No test sshd: .ci/run starts one and exports PELRELOR_TEST_SSH_HOST, _PORT, _USER and _PASSWORD.");
        return (Read("HOST")!, int.Parse(Read("PORT")!), Read("USER")!, Read("PASSWORD")!);
    }

    /// <summary>The host-key prompt, answered as the user clicks it; keeps the keys it was shown.</summary>
    private sealed class HostKeyPrompt(bool trust) : ISshHostKeyApproval
    {
        public List<SshHostKeyPin> Shown { get; } = [];

        /// <summary>
        /// Records every candidate pin and gives the same answer each time, so a test can count how
        /// often the prompt appeared.
        /// </summary>
        public Task<bool> ApproveFirstUseAsync(SshHostKeyPin candidate, CancellationToken cancellationToken)
        {
            Shown.Add(candidate);
            return Task.FromResult(trust);
        }
    }

    /// <summary>The SFTP document's host-key question, answered as the user clicks it; keeps the questions asked.</summary>
    public class HostKeyQuestion : DispatchProxy
    {
        public bool Trust { get; set; }
        public List<string> Asked { get; } = [];

        /// <summary>
        /// DispatchProxy routes every IDialogService call here, so any call other than the warning
        /// question fails the test. The first argument is kept as the question text, and Trust is
        /// returned as the call's result.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Assert.Equal(nameof(IDialogService.ShowWarningQuestion), targetMethod?.Name);
            Asked.Add((string)args![0]!);
            return Trust;
        }
    }

    private LocalSshWorkspaceVM Workspace(HostKeyPrompt prompt)
    {
        var (host, port, user, password) = Server();
        // The command writes one line to each stream and exits with 3, so stdout, stderr and exit
        // code can each be checked.
        return new LocalSshWorkspaceVM(new SshNetWorkspaceBackend(), prompt, _host)
        {
            Host = host, Port = port, UserName = user, Password = password,
            CommandText = "echo out; echo err >&2; exit 3"
        };
    }

    [Fact]
    public async Task CommandListingAndDownloadRunOnceTheHostKeyIsTrusted()
    {
        var prompt = new HostKeyPrompt(trust: true);
        await using var ssh = Workspace(prompt);

        await ssh.ExecuteCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, ssh.ErrorText);
        Assert.Equal(("out\n", "err\n", "Exit code: 3"), (ssh.StandardOutput, ssh.StandardError, ssh.ExitText));
        // The first command raises the prompt once, and the trusted-host text ends with the shown
        // pin's SHA-256 fingerprint.
        Assert.EndsWith(Assert.Single(prompt.Shown).Sha256Fingerprint, ssh.TrustedHostText);

        await ssh.RefreshCommand.ExecuteAsync(null);
        ssh.SelectedEntry = Assert.Single(ssh.Entries, entry => entry.Name == "docs" && entry.IsDirectory);
        await ssh.OpenDirectoryCommand.ExecuteAsync(null);
        Assert.EndsWith("/docs", ssh.RemoteDirectory);
        ssh.SelectedEntry = Assert.Single(ssh.Entries, entry => entry.Name == "readme.txt");
        var local = Path.Combine(_host.Root, "readme.txt");
        await ssh.DownloadSelectedAsync(local, TestContext.Current.CancellationToken);
        Assert.Equal("hello from sftp\n", await File.ReadAllTextAsync(local, TestContext.Current.CancellationToken));
        // 16 bytes is the length of "hello from sftp\n".
        Assert.Equal($"Saved {local} (16 bytes).", ssh.LastDownloadText);

        await ssh.ParentDirectoryCommand.ExecuteAsync(null);
        Assert.Contains(ssh.Entries, entry => entry.Name == "docs");
        Assert.Equal(string.Empty, ssh.ErrorText);
        // The pinned key is reused: the prompt was shown once.
        Assert.Single(prompt.Shown);
    }

    [Fact]
    public async Task UntrustedOrChangedHostKeyIsRefused()
    {
        // The refused workspace is disposed before the backend is probed directly.
        await using (var refused = Workspace(new HostKeyPrompt(trust: false)))
        {
            await refused.ExecuteCommand.ExecuteAsync(null);
            Assert.Equal("The host key is not trusted.", refused.ErrorText);
            Assert.Equal((string.Empty, string.Empty), (refused.ExitText, refused.TrustedHostText));
        }

        var (host, port, user, password) = Server();
        await using var backend = new SshNetWorkspaceBackend();
        var endpoint = new SshEndpoint(host, port, user);
        var seen = await backend.ProbeHostKeyAsync(endpoint, TestContext.Current.CancellationToken);
        // A pin from before the server's key changed: same algorithm, other key bytes.
        var stale = new SshHostKeyPin(endpoint, seen.Algorithm, [1, 2, 3, 4]);
        // The backend compares the server's key with the pin and throws SshHostKeyChangedException
        // instead of running the command.
        var error = await Assert.ThrowsAsync<SshHostKeyChangedException>(() => backend.ExecuteCommandAsync(
            stale, SshExplicitAuthentication.WithPassword(password), "true", TestContext.Current.CancellationToken));
        Assert.Equal("The server's host key differs from the one approved before; the connection was refused.", error.Message);
    }

    [Fact]
    public async Task SftpDocumentListsTheServerOnlyOnceItsHostKeyIsTrusted()
    {
        var (host, port, user, password) = Server();
        // The password is stored as legacy ciphertext, so SftpVM must decrypt it through the path
        // that SshConnectionDataTests checks.
        var target = new SSHConnectionData
        {
            Host = host, Port = (ushort)port, UserName = user, PasswordEncrypted = SshConnectionDataTests.EncryptLegacy(password)
        };
        // Each pass uses a fresh dialog proxy and SftpVM, first refusing the key and then trusting
        // it.
        foreach (var trust in new[] { false, true })
        {
            var dialogs = DispatchProxy.Create<IDialogService, HostKeyQuestion>();
            // The proxy object is both the IDialogService and the HostKeyQuestion, so casting
            // through object reaches its recorded state.
            var question = (HostKeyQuestion)(object)dialogs;
            question.Trust = trust;
            var sftp = new SftpVM(target, dialogs);

            await sftp.InitializeAsync();

            // Each pass asks exactly one question naming user@host:port, and docs is listed only
            // when the key was trusted.
            Assert.StartsWith($"{user}@{host}:{port} sent a ", Assert.Single(question.Asked));
            Assert.Equal(trust, sftp.Items.Any(item => item.Name == "docs" && item.IsDirectory));
        }
    }
}
