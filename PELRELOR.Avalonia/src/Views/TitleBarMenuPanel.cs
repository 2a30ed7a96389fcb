using Avalonia.Automation.Peers;
using Avalonia.Controls;
using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The items panel of the title bar menu: lays its items out in a row and keeps the items that
/// <see cref="TitleBarSlot"/> has cut off out of focus and UI automation.
/// </summary>
internal sealed class TitleBarMenuPanel : MenuItemsPanel
{
    private Peer? _peer;

    public TitleBarMenuPanel()
    {
        // Items run left to right, so the ones past the slot's right edge are the ones that get
        // cut off.
        Orientation = global::Avalonia.Layout.Orientation.Horizontal;
    }

    /// <summary>
    /// Keeps the peer so a change in cut off state can make it recompute its children.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => _peer = new Peer(this);

    /// <summary>
    /// Does nothing before automation has asked for a peer.
    /// </summary>
    internal void CutOffChanged() => _peer?.Refresh();

    /// <summary>
    /// Cut off items are skipped by keyboard navigation across the row, on top of whatever the base
    /// panel already refuses.
    /// </summary>
    protected override bool CanTakeFocus(Control item) => !TitleBarSlot.GetIsCutOff(item) && base.CanTakeFocus(item);

    /// <summary>
    /// Exposes the children minus the ones <see cref="TitleBarSlot"/> has cut off: a hidden
    /// menu must not show up to UI automation or assistive tech.
    /// </summary>
    private sealed class Peer : NoneAutomationPeer
    {
        public Peer(TitleBarMenuPanel owner) : base(owner)
        {
        }

        /// <summary>
        /// Children without a control owner pass through; only peers whose control is cut off are
        /// dropped.
        /// </summary>
        protected override IReadOnlyList<AutomationPeer>? GetChildrenCore() => base.GetChildrenCore()
            ?.Where(child => child is not ControlAutomationPeer { Owner: { } owner } || !TitleBarSlot.GetIsCutOff(owner))
            .ToList();

        /// <summary>
        /// Automation caches children, so without this a newly cut off menu would stay listed.
        /// </summary>
        internal void Refresh() => InvalidateChildren();
    }
}
