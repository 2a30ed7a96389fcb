/*
 * An asynchronous save-as operation for objects that support it.
 */
using System.Threading.Tasks;

namespace PELRELOR.ViewModel
{
    public interface ISaveAsable
    {
        Task SaveAsAsync();
    }
}
