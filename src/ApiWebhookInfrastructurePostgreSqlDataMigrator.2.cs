/*
 * Creates the same three tables and indexes as the MySQL migrator, in PostgreSQL syntax, and
 * shares its history table name. Timestamps are TIMESTAMPTZ and WebhookContent is JSONB. Unlike
 * the MySQL schema, UpdatedAt has no automatic refresh on update, so the stored value is whatever
 * the repository writes. Table order again follows the foreign keys: receivers come before groups
 * and retries.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;
using System.Data;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Provides PostgreSQL data migration functionality for the API webhook infrastructure extension
/// </summary>
internal class ApiWebHookInfrastructurePostgreSqlDataMigrator : BaseDapperPostgreSqlDataMigrator
{
    /// <summary>
    /// Gets the migration table name
    /// </summary>
    public override string MigrationTableName => "WebHookInfrastructureMigrationHistory";

    /// <summary>
    /// Initialize a new instance of <see cref="ApiWebHookInfrastructurePostgreSqlDataMigrator"/> class
    /// </summary>
    /// <param name="monitoring">The monitoring service instance</param>
    public ApiWebHookInfrastructurePostgreSqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // Column sizes match the MySQL schema, so the same entities fit on either database.
        transaction.Execute($@"
CREATE TABLE IF NOT EXISTS WebhookReceiver (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverKey VARCHAR(50) NOT NULL,
    Channel VARCHAR(50) NOT NULL,
    WebhookUrl VARCHAR(2024) NOT NULL,
    SecretKey VARCHAR(1024) NOT NULL,
    CreatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP
)");

        transaction.Execute($@"
CREATE INDEX IF NOT EXISTS idx_webhookReceiver_ReceiverKey ON WebhookReceiver (ReceiverKey)");

        // RESTRICT blocks deleting a receiver that still has groups. CASCADE on update follows Id
        // changes into ReceiverId.
        transaction.Execute($@"
CREATE TABLE IF NOT EXISTS WebhookGroup (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverId VARCHAR(36) NOT NULL,
    GroupKey VARCHAR(50) NOT NULL,
    CreatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (ReceiverId) REFERENCES WebhookReceiver (Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        // Supports the lookup of groups by ReceiverId.
        transaction.Execute($@"
CREATE INDEX IF NOT EXISTS idx_webhookReceiver_ReceiverId ON WebhookGroup (ReceiverId)");

        // JSONB rejects invalid JSON and does not accept a plain text parameter without a cast.
        // That is why the repository appends ::jsonb when it writes WebhookContent on PostgreSQL.
        transaction.Execute($@"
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

        transaction.Execute($@"
CREATE INDEX IF NOT EXISTS idx_webhookretry_ReciverId ON WebhookRetry (ReceiverId);
CREATE INDEX IF NOT EXISTS idx_webhookretry_Delivered ON WebhookRetry (Delivered);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryCount ON WebhookRetry (RetryCount);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryAt ON WebhookRetry (RetryAt)");
    }
}
