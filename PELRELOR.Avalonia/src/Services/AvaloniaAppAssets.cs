using PELRELOR.Contracts.UI;

namespace PELRELOR.Avalonia.Services;

/// <summary>Avalonia-owned app asset locations for shared services.</summary>
public sealed class AvaloniaAppAssets : IAppAssets
{
    /// <summary>
    /// The avares scheme resolves this from resources embedded in the PELRELOR.Avalonia assembly, so
    /// the file must be built as an Avalonia resource.
    /// </summary>
    internal const string DefaultUserImage = "avares://PELRELOR.Avalonia/Assets/User32.png";

    public string DefaultUserImageUri => DefaultUserImage;
}
