/*
 * Creates the receiver, group and retry tables and their indexes on PostgreSQL, and records the
 * run under this module's own migration-history table. Every statement uses IF NOT EXISTS, so
 * running the script on a database that already has these objects leaves them unchanged. Receivers
 * must be created first, because groups and retries each hold a foreign key to WebhookReceiver.Id.
 * Retry content is stored as JSONB, which is why the repository casts that parameter on
 * PostgreSQL.
 */
using Dapper.Transaction;

using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;

using System.Data;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// PostgreSQL data migrator
/// </summary>
internal class ApiWebHookInfrastructurePostgreSqlDataMigrator : BaseDapperPostgreSqlDataMigrator
{
    /// <summary>
    /// Get migrator history table name
    /// </summary>
    public override string MigrationTableName => "WebHookInfrastructureMigrationHistory";

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="monitoring"></param>
    public ApiWebHookInfrastructurePostgreSqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    /// <summary>
    /// Apply init script
    /// </summary>
    /// <param name="transaction"></param>
    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // WebhookReceiver
        _ = transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WebhookReceiver (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverKey VARCHAR(50) NOT NULL,
    Channel VARCHAR(50) NOT NULL,
    WebhookUrl VARCHAR(2024) NOT NULL,
    SecretKey VARCHAR(1024) NOT NULL,
    CreatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP
)");
        // Backs the repository lookups and listings that filter receivers by ReceiverKey.
        _ = transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_webhookReceiver_ReceiverKey ON WebhookReceiver (ReceiverKey)");

        // WebhookGroup
        _ = transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WebhookGroup (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverId VARCHAR(36) NOT NULL,
    GroupKey VARCHAR(50) NOT NULL,
    CreatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (ReceiverId) REFERENCES WebhookReceiver (Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");
        // Indexes the group's ReceiverId foreign key, which the repository filters on when it
        // lists a receiver's groups.
        _ = transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_webhookReceiver_ReceiverId ON WebhookGroup (ReceiverId)");

        // WebhookRetry
        _ = transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WebhookRetry (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverId VARCHAR(36) NOT NULL,
    WebhookContent JSONB NOT NULL,
    Delivered BOOLEAN NOT NULL,
    RetryCount INT NOT NULL,
    RetryAt TIMESTAMPTZ NOT NULL,
    CreatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (ReceiverId) REFERENCES WebhookReceiver (Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");
        // One Execute call sends four CREATE INDEX statements separated by semicolons. They cover
        // the columns the retry queries filter or sort on: receiver, delivery flag, attempt count
        // and due time.
        _ = transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_webhookretry_ReciverId ON WebhookRetry (ReceiverId);
CREATE INDEX IF NOT EXISTS idx_webhookretry_Delivered ON WebhookRetry (Delivered);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryCount ON WebhookRetry (RetryCount);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryAt ON WebhookRetry (RetryAt)");
    }
}
