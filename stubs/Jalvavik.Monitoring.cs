// Stand-in for the maker's monitoring package (Jalvavik.Monitoring): writes through
// Microsoft.Extensions.Logging. A host registers it with AddMonitoringService().
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalvavik.Monitoring.Abstract;

public interface IMonitoringService
{
    void LogInformation(string message);
    void LogWarning(string message);
    void LogError(string message);
    void LogException(string message, Exception exception);
}

public interface IMonitoringService<T> : IMonitoringService
{
}

public class MonitoringService : IMonitoringService
{
    private readonly ILogger _logger;

    public MonitoringService(ILogger logger)
    {
        _logger = logger;
    }

    public void LogInformation(string message) => _logger.LogInformation("{Message}", message);

    public void LogWarning(string message) => _logger.LogWarning("{Message}", message);

    public void LogError(string message) => _logger.LogError("{Message}", message);

    public void LogException(string message, Exception exception) => _logger.LogError(exception, "{Message}", message);
}

public class MonitoringService<T> : MonitoringService, IMonitoringService<T>
{
    public MonitoringService(ILogger<T> logger) : base(logger)
    {
    }
}

public static class MonitoringServiceCollectionExtensions
{
    public static IServiceCollection AddMonitoringService(this IServiceCollection services)
    {
        services.AddSingleton(typeof(IMonitoringService<>), typeof(MonitoringService<>));
        return services.AddSingleton<IMonitoringService>(serviceProvider =>
            new MonitoringService(serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("Jalvavik.Monitoring")));
    }
}
