/*
 * Declares a parameterless Closed callback for dialog view models that implement it.
 */
namespace PELRELOR.ViewModel.DialogViewModel;

public interface IClosable
{
    void Closed();
}
