/*
 * Tells whether a local connection uses a serial port or TCP.
 */
namespace PELRELOR.ViewModel.DocumentViewModel;

public enum LocalConnectionKind
{
    Serial,
    Tcp
}
