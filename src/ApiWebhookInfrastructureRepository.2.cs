/*
 * Reads and writes webhook receivers, groups and retries with Dapper over one injected
 * transaction. Every method runs on that same IDbTransaction, so commit, rollback and disposal
 * belong to whoever registered it under its key; the repository only issues statements. The SQL is
 * shared between MySQL and PostgreSQL except where the driver options add a JSONB cast. Write
 * methods return the row count reported by ExecuteAsync, so 0 means no row matched.
 */
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Provider;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Defines methods for interacting with the webhook repository
/// </summary>
internal class ApiWebhookInfrastructureRepository : IApiWebhookInfrastructureRepository
{
    /// <summary>
    /// Keyed service shared with the rest of the unit of work. All queries here run inside this
    /// transaction.
    /// </summary>
    private readonly IDbTransaction _transaction;
    /// <summary>
    /// Only DriverType is read, to choose the PostgreSQL-specific SQL.
    /// </summary>
    private readonly ApiUnitOfWorkDbDriverOptions _dbDriverOptions;

    public ApiWebhookInfrastructureRepository(
        [FromKeyedServices("ApiWebHookUnitOfWorkTransaction")] IDbTransaction transaction,
        [FromKeyedServices("ApiWebHookDbDriverOptions")] ApiUnitOfWorkDbDriverOptions dbDriverOptions)
    {
        _transaction = transaction;
        _dbDriverOptions = dbDriverOptions;
    }

    /// <summary>
    /// Channel is compared as text, so channel.ToString() must produce the same string the mapper
    /// stores with its explicit string cast, or no rows match.
    /// </summary>
    public async Task<IEnumerable<WebhookReceiverEntity>> GetWebhookReceiversByKeyAsync(string receiverKey, ApiWebhookInfrastructureChannel channel)
    {
        var query = $@"SELECT * FROM WebhookReceiver WHERE ReceiverKey = @ReceiverKey AND Channel = @Channel";
        return await _transaction.QueryAsync<WebhookReceiverEntity>(query, new { ReceiverKey = receiverKey, Channel = channel.ToString() });
    }

    /// <summary>
    /// Returns null when no receiver has the Id.
    /// </summary>
    public async Task<WebhookReceiverEntity?> GetWebhookReceiverByIdAsync(string id)
    {
        var query = $@"SELECT * FROM WebhookReceiver WHERE Id = @Id";
        return await _transaction.QueryFirstOrDefaultAsync<WebhookReceiverEntity>(query, new { Id = id });
    }

    /// <summary>
    /// Builds a paged query and a count query with the same filters, so the total covers all
    /// matching rows while the list holds one page. Example: begin 20 and count 10 return the 21st
    /// to 30th newest receivers, and totalCount equals all matches.
    /// </summary>
    public async Task<(int, IEnumerable<WebhookReceiverEntity>)> ListWebhookReceiversAsync(string receiverKey, ApiWebhookInfrastructureChannel? channel, int begin, int count)
    {
        var query = $@"SELECT * FROM WebhookReceiver WHERE ReceiverKey = @ReceiverKey";
        var countQuery = $@"SELECT Count(*) FROM WebhookReceiver WHERE ReceiverKey = @ReceiverKey";

        var parameters = new Dictionary<string, object>
        {
            { "ReceiverKey", receiverKey },
            { "Limit", count },
            { "Offset", begin }
        };

        // A null channel leaves both queries unfiltered by channel.
        if (channel != null)
        {
            query += " AND Channel = @Channel";
            countQuery += " AND Channel = @Channel";
            parameters.Add("Channel", channel.ToString());
        }

        // Paging is added only to the row query. LIMIT and OFFSET work on both supported
        // databases.
        query += " ORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset";

        var webhookReceivers = await _transaction.QueryAsync<WebhookReceiverEntity>(query, parameters);
        var totalCount = await _transaction.ExecuteScalarAsync<int>(countQuery, parameters);

        return (totalCount, webhookReceivers);
    }

    /// <summary>
    /// The entity's own CreatedAt and UpdatedAt are inserted, so the column defaults are not used.
    /// </summary>
    public async Task<int> CreateWebhookReceiverAsync(WebhookReceiverEntity webhookReceiver)
    {
        var query = $@"
            INSERT INTO WebhookReceiver (Id, ReceiverKey, Channel, WebhookUrl, SecretKey, CreatedAt, UpdatedAt)
            VALUES (@Id, @ReceiverKey, @Channel, @WebhookUrl, @SecretKey, @CreatedAt, @UpdatedAt)";
        return await _transaction.ExecuteAsync(query, webhookReceiver);
    }

    /// <summary>
    /// CreatedAt is not in the SET list, so it keeps its inserted value.
    /// </summary>
    public async Task<int> UpdateWebhookReceiverAsync(WebhookReceiverEntity webhookReceiver)
    {
        var query = $@"UPDATE WebhookReceiver
            SET ReceiverKey = @ReceiverKey, Channel = @Channel, WebhookUrl = @WebhookUrl, SecretKey = @SecretKey, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        return await _transaction.ExecuteAsync(query, webhookReceiver);
    }

    /// <summary>
    /// The foreign keys use ON DELETE RESTRICT, so this fails while groups or retries still
    /// reference the receiver.
    /// </summary>
    public async Task<int> DeleteWebhookReceiverAsync(string id)
    {
        var query = $@"DELETE FROM WebhookReceiver WHERE Id = @Id";
        return await _transaction.ExecuteAsync(query, new { Id = id });
    }

    public async Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByReceiverIdAsync(string receiverId)
    {
        var query = $@"SELECT * FROM WebhookGroup WHERE ReceiverId = @ReceiverId ORDER BY CreatedAt DESC";
        return await _transaction.QueryAsync<WebhookGroupEntity>(query, new { ReceiverId = receiverId });
    }

    public async Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByGroupKeyAsync(string groupKey)
    {
        var query = $@"SELECT * FROM WebhookGroup WHERE GroupKey = @GroupKey ORDER BY CreatedAt DESC";
        return await _transaction.QueryAsync<WebhookGroupEntity>(query, new { GroupKey = groupKey });
    }

    public async Task<int> CreateWebhookGroupAsync(WebhookGroupEntity webhookGroup)
    {
        var query = $@"
            INSERT INTO WebhookGroup (Id, ReceiverId, GroupKey, CreatedAt, UpdatedAt)
            VALUES (@Id, @ReceiverId, @GroupKey, @CreatedAt, @UpdatedAt)";
        return await _transaction.ExecuteAsync(query, webhookGroup);
    }

    public async Task<int> UpdateWebhookGroupAsync(WebhookGroupEntity webhookGroup)
    {
        var query = $@"
            UPDATE WebhookGroup
            SET ReceiverId = @ReceiverId, GroupKey = @GroupKey, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        return await _transaction.ExecuteAsync(query, webhookGroup);
    }

    public async Task<int> DeleteWebhookGroupAsync(string id)
    {
        var query = $@"DELETE FROM WebhookGroup WHERE Id = @Id";
        return await _transaction.ExecuteAsync(query, new { Id = id });
    }

    /// <summary>
    /// Returns undelivered retries with any RetryCount, earliest RetryAt first.
    /// </summary>
    public async Task<IEnumerable<WebhookRetryEntity>> GetPendingWebhookRetriesAsync()
    {
        var query = $@"SELECT * FROM WebhookRetry WHERE Delivered = false ORDER BY RetryAt ASC";
        return await _transaction.QueryAsync<WebhookRetryEntity>(query);
    }

    /// <summary>
    /// Returns undelivered retries whose RetryAt is at or before the cutoff and that have fewer
    /// than 5 recorded attempts. Example: a row with RetryCount 4, RetryAt 10:00 and a cutoff of
    /// 10:05 is returned, but the same row at RetryCount 5 is not.
    /// </summary>
    public async Task<IEnumerable<WebhookRetryEntity>> GetWebhookRetriesDueForRetryAsync(DateTime beforeDateTime)
    {
        var query = $@"SELECT * FROM WebhookRetry
WHERE RetryCount < 5
    AND Delivered = false
    AND RetryAt <= @BeforeDateTime
ORDER BY RetryAt ASC";
        return await _transaction.QueryAsync<WebhookRetryEntity>(query, new { BeforeDateTime = beforeDateTime });
    }

    /// <summary>
    /// Dapper runs the INSERT once per element of the sequence and sums the affected rows. An empty
    /// sequence inserts nothing and returns 0.
    /// </summary>
    public async Task<int> BatchCreateWebhookRetryAsync(IEnumerable<WebhookRetryEntity> webhookRetry)
    {
        // On PostgreSQL the JSON string parameter needs a ::jsonb cast to fit the JSONB column; on
        // MySQL no suffix is added.
        var jsonb = _dbDriverOptions.DriverType == UnitOfWorkDriverType.PostgreSql ? "::jsonb" : "";

        var query = $@"
            INSERT INTO WebhookRetry (Id, ReceiverId, WebhookContent, Delivered, RetryCount, RetryAt, CreatedAt, UpdatedAt)
            VALUES (@Id, @ReceiverId, @WebhookContent" + jsonb + ", @Delivered, @RetryCount, @RetryAt, @CreatedAt, @UpdatedAt)";
        return await _transaction.ExecuteAsync(query, webhookRetry);
    }

    public async Task<int> UpdateWebhookRetryAsync(WebhookRetryEntity webhookRetry)
    {
        // Same driver-dependent cast as the batch insert.
        var jsonb = _dbDriverOptions.DriverType == UnitOfWorkDriverType.PostgreSql ? "::jsonb" : "";

        var query = $@"
            UPDATE WebhookRetry
            SET ReceiverId = @ReceiverId, WebhookContent = @WebhookContent" + jsonb + @",
                Delivered = @Delivered, RetryCount = @RetryCount, RetryAt = @RetryAt, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        return await _transaction.ExecuteAsync(query, webhookRetry);
    }

    public async Task<int> DeleteWebhookRetryAsync(string id)
    {
        var query = $@"DELETE FROM WebhookRetry WHERE Id = @Id";
        return await _transaction.ExecuteAsync(query, new { Id = id });
    }
}
