/*
 * A document with a PortVM and a Connected flag that raises property-change notifications and
 * accepts bytes for its port asynchronously.
 */
using System.ComponentModel;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.DocumentViewModel;

public interface IConnectedSerialDocument : INotifyPropertyChanged
{
    PortVM PortVM { get; }
    bool Connected { get; }
    Task InputDataToPortAsync(ReadOnlyMemory<byte> data);
}
