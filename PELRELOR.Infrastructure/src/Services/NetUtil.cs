/*
 * Finds the machine's public IP by querying plain-text echo services in order, returning the first
 * reply that parses as an IP address, else an empty string.
 */
using System.Net;

namespace PELRELOR.Infrastructure.Services;

public static class NetUtil
{
    private static readonly string[] Endpoints = {
        "https://api64.ipify.org",
        "https://api.ipify.org",
        "https://ifconfig.me/ip",
        "https://icanhazip.com"
    };

    public static async Task<string> GetPublicIpAsync(CancellationToken ct = default)
    {
        // The timeout is per request, so four failing endpoints take about 12 seconds at most.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PELRELOR/1.0");

        foreach (var url in Endpoints)
        {
            try
            {
                var ip = (await http.GetStringAsync(url, ct)).Trim();
                if (IPAddress.TryParse(ip, out _)) return ip;
            }
            catch { /* try next */ }
        }
        return string.Empty;
    }
}
