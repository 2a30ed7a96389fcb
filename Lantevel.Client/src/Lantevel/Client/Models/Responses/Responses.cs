namespace Lantevel.Client.Models.Responses;

// Answers of the Refit calls that nothing in the app makes yet; no caller reads a member, so they
// carry none.

/// <summary>Answer of POST /conversation.</summary>
public class TalkGymConversationResponse
{
}

/// <summary>One entry of GET /avatars.</summary>
public class TalkGymAvatarDto
{
}

/// <summary>Answer of POST /File/upload-and-transcribe.</summary>
public class UploadResponse
{
}
