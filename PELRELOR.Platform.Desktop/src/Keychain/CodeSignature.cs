namespace PELRELOR.Platform.Desktop.Keychain;

/// <summary>
/// What the keychain knows about the signature of the code that is running.
/// </summary>
/// <param name="Identifier">
/// The identifier the executable was signed with, or <c>null</c> when it is unsigned.
/// </param>
/// <param name="TeamIdentifier">
/// The signing team, or <c>null</c>/empty for an ad-hoc signature.
/// </param>
/// <param name="DesignatedRequirement">
/// The requirement keychain ACLs are bound to, for example
/// <c>anchor apple generic and certificate leaf[subject.OU] = "…"</c>, or <c>null</c> when there is
/// none. Two builds may share an identifier and still differ here, so this is what decides.
/// </param>
internal sealed record CodeSignature(
    string Identifier,
    string? TeamIdentifier,
    string? DesignatedRequirement);
