/*
 * Downloads http or https images and decodes them into Avalonia bitmaps scaled to a requested
 * size. One task is shared per (url, pixels, fill) key, whether the download is still running or
 * finished. Load looks up the cache under a lock. When failures are not cached it drops failed
 * entries, and it starts a new download on a miss; once the cache holds capacity entries, new
 * downloads are returned marked transient and are not stored. DownloadAsync fetches through one
 * shared HttpClient with a timeout and size cap, then checks the dimensions with SkiaSharp on the
 * thread pool before Avalonia decodes. Any failure yields a null bitmap.
 */
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Process-lifetime, bounded cache and deadline-bounded downloader for
/// confirmation-only icons.
/// </summary>
internal sealed class RemoteAvatarImages
{
    /// <summary>
    /// Also the client's buffered-response cap, so a larger body makes the fetch fail, and
    /// DownloadAsync turns that into null.
    /// </summary>
    internal const int MaxResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Largest accepted source width or height, checked from the codec header before the full
    /// decode.
    /// </summary>
    internal const int MaxSourcePixels = 4096;
    internal static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(10);
    private static readonly HttpClient Http = new()
    {
        Timeout = DownloadTimeout,
        MaxResponseContentBufferSize = MaxResponseBytes,
    };

    private readonly object _gate = new();
    /// <summary>
    /// Keys include size and fill mode, so one URL at two sizes is two entries; values are tasks so
    /// concurrent callers share one download.
    /// </summary>
    private readonly Dictionary<(string Url, int Pixels, bool Fill), Task<Bitmap?>> _cache = new();
    private readonly int _capacity;
    private readonly bool _cacheFailures;

    public RemoteAvatarImages(int capacity, bool cacheFailures = true)
    {
        _capacity = capacity;
        _cacheFailures = cacheFailures;
    }

    /// <summary>
    /// Transient is true only when the cache was already full and the task was not stored, so the
    /// next call with the same key downloads again.
    /// </summary>
    internal (Task<Bitmap?> Task, bool Transient) Load(string url, int pixels, bool fill = false)
    {
        var request = (url, pixels, fill);
        lock (_gate)
        {
            if (_cache.TryGetValue(request, out var cached))
            {
                // With failure caching on, a finished null or faulted task is handed back as is;
                // with it off, the entry is removed and a fresh download starts below.
                if (_cacheFailures || !HasFailed(cached))
                    return (cached, false);
                _cache.Remove(request);
            }

            var loading = DownloadAsync(url, pixels, fill);
            if (_cache.Count >= _capacity)
                return (loading, true);   // bounded process memory, not unbounded growth.
            _cache.Add(request, loading);
            return (loading, false);
        }
    }

    /// <summary>
    /// A still-running task does not count as failed; Result is read only after a successful
    /// completion, so it never blocks.
    /// </summary>
    private static bool HasFailed(Task<Bitmap?> loading)
        => loading.IsCompleted && (!loading.IsCompletedSuccessfully || loading.Result is null);

    internal static bool IsLoadable(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    private static async Task<Bitmap?> DownloadAsync(string url, int pixels, bool fill)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return null;
        try
        {
            var bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
            return await Task.Run(() =>
            {
                // Everything below is synchronous CPU decode on the thread-pool worker.
                using var input = new MemoryStream(bytes, writable: false);
                // The codec is used only for header dimensions; Avalonia gets its own stream over
                // the same bytes because the codec holds the first one.
                using var codec = SKCodec.Create(input);
                if (codec is null || codec.Info.Width is <= 0 or > MaxSourcePixels || codec.Info.Height is <= 0 or > MaxSourcePixels)
                    return null;
                using var bitmapStream = new MemoryStream(bytes, writable: false);
                var (width, target) = DecodeTarget(codec.Info.Width, codec.Info.Height, pixels, fill);
                return width
                    ? Bitmap.DecodeToWidth(bitmapStream, target, BitmapInterpolationMode.HighQuality)
                    : Bitmap.DecodeToHeight(bitmapStream, target, BitmapInterpolationMode.HighQuality);
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;       // a broken icon leaves the local fallback visible.
        }
    }

    /// <summary>The larger decoder target keeps the request off DecodeToSize's
    /// process-wide 2048×2048 ceiling while capping memory at 4096×4096.</summary>
    internal static (bool Width, int Pixels) DecodeTarget(int width, int height, int pixels, bool fill)
    {
        // Example 800×400 with pixels 64: without fill, byWidth is true and it decodes to width 64
        // (height 32, fit inside); with fill, it decodes to height 64 (width 128, covering the
        // square).
        var byWidth = (width >= height) != fill;
        return (byWidth, Math.Min(byWidth ? width : height, pixels));
    }
}
