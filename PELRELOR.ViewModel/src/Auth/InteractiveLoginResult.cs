/*
 * Immutable login result with outcome, optional error, could-not-start flag.
 */
namespace PELRELOR.ViewModel.Auth;

public sealed record InteractiveLoginResult(
    InteractiveLoginOutcome Outcome,
    string? ErrorMessage = null,
    bool CouldNotStart = false);
