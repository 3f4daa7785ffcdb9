/*
 * Creates the MySQL schema for webhook storage inside the transaction the base migrator passes in.
 * WebhookReceiver is created first because WebhookGroup and WebhookRetry both declare foreign keys
 * to its Id, so reordering these statements would break table creation. Each index is created
 * after the table it covers. MigrationTableName names the history table the base class uses.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;
using System.Data;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Provides MySQL data migration functionality for the API webhook infrastructure extension
/// </summary>
internal class ApiWebHookInfrastructureMySqlDataMigrator : BaseDapperMySqlDataMigrator
{
    /// <summary>
    /// Gets the migration table name
    /// </summary>
    public override string MigrationTableName => "WebHookInfrastructureMigrationHistory";

    /// <summary>
    /// Initialize a new instance of <see cref="ApiWebHookInfrastructureMySqlDataMigrator"/> class
    /// </summary>
    /// <param name="monitoring">The monitoring service instance</param>
    public ApiWebHookInfrastructureMySqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // Turns off MySQL autocommit for the session before the schema statements run.
        transaction.Execute($@"SET autocommit = 0");

        // VARCHAR(36) fits a hyphenated GUID string such as the mapper's
        // Guid.NewGuid().ToString(), which is 32 hex digits plus 4 hyphens. UpdatedAt refreshes
        // itself on every row update.
        transaction.Execute($@"
CREATE TABLE IF NOT EXISTS WebhookReceiver (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverKey VARCHAR(50) NOT NULL,
    Channel VARCHAR(50) NOT NULL,
    WebhookUrl VARCHAR(2024) NOT NULL,
    SecretKey VARCHAR(1024) NOT NULL,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)");

        transaction.Execute($@"
CREATE INDEX IF NOT EXISTS idx_webhookReceiver_ReceiverKey ON WebhookReceiver (ReceiverKey)");

        // ON DELETE RESTRICT makes deleting a receiver fail while any group still points at it. ON
        // UPDATE CASCADE carries an Id change into ReceiverId.
        transaction.Execute($@"
CREATE TABLE IF NOT EXISTS WebhookGroup (
    Id VARCHAR(36) NOT NULL PRIMARY KEY,
    ReceiverId VARCHAR(36) NOT NULL,
    GroupKey VARCHAR(50) NOT NULL,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (ReceiverId) REFERENCES WebhookReceiver (Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        transaction.Execute($@"
CREATE INDEX IF NOT EXISTS idx_webhookGroup_ReceiverId ON WebhookGroup (ReceiverId)");

        // The JSON column type makes MySQL reject WebhookContent that is not valid JSON.
        transaction.Execute($@"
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

        // These four indexes cover the columns the retry queries filter and sort on: ReceiverId,
        // Delivered, RetryCount and RetryAt.
        transaction.Execute($@"
CREATE INDEX IF NOT EXISTS idx_webhookretry_ReciverId ON WebhookRetry (ReceiverId);
CREATE INDEX IF NOT EXISTS idx_webhookretry_Delivered ON WebhookRetry (Delivered);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryCount ON WebhookRetry (RetryCount);
CREATE INDEX IF NOT EXISTS idx_webhookretry_RetryAt ON WebhookRetry (RetryAt)");
    }
}
