/*
 * Request message for the toolkit messenger: the sender supplies the Sid, user id and role, and
 * the recipient that handles the request replies with a ParticipantItem.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using PELRELOR.Contracts.Services;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    public sealed class GetParticipant : RequestMessage<ParticipantItem>
    {
        public string Sid { get; } = string.Empty;

        public string UserId { get; } = string.Empty;

        public string Role { get; } = string.Empty;

        public GetParticipant(string sid, string userId, string role)
        {
            Sid = sid;
            UserId = userId;
            Role = role;
        }
    }
}
