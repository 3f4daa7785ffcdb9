/*
 * Shared keys that tie the keyed unit of work, migrator and driver options registrations to their
 * resolutions, plus the cap on failed delivery attempts.
 */
namespace Jalvavik.Api.Webhook.Infrastructure;

public static class ApiWebHookInfrastructureConsts
{
    public const string UnitOfWorkName                   = "ApiWebHookUnitOfWork";
    public const string DbMigratorName                   = "ApiWebHookDbMigrator";
    public const string DbDriverOptions                  = "ApiWebHookDbDriverOptions";
    public const int    MAX_WEBHOOK_RETRY_ATTEMPTS      = 5;
}
