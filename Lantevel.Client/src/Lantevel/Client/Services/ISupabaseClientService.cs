using Lantevel.Client.Models.Responses;
using Supabase;

namespace Lantevel.Client.Services;

/// <summary>
/// Builds a Supabase client from a ConfigureResponse and exposes it with an initialized flag.
/// </summary>
public interface ISupabaseClientService
{
    Supabase.Client Client { get; }
    Task<Supabase.Client> InitializeAsync(ConfigureResponse config);
    bool IsInitialized { get; }
}
