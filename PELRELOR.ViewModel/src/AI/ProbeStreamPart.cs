/*
 * Immutable pair of a stream kind and its text.
 */
namespace PELRELOR.ViewModel.AI;

public sealed record ProbeStreamPart(
    ProbeStreamKind Kind,
    string Text);
