using System;

namespace PELRELOR.Contracts.Control;

/// <summary>Build guest sharing links by appending ?sid= to the guest-page path.</summary>
public static class CoTraceShareLink
{
    public const string GuestPagePath = "serial/v2/serialshare.html";

    /// <summary>
    /// Relative path resolves against baseUri; without a trailing slash its last segment is
    /// replaced.
    /// </summary>
    public static string Create(Uri baseUri, string sid) =>
        new Uri(baseUri, GuestPagePath + "?sid=" + Uri.EscapeDataString(sid)).AbsoluteUri;
}
