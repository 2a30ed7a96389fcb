/*
 * Carries the DocumentVM that became active, in a positional record with init-only properties.
 */
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.ViewModel.Message;

public sealed record DocumentActivatedMessage(DocumentVM Document);
