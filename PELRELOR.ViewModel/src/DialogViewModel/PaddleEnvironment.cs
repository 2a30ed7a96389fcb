/*
 * A two-value choice between the Sandbox and Live environments.
 */
namespace PELRELOR.ViewModel.DialogViewModel;

public enum PaddleEnvironment
{
    Sandbox,
    Live
}
