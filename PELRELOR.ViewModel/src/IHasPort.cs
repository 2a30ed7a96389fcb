/*
 * Marks an object that exposes its PortVM.
 */
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel
{
    public interface IHasPort
    {
        public PortVM PortVM { get; }
    }
}
