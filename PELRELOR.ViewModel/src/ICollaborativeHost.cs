namespace PELRELOR.ViewModel;

/// <summary>
/// A document that shares its own session with guests.
/// </summary>
public interface ICollaborativeHost : ICollaborative
{
}
