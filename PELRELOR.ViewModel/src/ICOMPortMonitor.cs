/*
 * Exposes the list of COM port view models that a monitor holds.
 */
using System.Collections.Generic;

namespace PELRELOR.ViewModel
{
    using PELRELOR.ViewModel.ToolWindowViewModel;

    public interface ICOMPortMonitor
    {
        public IList<COMPortVM> AllCOMPorts { get; }
    }
}
