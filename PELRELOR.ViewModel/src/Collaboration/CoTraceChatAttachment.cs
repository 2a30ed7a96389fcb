using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.Collaboration;

/// <summary>
/// 공유 엔진(<see cref="CoTraceHostSession"/>)에 실시간 세션이 생기면 채팅창을
/// 공유 컨텍스트에 붙이고 채팅 탭을 연다. 분리는 엔진이 결정하므로 호스트는
/// 부착/분리만 알고 종료 정책을 갖지 않는다. <see cref="Dispose"/>는 소유 해제(창 닫힘)로 Detach를 강제한다.
/// </summary>
public sealed class CoTraceChatAttachment : IDisposable
{
    private readonly CoTraceHostSession engine;
    private readonly IApiService api;
    private readonly IUiDispatcher dispatcher;
    private readonly string title;
    private readonly LiveChatVM? chat;
    private readonly Func<bool> available;
    private string? attachedSid;
    private object? attachment;
    private bool disposed;
    private readonly CancellationTokenSource lifetime = new();

    public CoTraceChatAttachment(CoTraceHostSession engine, IApiService api,
        IUiDispatcher dispatcher, string title, LiveChatVM? chat = null,
        Func<bool>? isAvailable = null)
    {
        this.engine = engine;
        this.api = api;
        this.dispatcher = dispatcher;
        this.title = title;
        this.chat = chat;
        // 판단이 주어지지 않으면 항상 부착 가능으로 본다.
        this.available = isAvailable ?? (() => true);
        engine.Changed += Update;
        Update();
    }

    private void Update() => dispatcher.Invoke(() =>
    {
        if (disposed) return;
        var s = engine.State;
        // 부착 가능 여부 판단이 예외를 내면 부착하지 않는다.
        bool ready;
        try { ready = available(); } catch { ready = false; }
        // The wanted sid is null unless sharing with a live realtime link; a change in either
        // direction detaches first.
        var wanted = ready && s.IsSharing && engine.Realtime != null ? s.SessionId : null;
        if (wanted == attachedSid) return;

        Detach();
        if (wanted is not null && engine.Realtime is { } realtime && engine.Self is { } self)
        {
            // A fresh token marks this attachment; a message handler that re-enters Update and
            // reattaches replaces it, so the checks below stop stale work.
            var generation = attachment = new object();
            attachedSid = wanted;
            ShareSessionState.CurrentSid = wanted;
            ShareSessionState.CurrentRealtime = realtime;
            ShareSessionState.CurrentTitle = title;
            WeakReferenceMessenger.Default.Send(
                new ShareSessionStartedMessage(wanted, realtime, title, self));
            // A handler of the start message may have detached or replaced this attachment, so
            // stop before opening the chat tab.
            if (attachment != generation) return;
            // 채팅 창이 있으면 채팅 탭을 연다.
            if (chat is not null)
                WeakReferenceMessenger.Default.Send(new ShowToolWindowMessage(chat));
            if (disposed || attachment != generation) return;
            // 부착 직후 참여자 목록을 한 번 채운다.
            _ = LoadParticipantsAsync(wanted, generation);
        }
    });

    /// <summary>
    /// 부착 직후 API 스냅샷으로 참여자 목록을 한 번 채워 넣는다. 결과가 도착한 시점에
    /// 다른 세션이 붙었으면(generation 불일치) 버려진다.
    /// </summary>
    private async Task LoadParticipantsAsync(string sid, object generation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // The participant fetch is bounded to 15 seconds and is also cancelled by Dispose through
        // the linked lifetime token.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            // 호출 결과를 데드라인과 경주시켜 지연 응답을 기다리지 않는다.
            var snapshot = await api.GetParticipantsAsync(
                sid, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
            await dispatcher.InvokeAsync(() =>
            {
                // Only a snapshot for the session still attached under the same generation is
                // published; a late reply for an older sid is dropped.
                if (!disposed && attachment == generation && snapshot.Sid == sid)
                    WeakReferenceMessenger.Default.Send(
                        new ShareSessionParticipantsMessage(sid, snapshot.Participants));
                return Task.CompletedTask;
            });
        }
        catch { }
    }

    private void Detach()
    {
        // The fields are cleared before the end message goes out, so a re-entrant Update sees
        // nothing attached.
        var sid = attachedSid;
        attachedSid = null;
        attachment = null;
        if (sid is null) return;
        // Shared state is cleared only when it still points at this sid, so another attachment
        // that took over is not wiped.
        if (ShareSessionState.CurrentSid == sid)
        {
            ShareSessionState.CurrentSid = null;
            ShareSessionState.CurrentRealtime = null;
            ShareSessionState.CurrentTitle = null;
        }
        WeakReferenceMessenger.Default.Send(new ShareSessionEndedMessage(sid));
    }

    public void Dispose()
    {
        // 창 닫힘(소유 해제): 갱신을 끄고 부착한 컨텍스트를 강제 분리한다.
        dispatcher.Invoke(() =>
        {
            if (disposed) return;
            disposed = true;
            engine.Changed -= Update;
            // Cancel before Detach so an in-flight participant fetch stops; disposed is already
            // true, so its callback would publish nothing anyway.
            lifetime.Cancel();
            Detach();
            lifetime.Dispose();
        });
    }
}
