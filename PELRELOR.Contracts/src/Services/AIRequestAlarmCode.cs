namespace PELRELOR.Contracts.Services;

/// <summary>
/// Ready while a streamed reply is in progress, Complete once it has ended.
/// </summary>
public enum StreamState { Ready, Complete }

public enum AIRequestAlarmCode
{
    None = 0,

    /// <summary>
    /// Requested Message empty
    /// </summary>
    EmptyText = 1,

    /// <summary>
    /// Insufficient cash to process this request
    /// </summary>
    InsufficientCash = 2,
    /// <summary>
    /// The model could not take the request at this time.
    /// </summary>
    BusyModel = 3,

    /// <summary>
    /// Requested Model not found
    /// </summary>
    InvalidModel = 4,

    /// <summary>
    /// Other error occurred
    /// </summary>
    OtherError = 5
}
