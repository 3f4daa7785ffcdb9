/*
 * Configurator contract, registered as a scoped service configurator, exposing the connection
 * string and driver type.
 */
using Jalvavik.Api.Data.Provider;
using Jalvavik.Core.Utils;

namespace Jalvavik.Api.Webhook.Infrastructure;

public interface IApiWebhookInfrastructureConfigurator: IServiceConfigurator
{
    string                ConnectionString          { get; }
    UnitOfWorkDriverType  DriverType                { get; }
}
