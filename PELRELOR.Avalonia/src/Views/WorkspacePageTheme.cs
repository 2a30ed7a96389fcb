/*
 * Ties an attached boolean on a control to a Registration. The registration adds the pelrelor-page
 * class and, unless a logical ancestor already holds a registered ModernTheme, loads
 * WorkspacePageStyles.axaml into the control's own Styles. Registrations live in a
 * ConditionalWeakTable, so they do not keep their control alive. Installation runs on Start if the
 * control is initialized, and again on Initialized or logical attachment. Afterwards, registered
 * descendants reinstall, so nested pages drop or regain their own scope. Turning the flag off
 * removes the registration, and Stop undoes the scope and the class if it was added.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Installs a local page style scope below roots that have the attached
/// IsEnabled property set, leaving the application-wide theme unchanged.
/// A page below another themed page reuses the ancestor's theme.
/// </summary>
public sealed class WorkspacePageTheme : AvaloniaObject
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<WorkspacePageTheme, Control, bool>("IsEnabled");

    private static readonly ConditionalWeakTable<Control, Registration> Registrations = new();
    private static readonly Uri ScopeUri = new("avares://PELRELOR.Avalonia/Styles/WorkspacePageStyles.axaml");

    static WorkspacePageTheme()
    {
        // Handles changes on any Control. A true value creates and starts a registration only if
        // none exists yet, so repeated true values are ignored.
        IsEnabledProperty.Changed.AddClassHandler<Control>((root, change) =>
        {
            if (change.GetNewValue<bool>())
            {
                if (!Registrations.TryGetValue(root, out _))
                {
                    var registration = new Registration(root);
                    Registrations.Add(root, registration);
                    registration.Start();
                }
                return;
            }

            if (!GetIsEnabled(root) && Registrations.TryGetValue(root, out var removed))
            {
                // While Install is running, removal is left to Install's own check after its loop.
                if (removed.IsInstalling)
                {
                    return;
                }
                // On a detached root, a false from a style or binding keeps the registration; only
                // an explicit local false tears it down.
                if (!((ILogical)root).IsAttachedToLogicalTree && change.Priority != BindingPriority.LocalValue)
                {
                    return;
                }

                Registrations.Remove(root);
                removed.Stop();
            }
        });
    }

    private WorkspacePageTheme()
    {
    }

    public static bool GetIsEnabled(Control root) => root.GetValue(IsEnabledProperty);
    /// <summary>
    /// Setting a value that is already false raises no change notification, so the teardown is
    /// repeated here.
    /// </summary>
    public static void SetIsEnabled(Control root, bool value)
    {
        root.SetValue(IsEnabledProperty, value);
        if (!value &&
            !GetIsEnabled(root) &&
            Registrations.TryGetValue(root, out var removed) &&
            !removed.IsInstalling)
        {
            Registrations.Remove(root);
            removed.Stop();
        }
    }

    /// <summary>
    /// Uses the root's own scope theme first, then the nearest registered ancestor's; returns null
    /// when neither exists.
    /// </summary>
    internal static ModernTheme? GetPageTheme(Control root)
    {
        if (Registrations.TryGetValue(root, out var registration) &&
            registration.Theme is { } theme)
        {
            return theme;
        }
        return FindAncestorTheme(root);
    }

    private static ModernTheme? FindAncestorTheme(Control root)
    {
        foreach (var ancestor in root.GetLogicalAncestors().OfType<Control>())
        {
            if (Registrations.TryGetValue(ancestor, out var registration) &&
                registration.Theme is { } theme)
            {
                return theme;
            }
        }
        return null;
    }

    private static void RefreshDescendants(Control root)
    {
        if (!((ILogical)root).IsAttachedToLogicalTree)
        {
            return;
        }

        // The descendants are copied first because each Install changes styles and classes while
        // the walk is still running.
        foreach (var descendant in root.GetLogicalDescendants().OfType<Control>().ToArray())
        {
            if (Registrations.TryGetValue(descendant, out var registration))
            {
                registration.Install();
            }
        }
    }

    private sealed class Registration
    {
        private readonly Control _root;
        private Styles? _scope;
        private bool _stopped;
        /// <summary>
        /// True only when this registration added the class; a class already present is left in
        /// place on Stop.
        /// </summary>
        private bool _ownsClass;
        private bool _classApplied;
        /// <summary>
        /// Set when Install is re-entered during a Reconcile pass, forcing one more pass.
        /// </summary>
        private bool _refreshRequested;

        public Registration(Control root) => _root = root;
        internal bool IsInstalling { get; private set; }
        /// <summary>
        /// SingleOrDefault throws if the loaded scope holds more than one ModernTheme.
        /// </summary>
        internal ModernTheme? Theme => _scope?.OfType<ModernTheme>().SingleOrDefault();

        internal void Start()
        {
            _root.AttachedToLogicalTree += OnAttached;
            _root.Initialized += OnInitialized;
            if (_root.IsInitialized)
            {
                Install();
            }
        }

        private void OnAttached(object? sender, LogicalTreeAttachmentEventArgs args) => Install();
        private void OnInitialized(object? sender, EventArgs args) => Install();

        internal void Install()
        {
            if (_stopped || !GetIsEnabled(_root))
            {
                return;
            }

            if (IsInstalling)
            {
                _refreshRequested = true;
                return;
            }

            var ancestorTheme = FindAncestorTheme(_root);
            // If an ancestor theme exists and there is no own scope, the root is already
            // deferring; if there is no ancestor theme but a scope exists, the root already owns
            // its theme. Both cases return early.
            if (ancestorTheme is not null && _scope is null && _classApplied)
            {
                return;
            }
            if (ancestorTheme is null && _scope is not null)
            {
                return;
            }

            IsInstalling = true;
            try
            {
                // Settled means no own scope when an ancestor theme exists, and an own scope when
                // none does. The loop stops once a pass settles without a re-entrant request; a
                // fourth unsettled pass throws.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    _refreshRequested = false;
                    Reconcile();
                    var resolvedTheme = FindAncestorTheme(_root);
                    var currentState = resolvedTheme is not null ? _scope is null : _scope is not null;
                    if (!GetIsEnabled(_root) || (!_refreshRequested && currentState))
                    {
                        break;
                    }
                    if (attempt == 3)
                    {
                        throw new InvalidOperationException(
                            "Page theme ownership changed repeatedly during style installation.");
                    }
                }
            }
            finally
            {
                IsInstalling = false;
            }

            // Completes a removal that was skipped while the flag was turned off during
            // installation.
            if (!GetIsEnabled(_root))
            {
                Registrations.Remove(_root);
                Stop();
                return;
            }

            RefreshDescendants(_root);
        }

        private void Reconcile()
        {
            if (!_classApplied)
            {
                _ownsClass = !_root.Classes.Contains("pelrelor-page");
                _classApplied = true;
                if (_ownsClass)
                {
                    _root.Classes.Add("pelrelor-page");
                }
            }

            if (!GetIsEnabled(_root))
            {
                return;
            }

            if (FindAncestorTheme(_root) is not null)
            {
                var stale = _scope;
                _scope = null;
                if (stale is not null)
                {
                    _root.Styles.Remove(stale);
                }
            }
            else if (_scope is null)
            {
                // The conditions are checked again after loading, so the scope is added only if
                // the root is still enabled and no ancestor theme has appeared.
                var desired = (Styles)AvaloniaXamlLoader.Load(ScopeUri);
                if (GetIsEnabled(_root) && FindAncestorTheme(_root) is null)
                {
                    _scope = desired;
                    _root.Styles.Add(desired);
                }
            }

            // Reapplies styles so the class and scope changes take effect now rather than on the
            // next styling pass.
            _root.ApplyStyling();
        }

        /// <summary>
        /// Unsubscribes, removes the scope, and then handles the class. A newer registration for
        /// the same root inherits class ownership; otherwise the added class is removed. Finally,
        /// descendants that deferred to this theme reinstall and load their own.
        /// </summary>
        internal void Stop()
        {
            _stopped = true;
            _root.AttachedToLogicalTree -= OnAttached;
            _root.Initialized -= OnInitialized;
            if (_scope is not null)
            {
                _root.Styles.Remove(_scope);
            }
            if (_ownsClass)
            {
                if (Registrations.TryGetValue(_root, out var currentOwner))
                {
                    currentOwner._ownsClass = true;
                }
                else
                {
                    _root.Classes.Remove("pelrelor-page");
                }
            }
            _scope = null;
            RefreshDescendants(_root);
        }
    }
}
