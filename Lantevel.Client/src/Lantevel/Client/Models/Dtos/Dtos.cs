namespace Lantevel.Client.Models.Dtos;

// Answers of the Refit calls that nothing in the app makes yet; no caller reads a member, so they
// carry none.

/// <summary>Answer of POST /request/cash/sub.</summary>
public class CashDto
{
}

/// <summary>Answer of POST /conversation/end.</summary>
public class TalkGymEndConversationResponseDto
{
}
