/*
 * Creates, for MySQL, the same receiver, group and retry tables and indexes as the PostgreSQL
 * migrator, and uses the same migration-history table name. Timestamps are DATETIME, and UpdatedAt
 * also has ON UPDATE CURRENT_TIMESTAMP, so MySQL refreshes it whenever a row changes and the
 * statement does not set it. Retry content is a JSON column, which takes the JSON text the
 * repository binds without a cast. Receivers come first because both other tables reference
 * WebhookReceiver.Id with ON DELETE RESTRICT.
 */
using Dapper.Transaction;

using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;

using System.Data;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// MySql data migrator
/// </summary>
internal class ApiWebHookInfrastructureMySqlDataMigrator : BaseDapperMySqlDataMigrator
{
    /// <summary>
    /// Get migrator history table name
    /// </summary>
    public override string MigrationTableName => "WebHookInfrastructureMigrationHistory";

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="monitoring"></param>
    public ApiWebHookInfrastructureMySqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    /// <summary>
    /// Apply init script
    /// </summary>
    /// <param name="transaction"></param>
    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // Turns off autocommit for the session before the table statements run. The PostgreSQL
        // script has no matching step.
        _ = transaction.Execute("SET autocommit = 0");

        // WebhookReceiver
        _ = transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WebhookReceiver (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverKey VARCHAR(50) NOT NULL,
    Channel VARCHAR(50) NOT NULL,
    WebhookUrl VARCHAR(2024) NOT NULL,
    SecretKey VARCHAR(1024) NOT NULL,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)");
        // Speeds up the receiver lookups and listings that filter on ReceiverKey.
        _ = transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_webhookReceiver_ReceiverKey ON WebhookReceiver (ReceiverKey)");

        // WebhookGroup
        _ = transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WebhookGroup (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverId VARCHAR(36) NOT NULL,
    GroupKey VARCHAR(50) NOT NULL,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (ReceiverId) REFERENCES WebhookReceiver (Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");
        // Indexes the foreign key that the listing of a receiver's groups filters on.
        _ = transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_webhookGroup_ReceiverId ON WebhookGroup (ReceiverId)");

        // WebhookRetry
        _ = transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WebhookRetry (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverId VARCHAR(36) NOT NULL,
    WebhookContent JSON NOT NULL,
    Delivered BOOLEAN NOT NULL,
    RetryCount INT NOT NULL,
    RetryAt DATETIME NOT NULL,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (ReceiverId) REFERENCES WebhookReceiver (Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");
        // Four index statements go in a single Execute call, separated by semicolons. They cover
        // the columns the retry queries filter and sort on.
        _ = transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_webhookretry_ReciverId ON WebhookRetry (ReceiverId);
CREATE INDEX IF NOT EXISTS idx_webhookretry_Delivered ON WebhookRetry (Delivered);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryCount ON WebhookRetry (RetryCount);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryAt ON WebhookRetry (RetryAt)");
    }
}
