using Microsoft.Extensions.DependencyInjection;

namespace PELRELOR.ViewModel;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 로컬 실행에 필요한 ViewModel을 등록한다.
    /// </summary>
    public static IServiceCollection AddPelrelorLocalViewModels(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Local-run registrations; singletons are shared across every resolution from the
        // container.
        services.AddSingleton<DialogViewModel.CustomizingVM>();
        services.AddSingleton<DialogViewModel.MacroDlgVM>();
        services.AddSingleton<ToolWindowViewModel.COMPortExplorerVM>();
        services.AddSingleton<ToolWindowViewModel.EncoderVM>();
        services.AddSingleton<ToolWindowViewModel.OutputVM>();
        services.AddSingleton<ToolWindowViewModel.LocalDataSenderVM>();
        services.AddSingleton<ToolWindowViewModel.LocalSessionManagerVM>();
        services.AddSingleton<ToolWindowViewModel.LocalLogCatalogVM>();
        return services;
    }

    /// <summary>
    /// MainWindowVM와 도구창/다이얼로그 ViewModel을 등록한다.
    /// </summary>
    public static IServiceCollection AddPelrelorViewModels(this IServiceCollection services)
    {
        // Some types are also registered by AddPelrelorLocalViewModels; calling both adds a second
        // descriptor, and a single-service resolve takes the last registration.
        ArgumentNullException.ThrowIfNull(services);

        // 1) 로그 매니저 (Singleton)
        services.AddSingleton<ToolWindowViewModel.LogManagerVM>();

        // 2) 도구창
        services.AddTransient<DialogViewModel.CommTestConfigVM>();
        // Transient types get a fresh instance per resolution, so their state is not shared
        // between windows.
        services.AddTransient<ToolWindowViewModel.DataSenderVM>();
        // Singletons here keep state for the whole container lifetime.
        services.AddSingleton<ToolWindowViewModel.LiveChatVM>();
        services.AddTransient<DialogViewModel.NordicDFUTestVM>();
        services.AddSingleton<ToolWindowViewModel.AIAssistantVM>();
        services.AddSingleton<ToolWindowViewModel.EncoderVM>();
        services.AddSingleton<ToolWindowViewModel.SessionManagerVM>();
        services.AddSingleton<ToolWindowViewModel.OutputVM>();
        services.AddSingleton<ToolWindowViewModel.COMPortExplorerVM>();

        // 3) MainWindowVM (Singleton)
        services.AddSingleton<MainWindowVM>();

        // 4) 다이얼로그 VM (Transient or Singleton을 케이스별로)
        services.AddTransient<DialogViewModel.FileDiffSelectorVM>();
        services.AddSingleton<DialogViewModel.StoreDlgVM>();
        services.AddSingleton<DialogViewModel.CreditLogDlgVM>();
        services.AddSingleton<DialogViewModel.MacroDlgVM>();
        services.AddSingleton<DialogViewModel.CustomizingVM>();
        services.AddSingleton<DialogViewModel.NewConnectionDlgVM>();
        services.AddSingleton<DialogViewModel.COMPortStealVM>();

        // 5) 로그인 세션 유지 서비스 (Singleton)
        services.AddSingleton<Auth.LoginSessionKeeper>();
        return services;
    }
}
