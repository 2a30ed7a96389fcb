/*
 * A docking switcher that keeps the StandardSwitcher look by reusing its style key, and whose
 * automation peer reports a localized name.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using ActiproSoftware.UI.Avalonia.Controls.Docking.Automation.Peers;
using PELRELOR.Avalonia.Properties;
using Avalonia.Automation.Peers;
using System;

namespace PELRELOR.Avalonia.Views;

internal sealed class WorkspaceSwitcher : StandardSwitcher
{
    protected override Type StyleKeyOverride => typeof(StandardSwitcher);

    protected override AutomationPeer? OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer : StandardSwitcherAutomationPeer
    {
        public Peer(StandardSwitcher owner) : base(owner)
        {
        }

        protected override string GetNameCore() => Strings.Actipro_StandardSwitcherName;
    }
}
