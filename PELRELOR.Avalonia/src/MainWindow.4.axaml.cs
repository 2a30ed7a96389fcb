using Avalonia.Controls;
using PELRELOR.Avalonia.Services;

namespace PELRELOR.Avalonia
{
    public partial class MainWindow : Window, ITerminableWorkspace
    {
    }
}
