/*
 * Mirrors the guest engine's state into the shared chat context: on each Changed event, Update
 * attaches when the phase is "joining" or "connected", Self is set and the realtime link is
 * connected, and detaches otherwise. It publishes start, end and participant messages and writes
 * the static ShareSessionState fields that the host-side attachment also uses. Dispose
 * unsubscribes and forces a detach.
 */
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.Services;
using PELRELOR.Infrastructure.Services;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.Message;

namespace PELRELOR.ViewModel.Collaboration;

/// <summary>
/// 참여자(guest) 측: 엔진이 참여 중이고 실시간 연결이 살아 있으면 채팅창을 공유 컨텍스트에
/// 붙이고, 참여자 목록이 바뀔 때마다 알린다.
/// </summary>
internal sealed class CoTraceGuestChatAttachment : IDisposable
{
    private readonly CoTraceGuestSession _engine;
    private readonly string _sid;
    private readonly string _title;
    private IRealtime? _attached;
    private IReadOnlyList<ParticipantItem>? _participants;
    private bool _disposed;

    public CoTraceGuestChatAttachment(CoTraceGuestSession engine, string sid, string title)
    {
        _engine = engine;
        _sid = sid;
        _title = title;
        // No initial Update call here, so nothing attaches until the engine first raises Changed.
        engine.Changed += Update;
    }

    private void Update()
    {
        if (_disposed) return;
        var state = _engine.State;
        var active = state.Phase is "joining" or "connected";
        var realtime = active && state.Self is not null
            && _engine.Realtime is { IsConnected: true } live ? live : null;

        // Keyed on the realtime object's identity, so a reconnect to a new object re-sends the
        // start message even though the sid is unchanged.
        if (!ReferenceEquals(_attached, realtime))
        {
            Detach();
            if (realtime is not null && state.Self is { } self)
            {
                _attached = realtime;
                ShareSessionState.CurrentSid = _sid;
                ShareSessionState.CurrentRealtime = realtime;
                ShareSessionState.CurrentTitle = _title;
                WeakReferenceMessenger.Default.Send(
                    new ShareSessionStartedMessage(_sid, realtime, _title, self));
            }
        }

        // Only a new list instance is re-sent; Detach clears _participants, so after reattaching
        // the current list goes out again.
        if (_attached is not null && state.Participants is { } participants
            && !ReferenceEquals(_participants, participants))
        {
            _participants = participants;
            WeakReferenceMessenger.Default.Send(
                new ShareSessionParticipantsMessage(_sid, participants));
        }
    }

    private void Detach()
    {
        if (_attached is null) return;
        var realtime = _attached;
        _attached = null;
        _participants = null;
        // Global state is cleared only if it still points at this connection, leaving another
        // attachment's context intact.
        if (ReferenceEquals(ShareSessionState.CurrentRealtime, realtime))
        {
            ShareSessionState.CurrentRealtime = null;
            ShareSessionState.CurrentSid = null;
            ShareSessionState.CurrentTitle = null;
        }
        WeakReferenceMessenger.Default.Send(new ShareSessionEndedMessage(_sid));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _engine.Changed -= Update;
        Detach();
    }
}
