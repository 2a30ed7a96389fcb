/*
 * Response of a negotiation call giving an absolute URL plus Sid, Role, Id and Name; every string
 * defaults to empty.
 */
namespace PELRELOR.Contracts.Services
{
    public sealed class NegotiateResponse
    {
        public string AbsoluteUrl { get; set; } = string.Empty;
        public string Sid { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
