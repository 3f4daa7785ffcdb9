/*
 * Shared keys that tie each keyed registration to its later resolution, plus the failure count at
 * which a webhook stops being rescheduled.
 */
namespace Jalvavik.Api.Webhook.Infrastructure;

public static class ApiWebHookInfrastructureConsts
{
    public const string UnitOfWorkName = "ApiWebHookUnitOfWork";
    public const string UnitOfWorkTransactionName = "ApiWebHookUnitOfWorkTransaction";

    public const string DbMigratorName = "ApiWebHookDbMigrator";
    public const string DbDriverOptions = "ApiWebHookDbDriverOptions";
    
    public const int MAX_WEBHOOK_RETRY_ATTEMPTS = 5;
}
