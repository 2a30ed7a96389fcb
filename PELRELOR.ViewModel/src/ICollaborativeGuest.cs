namespace PELRELOR.ViewModel;

/// <summary>
/// A document that joins a session someone else shares.
/// </summary>
public interface ICollaborativeGuest : ICollaborative
{
}
