/*
 * Creates guest co-trace documents for a URL, each with its own CoTraceGuestSession built from the
 * shared API client, dispatcher, realtime factory and an authentication check that reads the
 * account. Creation must run on the UI dispatcher and is refused while the account is busy.
 * Created guests are held only through weak references, so LeaveAllAsync can ask every guest still
 * alive to leave without the factory keeping closed documents in memory.
 */
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Infrastructure.Services;

namespace PELRELOR.Avalonia.Services;

public sealed class NativeCoTraceGuestFactory
{
    private readonly IApiService _api;
    private readonly OnlineAccountVM _account;
    private readonly IUiDispatcher _dispatcher;
    private readonly AppConfiguration _config;
    private readonly ILoggerService _logs;
    private readonly CustomizingVM _customizing;
    private readonly MacroDlgVM _macros;
    private readonly LiveChatVM _chat;
    /// <summary>
    /// Dead entries are pruned on each Create, so the list holds at most the guests created since
    /// the last collection.
    /// </summary>
    private readonly List<WeakReference<LocalCoTraceGuestVM>> guests = [];

    public NativeCoTraceGuestFactory(IApiService api, OnlineAccountVM account,
        IUiDispatcher dispatcher, AppConfiguration config, ILoggerService logs, CustomizingVM customizing,
        MacroDlgVM macros, LiveChatVM chat)
    {
        _api = api; _account = account; _dispatcher = dispatcher; _config = config;
        _logs = logs; _customizing = customizing; _macros = macros; _chat = chat;
        // Default realtime factory; the internal setter lets it be replaced before guests are
        // created.
        RealtimeFactory = sid => new SerialRealtime(sid);
    }

    internal Func<string, IRealtime> RealtimeFactory { get; set; }
    /// <summary>
    /// Stays null unless set, and is passed to each new session as it is.
    /// </summary>
    internal Func<CancellationToken, Task<string?>>? PublicIpProvider { get; set; }

    public LocalCoTraceGuestVM Create(string url)
    {
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException("Guest documents belong to the UI dispatcher.");
        if (_account.IsBusy)
            throw new InvalidOperationException(
                Avalonia.Properties.Strings.Desk_CoTraceJoinAfterAccountChange);
        _ = _chat;
        var session = new CoTraceGuestSession(_api, RealtimeFactory,
            _dispatcher, () =>
            {
                if (_account.IsBusy)
                    throw new InvalidOperationException(
                        Avalonia.Properties.Strings.Desk_CoTraceJoinAfterAccountChange);
                return _account.IsAuthenticated;
            }, PublicIpProvider);
        var guest = new LocalCoTraceGuestVM(url, _config,
            _logs, _customizing, _macros, _dispatcher, session);
        // Pruning before adding keeps the list from growing with collected guests.
        guests.RemoveAll(reference => !reference.TryGetTarget(out _));
        guests.Add(new WeakReference<LocalCoTraceGuestVM>(guest));
        return guest;
    }

    /// <summary>
    /// Runs on the UI dispatcher; live guests are copied into an array first, then each guest's
    /// LeaveAsync is started with no token and all of them are passed to WithinShutdownLimitAsync.
    /// </summary>
    public Task LeaveAllAsync() => _dispatcher.InvokeAsync(async () =>
        await NativeCoTraceSessionFactory.WithinShutdownLimitAsync(
            guests.Select(reference => reference.TryGetTarget(out var guest) ? guest : null)
                .OfType<LocalCoTraceGuestVM>().ToArray()
                .Select(guest => guest.LeaveAsync(default))));
}
