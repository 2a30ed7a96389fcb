// Stand-in for ActiproSoftware's Avalonia controls: the XAML namespace mapping and the namespaces
// PELRELOR imports, written from PELRELOR's calls, not the vendor's code.
using Avalonia.Metadata;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls.Primitives")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls.Bars")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls.Docking")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Markup.Xaml")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Media")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Themes")]

namespace ActiproSoftware.UI.Avalonia.Shell.Dialogs
{
    /// <summary>Holds this namespace, which PELRELOR imports though it uses none of its types.</summary>
    internal static class NamespaceHolder;
}

namespace ActiproSoftware.Avalonia.Bars
{
    /// <summary>Holds this namespace, which PELRELOR imports though it uses none of its types.</summary>
    internal static class NamespaceHolder;
}
