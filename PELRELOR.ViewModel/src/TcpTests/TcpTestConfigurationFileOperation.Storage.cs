/*
 * Holds a TCP test configuration together with a source string, as an immutable record.
 */
using PELRELOR.ViewModel.DialogViewModel;

namespace PELRELOR.ViewModel.TcpTests;

public sealed record TcpTestSavedConfiguration(CommTestConfigData Configuration, string Source);
