namespace PELRELOR.ViewModel.Message.AIChatMessages;

/// <summary>
/// IAIAssistantService → AIAssistantViewModel → IAIAssistantPanel
/// System 메시지 추가를 IAIAssistantPanel로 전달
/// </summary>
public class AIAssistantAddSystemMessage
{
    /// <summary>
    /// 메시지 ID
    /// </summary>
    public string MessageId { get; }

    /// <summary>
    /// 함수 이름
    /// </summary>
    public string FunctionName { get; }

    /// <summary>
    /// 초기 실행 상태
    /// </summary>
    public bool IsRunning { get; }

    /// <summary>
    /// FunctionName 갱신 여부
    /// </summary>
    public bool IsFunctionName { get; }

    /// <summary>
    /// IsFunctionName defaults to false, meaning a new entry; true means the entry with this
    /// MessageId only gets a new function name.
    /// </summary>
    public AIAssistantAddSystemMessage(string messageId, string functionName, bool isRunning, bool isFunctionName = false)
    {
        // MessageId is the key for later update and remove messages, so it must be unique while
        // the entry exists.
        MessageId = messageId;
        FunctionName = functionName;
        IsRunning = isRunning;
        IsFunctionName = isFunctionName;
    }
}

/// <summary>
/// IAIAssistantService → AIAssistantViewModel → IAIAssistantPanel
/// System 메시지 상태 업데이트를 IAIAssistantPanel로 전달
/// </summary>
public class AIAssistantUpdateSystemMessage
{
    /// <summary>
    /// 업데이트할 메시지 ID
    /// </summary>
    public string MessageId { get; }

    /// <summary>
    /// 실행 중 상태
    /// </summary>
    public bool IsRunning { get; }

    /// <summary>
    /// 취소됨 상태
    /// </summary>
    public bool IsCancelled { get; }

    /// <summary>
    /// 에러 발생 상태
    /// </summary>
    public bool HasError { get; }

    /// <summary>
    /// The cancelled and error flags default to false, so a plain call reports only the running
    /// state.
    /// </summary>
    public AIAssistantUpdateSystemMessage(string messageId, bool isRunning, bool isCancelled = false, bool hasError = false)
    {
        MessageId = messageId;
        IsRunning = isRunning;
        IsCancelled = isCancelled;
        HasError = hasError;
    }
}

/// <summary>
/// IAIAssistantService → AIAssistantViewModel → IAIAssistantPanel
/// System 메시지 제거를 IAIAssistantPanel로 전달
/// </summary>
public class AIAssistantRemoveSystemMessage
{
    /// <summary>
    /// 제거할 메시지 ID
    /// </summary>
    public string MessageId { get; }

    /// <summary>
    /// Removes the entry whose MessageId matches the one given when it was added.
    /// </summary>
    public AIAssistantRemoveSystemMessage(string messageId)
    {
        MessageId = messageId;
    }
}
