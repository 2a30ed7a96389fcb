/*
 * Declares a parameterless Initialize call for dialog view models that implement it.
 */
namespace PELRELOR.ViewModel.DialogViewModel;

public interface IInitializable
{
    void Initialize();
}
