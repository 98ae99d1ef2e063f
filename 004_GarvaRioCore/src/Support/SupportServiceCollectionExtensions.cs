using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.Core.Support;

/// <summary>
/// Single registration point for cloud support, so a client app calls one line instead of
/// re-deriving the wiring of <see cref="SupportClient"/>, the queue and the sender.
/// </summary>
public static class SupportServiceCollectionExtensions
{
    /// <summary>
    /// Registers everything needed for cloud support, using the device info the caller supplies.
    ///
    /// Not registered here: ISupportAttachmentSource and IConnectivityService. Both are
    /// optional and resolved only if the platform has registered them.
    /// </summary>
    public static IServiceCollection AddChatSupport(this IServiceCollection services, SupportDeviceInfo device)
    {
        // Registered as the given instance, so every consumer gets the same device info.
        services.AddSingleton(device);
        // PortalApiService must be registered elsewhere, or resolving SupportClient throws. The
        // logger is optional and may be null.
        services.AddSingleton<SupportClient>(sp => new SupportClient(
            sp.GetRequiredService<PortalApiService>(),
            sp.GetService<ILoggerService>()));

        // Singleton, so the report view model and the background sender share one queue. The first
        // argument is always null here.
        services.AddSingleton(sp => new PendingReportQueue(null, sp.GetService<ILoggerService>()));
        services.AddSingleton<SupportBackgroundSender>(sp => new SupportBackgroundSender(
            sp.GetRequiredService<SupportClient>(),
            sp.GetRequiredService<PendingReportQueue>(),
            sp.GetService<IConnectivityService>(),
            sp.GetService<ILoggerService>()));

        // Transient: each resolve is a fresh view model, not a shared singleton.
        services.AddTransient(sp => new ReportProblemViewModel(
            sp.GetRequiredService<SupportClient>(),
            sp.GetRequiredService<PendingReportQueue>(),
            sp.GetRequiredService<SupportDeviceInfo>(),
            sp.GetService<ISupportAttachmentSource>(),
            sp.GetService<IConnectivityService>(),
            sp.GetService<ILoggerService>()));

        services.AddTransient(sp => new MyReportsViewModel(
            sp.GetRequiredService<SupportClient>(),
            sp.GetService<ISupportAttachmentSource>(),
            sp.GetService<ILoggerService>()));

        // Returns the same collection, so calls can be chained.
        return services;
    }
}
