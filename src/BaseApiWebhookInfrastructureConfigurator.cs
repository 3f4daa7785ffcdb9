/*
 * Abstract base that host applications derive from to supply the connection string, database
 * driver and unit of work setup used by AddApiWebhookInfrastructure.
 */
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Webhook.Infrastructure;

public abstract class BaseApiWebhookInfrastructureConfigurator: IApiWebhookInfrastructureConfigurator
{
    public abstract string                ConnectionString          { get; }
    public abstract UnitOfWorkDriverType  DriverType                { get; }
    public abstract void ConfigureUnitOfWorkProvider( ApiUnitOfWorkOptions<System.Data.IDbTransaction> options );
}
