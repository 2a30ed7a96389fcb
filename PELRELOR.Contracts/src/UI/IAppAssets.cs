/*
 * Contract exposing the URI string of the default user image asset.
 */
namespace PELRELOR.Contracts.UI;

public interface IAppAssets
{
    string DefaultUserImageUri { get; }
}
