// Stand-in for the maker's backend and realtime service: a small ASP.NET Core server on this
// machine with only the routes PELRELOR calls, written from PELRELOR's calls, not the maker's code.
// Start: dotnet run --project stubs/Backend -- [--host 127.0.0.1] [--http-port 5187]
//        [--https-port 5188] [--cert /tmp/pelrelor-backend-stub.pem] [--cert-only]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

namespace PELRELOR.Backend.Stub;

/// <summary>
/// Where the stand-in listens and which certificate its TLS port serves.
/// </summary>
public sealed class BackendStubOptions
{
    /// <summary>The loopback address to listen on; also the host of the handed-out URLs.</summary>
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>Plain HTTP port for the REST routes; 0 takes a free one.</summary>
    public int HttpPort { get; set; } = 5187;

    /// <summary>TLS port for the same routes and the wss hub; 0 takes a free one.</summary>
    public int HttpsPort { get; set; } = 5188;

    /// <summary>
    /// PEM file of the certificate and its key: made for 127.0.0.1/localhost when missing or
    /// expiring, reused otherwise, so that a certificate trusted once stays trusted.
    /// </summary>
    public string CertificatePath { get; set; } = Path.Combine(Path.GetTempPath(), "pelrelor-backend-stub.pem");

    /// <summary>The public key /configuration hands out; the sign-in routes want it as apikey.</summary>
    public string ClientId { get; set; } = "pelrelor-stub-anon-key";
}

/// <summary>
/// The addresses the running server answers on, for the URLs it hands out.
/// </summary>
internal sealed class StubEndpoints
{
    public string Host { get; set; } = "127.0.0.1";
    public int HttpPort { get; set; }
    public int HttpsPort { get; set; }
}

/// <summary>
/// A running stand-in server. Tests start it in-process with <see cref="StartAsync"/>; the
/// README command runs <see cref="Program.Main"/>.
/// </summary>
public sealed class BackendStub : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly CreditLedger _ledger;

    private BackendStub(WebApplication app, StubEndpoints endpoints, X509Certificate2 certificate)
    {
        _app = app;
        _ledger = app.Services.GetRequiredService<CreditLedger>();
        Certificate = certificate;
        HttpBaseUrl = $"http://{endpoints.Host}:{endpoints.HttpPort}/";
        HttpsBaseUrl = $"https://{endpoints.Host}:{endpoints.HttpsPort}/";
    }

    /// <summary>Base URL for PELRELOR_API_BASE_URL over plain HTTP, ending with '/'.</summary>
    public string HttpBaseUrl { get; }

    /// <summary>Base URL over TLS, ending with '/'.</summary>
    public string HttpsBaseUrl { get; }

    /// <summary>The certificate the TLS port serves.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>Starts the server and returns once it listens.</summary>
    public static async Task<BackendStub> StartAsync(BackendStubOptions options, CancellationToken cancellationToken = default)
    {
        var address = IPAddress.Parse(options.Host);
        var certificate = LoadOrMakeCertificate(options.CertificatePath, address);
        var endpoints = new StubEndpoints { Host = options.Host };

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(address, options.HttpPort);
            kestrel.Listen(address, options.HttpsPort, listen => listen.UseHttps(certificate));
        });
        // Refit sends and reads enums as camelCase strings (numbers are read too).
        builder.Services.ConfigureHttpJsonOptions(json =>
            json.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)));
        builder.Services.AddSingleton(endpoints)
            .AddSingleton(new AuthStore(options.ClientId))
            .AddSingleton<CreditLedger>()
            .AddSingleton<RealtimeHub>()
            .AddSingleton<CoTraceStore>();

        var app = builder.Build();
        app.UseWebSockets();
        app.MapAuth();
        app.MapCredits();
        app.MapAi();
        app.MapCoTrace();
        app.MapRealtimeHub();
        await app.StartAsync(cancellationToken).ConfigureAwait(false);

        // The real ports are known only now (a port of 0 takes a free one).
        foreach (var url in app.Services.GetRequiredService<IServer>().Features.GetRequiredFeature<IServerAddressesFeature>().Addresses)
        {
            var uri = new Uri(url);
            if (uri.Scheme == "https") endpoints.HttpsPort = uri.Port;
            else endpoints.HttpPort = uri.Port;
        }
        // The hub's store is created on first use; creating it now hooks it to the hub's events.
        app.Services.GetRequiredService<CoTraceStore>();
        return new BackendStub(app, endpoints, certificate);
    }

    /// <summary>
    /// TEST-ONLY: adds credits to the test user's balance and returns the new balance. The one way
    /// to credits; it is no route, so only a test holding this object can call it.
    /// </summary>
    public decimal GrantCredits(decimal amount) =>
        _ledger.Grant(amount, new { product = "test-only grant", paid = 0m, granted = amount });

    /// <summary>Completes when the server is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses the certificate in <paramref name="path"/> while it is valid for another day, else
    /// makes a self-signed one for the address, 127.0.0.1 and localhost and writes it (with its
    /// key) there.
    /// </summary>
    public static X509Certificate2 LoadOrMakeCertificate(string path, IPAddress address)
    {
        if (File.Exists(path))
        {
            try
            {
                using var saved = X509Certificate2.CreateFromPemFile(path);
                if (saved.NotAfter > DateTime.Now.AddDays(1))
                    return X509CertificateLoader.LoadPkcs12(saved.Export(X509ContentType.Pkcs12), null);
            }
            catch (CryptographicException)
            {
                // An unreadable file is replaced below.
            }
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={address}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(address);
        if (!address.Equals(IPAddress.Loopback)) names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, made.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Loaded again from PKCS#12 so that the key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }
}

/// <summary>
/// Error answers in the backend's shape: the status and {"code": "..."} (codes as Lantevel's
/// ErrorResponse lists them).
/// </summary>
internal static class Refusal
{
    public static IResult Unauthorized() => Results.Json(new { code = "COMMON.InvalidUser" }, statusCode: StatusCodes.Status401Unauthorized);
    public static IResult NotEnoughCash() => Results.Json(new { code = "COMMON.NotEnoughCash" }, statusCode: StatusCodes.Status402PaymentRequired);
    public static IResult Forbidden(string code = "COMMON.NoPermission") => Results.Json(new { code }, statusCode: StatusCodes.Status403Forbidden);
    public static IResult NotFound() => Results.Json(new { code = "COMMON.NoItem" }, statusCode: StatusCodes.Status404NotFound);
    public static IResult Gone() => Results.Json(new { code = "COMMON.NoItem" }, statusCode: StatusCodes.Status410Gone);
    public static IResult BadRequest() => Results.Json(new { code = "COMMON.BadRequest" }, statusCode: StatusCodes.Status400BadRequest);
}

/// <summary>
/// Command line: "--name value" pairs; a name without a value is a flag.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
            values[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "true";
        }

        var options = new BackendStubOptions();
        if (values.TryGetValue("host", out var host)) options.Host = host;
        if (values.TryGetValue("http-port", out var http)) options.HttpPort = int.Parse(http);
        if (values.TryGetValue("https-port", out var https)) options.HttpsPort = int.Parse(https);
        if (values.TryGetValue("cert", out var cert)) options.CertificatePath = cert;
        if (values.TryGetValue("client-id", out var clientId)) options.ClientId = clientId;

        if (values.ContainsKey("cert-only"))
        {
            using var made = BackendStub.LoadOrMakeCertificate(options.CertificatePath, IPAddress.Parse(options.Host));
            Console.WriteLine($"Certificate: {options.CertificatePath} (valid until {made.NotAfter:u})");
            return;
        }

        await using var stub = await BackendStub.StartAsync(options);
        Console.WriteLine($"PELRELOR backend stand-in: {stub.HttpBaseUrl} and {stub.HttpsBaseUrl} (wss hub)");
        Console.WriteLine($"Certificate: {options.CertificatePath} - trust it with stubs/Backend/trust-cert.sh");
        Console.WriteLine($"Point the app at it: PELRELOR_API_BASE_URL={stub.HttpBaseUrl}");
        await stub.WaitForShutdownAsync();
    }
}
