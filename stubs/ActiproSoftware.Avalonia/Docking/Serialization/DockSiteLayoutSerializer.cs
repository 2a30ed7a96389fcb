// Stand-in for ActiproSoftware's Avalonia controls: the dock layout serializer, written from
// PELRELOR's calls (MainWindow.Workspace.axaml.cs save/restore/reset layout), not the vendor's code.
using System.Globalization;
using System.Xml.Linq;
using Avalonia.Controls;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking.Serialization;

/// <summary>Which windows a layout stores.</summary>
public enum DockSiteSerializationBehavior
{
    /// <summary>Tool windows and documents (those with <see cref="DockingWindow.CanSerialize"/>).</summary>
    All,
}

/// <summary>What restoring does with a window the layout names but the dock site lacks.</summary>
public enum DockingWindowDeserializationBehavior
{
    /// <summary>The layout's entry is skipped.</summary>
    Discard,
}

/// <summary>A saved dock layout as XML.</summary>
public sealed class XmlDockSiteLayout(XElement root)
{
    /// <summary>The layout element: a <c>Side</c> per side size, a <c>ToolWindow</c> or <c>DocumentWindow</c> per window.</summary>
    public XElement Root { get; } = root;
}

/// <summary>
/// Saves which windows of a dock site are open (docked or auto-hidden), their tab order, the
/// selected tabs and the side sizes, and restores them. Tool windows the layout does not name as
/// open are closed; documents it does not name stay open when
/// <see cref="CanKeepExistingDocumentWindowsOpen"/>.
/// </summary>
public class DockSiteLayoutSerializer(XmlDockSiteLayout? layout)
{
    private const string Docked = "Docked", AutoHidden = "AutoHidden";

    /// <summary>The layout last saved or loaded.</summary>
    public XmlDockSiteLayout? Layout { get; private set; } = layout;
    public DockSiteSerializationBehavior SerializationBehavior { get; set; }
    public DockingWindowDeserializationBehavior DocumentWindowDeserializationBehavior { get; set; }
    public DockingWindowDeserializationBehavior ToolWindowDeserializationBehavior { get; set; }
    /// <summary>Whether open documents the layout does not name stay open.</summary>
    public bool CanKeepExistingDocumentWindowsOpen { get; set; }

    public string SaveToString(DockSite site) => Save(site).ToString();

    public void SaveToFile(string path, DockSite site) => Save(site).Save(path);

    public void LoadFromString(string text, DockSite site) => Load(XElement.Parse(text), site);

    public void LoadFromFile(string path, DockSite site) => Load(XElement.Load(path), site);

    private XElement Save(DockSite site)
    {
        var host = site.PrimaryDockHost;
        var root = new XElement("DockSiteLayout",
            host.SideSizes().Select(side => new XElement("Side", new XAttribute("Dock", side.Dock), new XAttribute("Size", side.Size.ToString(CultureInfo.InvariantCulture)))),
            host.OpenToolWindows().Where(Stored).Select(tool => Entry("ToolWindow", tool, tool.IsAutoHidden ? AutoHidden : Docked)),
            host.OpenDocuments.Where(Stored).Select(document => Entry("DocumentWindow", document, Docked)));
        Layout = new XmlDockSiteLayout(root);
        return root;
    }

    private static bool Stored(DockingWindow window) => window.CanSerialize && !string.IsNullOrEmpty(window.SerializationId);

    private static XElement Entry(string kind, DockingWindow window, string state) =>
        new(kind, new XAttribute("Id", window.SerializationId!), new XAttribute("State", state), new XAttribute("Selected", window.IsSelected));

    private void Load(XElement root, DockSite site)
    {
        Layout = new XmlDockSiteLayout(root);
        var host = site.PrimaryDockHost;
        foreach (var side in root.Elements("Side"))
            host.SetSideSize(Enum.Parse<Dock>((string)side.Attribute("Dock")!), double.Parse((string)side.Attribute("Size")!, CultureInfo.InvariantCulture));
        var entries = root.Elements().Where(e => e.Name != "Side").Select((e, rank) => (Id: (string?)e.Attribute("Id"), Kind: e.Name.LocalName,
            AutoHidden: (string?)e.Attribute("State") == AutoHidden, Selected: (bool?)e.Attribute("Selected") == true, Rank: rank)).ToList();
        // Entries naming windows the site lacks are discarded.
        var tools = Match(entries, "ToolWindow", site.ToolWindows);
        var documents = Match(entries, "DocumentWindow", site.DocumentWindows);
        foreach (var tool in site.ToolWindows.Where(Stored).Where(tool => !tools.ContainsKey(tool)).ToList())
            tool.Close();
        if (!CanKeepExistingDocumentWindowsOpen)
        {
            foreach (var document in site.DocumentWindows.Where(Stored).Where(document => !documents.ContainsKey(document)).ToList())
                document.Close();
        }
        foreach (var (tool, entry) in tools)
            host.SetAutoHidden(tool, entry.AutoHidden);
        foreach (var document in documents.Keys)
            document.Open();
        var ranks = tools.Select(pair => ((DockingWindow)pair.Key, pair.Value.Rank))
            .Concat(documents.Select(pair => ((DockingWindow)pair.Key, pair.Value.Rank))).ToDictionary();
        host.Sort(window => ranks.TryGetValue(window, out var rank) ? rank : int.MaxValue);
        foreach (var (window, _) in ranks.Where(pair => entries[pair.Value].Selected && !(pair.Key is ToolWindow { IsAutoHidden: true })))
            host.Select(window);
    }

    private static Dictionary<T, (string? Id, string Kind, bool AutoHidden, bool Selected, int Rank)> Match<T>(
        List<(string? Id, string Kind, bool AutoHidden, bool Selected, int Rank)> entries, string kind, IEnumerable<T> windows)
        where T : DockingWindow =>
        entries.Where(entry => entry.Kind == kind)
            .Select(entry => (Window: windows.FirstOrDefault(w => Stored(w) && w.SerializationId == entry.Id), Entry: entry))
            .Where(pair => pair.Window is not null)
            .DistinctBy(pair => pair.Window)
            .ToDictionary(pair => pair.Window!, pair => pair.Entry);
}
