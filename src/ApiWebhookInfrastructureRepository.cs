/*
 * Reads and writes receiver, group and retry rows with hand-written SQL through Dapper. Each call
 * runs inside a callback handed to a keyed unit of work: ReadAsync for queries and WriteAsync for
 * changes. Every write reports success as whether at least one row was affected, so an update or
 * delete whose Id matches nothing returns false. The SQL is shared by PostgreSQL and MySQL, and
 * the driver options matter only for retries, where PostgreSQL needs a jsonb cast. Every select
 * uses SELECT *, so rows map to entities by column name.
 */
using Dapper.Transaction;

using Microsoft.Extensions.DependencyInjection;

using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Provider;

using System.Data;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Webhook infrastructure repository
/// </summary>
internal class ApiWebhookInfrastructureRepository : IApiWebhookInfrastructureRepository
{
    /// <summary>
    /// All SQL below runs on a transaction supplied by this unit of work. The repository never
    /// opens a connection itself.
    /// </summary>
    private readonly IUnitOfWork<IDbTransaction> _unitOfWork;
    /// <summary>
    /// Read only to decide whether the retry SQL needs the PostgreSQL jsonb cast.
    /// </summary>
    private readonly ApiUnitOfWorkDbDriverOptions _dbDriverOptions;

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <param name="dbDriverOptions"></param>
    public ApiWebhookInfrastructureRepository(
        [FromKeyedServices(ApiWebHookInfrastructureConsts.UnitOfWorkName)] IUnitOfWork<IDbTransaction> unitOfWork,
        [FromKeyedServices(ApiWebHookInfrastructureConsts.DbDriverOptions)] ApiUnitOfWorkDbDriverOptions dbDriverOptions)
    {
        // Both dependencies are resolved by key, so this repository gets the webhook module's own
        // unit of work and driver options.
        _unitOfWork = unitOfWork;
        _dbDriverOptions = dbDriverOptions;
    }

    #region Webhook Receivers
    /// <summary>
    /// Get webhook receiver by key and channel
    /// </summary>
    /// <param name="receiverKey"></param>
    /// <param name="channel"></param>
    /// <returns></returns>
    public async Task<IEnumerable<WebhookReceiverEntity>> GetWebhookReceiversByKeyAsync(string receiverKey, ApiWebhookInfrastructureChannel channel)
    {
        // Channel is compared by its string form, so a row matches only if its stored Channel text
        // equals channel.ToString(). Several receivers can share a key and channel, so the result
        // is a sequence.
        const string query = @"SELECT * FROM WebhookReceiver WHERE ReceiverKey = @ReceiverKey AND Channel = @Channel";
        return await _unitOfWork.ReadAsync(async transaction =>
            await transaction.QueryAsync<WebhookReceiverEntity>(query, new { ReceiverKey = receiverKey, Channel = channel.ToString() }));
    }

    /// <summary>
    /// Get webhook receiver by Id
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<WebhookReceiverEntity?> GetWebhookReceiverByIdAsync(string id)
    {
        // QueryFirstOrDefaultAsync yields null when no row has this Id. Id is the primary key, so
        // at most one row matches.
        const string query = @"SELECT * FROM WebhookReceiver WHERE Id = @Id";
        return await _unitOfWork.ReadAsync(async transaction =>
            await transaction.QueryFirstOrDefaultAsync<WebhookReceiverEntity>(query, new { Id = id }));
    }

    /// <summary>
    /// List webhook receivers with channel filtering
    /// </summary>
    /// <param name="receiverKey"></param>
    /// <param name="channel"></param>
    /// <param name="begin"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public async Task<(int Count, IEnumerable<WebhookReceiverEntity> Receivers)> ListWebhookReceiversAsync(string receiverKey, ApiWebhookInfrastructureChannel? channel, int begin, int count)
    {
        // The page query and the count query get the same WHERE clause, built in step, so the
        // total counts exactly the rows the page is cut from.
        var query = "SELECT * FROM WebhookReceiver WHERE ReceiverKey = @ReceiverKey";
        var countQuery = "SELECT Count(*) FROM WebhookReceiver WHERE ReceiverKey = @ReceiverKey";
        // One dictionary feeds both queries; only the page query uses Limit and Offset. begin is a
        // zero-based row offset and count is the page size.
        var parameters = new Dictionary<string, object?> { { "ReceiverKey", receiverKey }, { "Limit", count }, { "Offset", begin } };

        // A null channel adds no filter, so receivers of every channel under the key are listed.
        if (channel != null)
        {
            query += " AND Channel = @Channel";
            countQuery += " AND Channel = @Channel";
            // The parameter is added only together with its clause, so neither query refers to a
            // name that has no value.
            parameters.Add("Channel", channel.ToString());
        }

        // This is appended after the optional filter so the channel condition stays inside the
        // WHERE clause. The count query gets no ORDER BY or LIMIT, so it counts every match.
        // Example: begin 20 and count 10 return the 21st to 30th newest receivers, while Count can
        // still be 57.
        query += " ORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset";

        return await _unitOfWork.ReadAsync(async transaction =>
        {
            var receivers = await transaction.QueryAsync<WebhookReceiverEntity>(query, parameters);
            // The count runs after the page query in the same read callback.
            var dataCount = await transaction.ExecuteScalarAsync<int>(countQuery, parameters);

            return (Count: dataCount, Receivers: receivers);
        });
    }

    /// <summary>
    /// Create a new webhook receiver
    /// </summary>
    /// <param name="webhookReceiver"></param>
    /// <returns></returns>
    public async Task<bool> CreateWebhookReceiverAsync(WebhookReceiverEntity webhookReceiver)
    {
        // CreatedAt and UpdatedAt are written from the entity, so the column defaults do not
        // apply. A duplicate Id violates the primary key.
        const string query = @"
            INSERT INTO WebhookReceiver (Id, ReceiverKey, Channel, WebhookUrl, SecretKey, CreatedAt, UpdatedAt)
            VALUES (@Id, @ReceiverKey, @Channel, @WebhookUrl, @SecretKey, @CreatedAt, @UpdatedAt)";
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(query, webhookReceiver) > 0,
            false);
    }

    /// <summary>
    /// Update a webhook receiver
    /// </summary>
    /// <param name="webhookReceiver"></param>
    /// <returns></returns>
    public async Task<bool> UpdateWebhookReceiverAsync(WebhookReceiverEntity webhookReceiver)
    {
        // CreatedAt is left as it is, and UpdatedAt takes the caller's value. An Id with no row
        // updates nothing and the method returns false.
        const string query = @"UPDATE WebhookReceiver
            SET ReceiverKey = @ReceiverKey, Channel = @Channel, WebhookUrl = @WebhookUrl, SecretKey = @SecretKey, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(query, webhookReceiver) > 0,
            false);
    }

    /// <summary>
    /// Delete webhook receiver
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<bool> DeleteWebhookReceiverAsync(string id)
    {
        // Groups and retries reference the receiver with ON DELETE RESTRICT, so the database
        // rejects this delete while any of them still points at it. Remove those rows first.
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(@"DELETE FROM WebhookReceiver WHERE Id = @Id", new { Id = id }) > 0,
            false);
    }
    #endregion


    #region Webhook Receiver Groups
    /// <summary>
    /// List webhook group by webhook receiver
    /// </summary>
    /// <param name="receiverId"></param>
    /// <returns></returns>
    public async Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByReceiverIdAsync(string receiverId)
    {
        // Returns the newest groups first. An unknown receiver gives an empty sequence.
        const string query = @"SELECT * FROM WebhookGroup WHERE ReceiverId = @ReceiverId ORDER BY CreatedAt DESC";
        return await _unitOfWork.ReadAsync(async transaction =>
            await transaction.QueryAsync<WebhookGroupEntity>(query, new { ReceiverId = receiverId }));
    }

    /// <summary>
    /// List webhook group by group key
    /// </summary>
    /// <param name="groupKey"></param>
    /// <returns></returns>
    public async Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByGroupKeyAsync(string groupKey)
    {
        // Nothing makes GroupKey unique, so one key can span several rows, each tying a different
        // receiver to it. All of them are returned, newest first.
        const string query = @"SELECT * FROM WebhookGroup WHERE GroupKey = @GroupKey ORDER BY CreatedAt DESC";
        return await _unitOfWork.ReadAsync(async transaction =>
            await transaction.QueryAsync<WebhookGroupEntity>(query, new { GroupKey = groupKey }));
    }

    /// <summary>
    /// Create a new webhook group
    /// </summary>
    /// <param name="webhookGroup"></param>
    /// <returns></returns>
    public async Task<bool> CreateWebhookGroupAsync(WebhookGroupEntity webhookGroup)
    {
        // ReceiverId must name an existing receiver, or the foreign key rejects the insert.
        const string query = @"
            INSERT INTO WebhookGroup (Id, ReceiverId, GroupKey, CreatedAt, UpdatedAt)
            VALUES (@Id, @ReceiverId, @GroupKey, @CreatedAt, @UpdatedAt)";
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(query, webhookGroup) > 0,
            false);
    }

    /// <summary>
    /// Update an existing webhook group
    /// </summary>
    /// <param name="webhookGroup"></param>
    /// <returns></returns>
    public async Task<bool> UpdateWebhookGroupAsync(WebhookGroupEntity webhookGroup)
    {
        // A group can be moved to another receiver here; the foreign key checks the new ReceiverId
        // as well.
        const string query = @"
            UPDATE WebhookGroup
            SET ReceiverId = @ReceiverId, GroupKey = @GroupKey, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(query, webhookGroup) > 0,
            false);
    }

    /// <summary>
    /// Delete webhook group
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<bool> DeleteWebhookGroupAsync(string id)
    {
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(@"DELETE FROM WebhookGroup WHERE Id = @Id", new { Id = id }) > 0,
            false);
    }
    #endregion


    #region Webhook Retries
    /// <summary>
    /// Get webhook retries that are not delivered yet
    /// </summary>
    /// <returns></returns>
    public async Task<IEnumerable<WebhookRetryEntity>> GetPendingWebhookRetriesAsync()
    {
        // Returns every undelivered retry, earliest RetryAt first, whatever its RetryCount or due
        // time. Unlike the due query below, it also includes rows past the five-attempt limit and
        // rows that are not yet due.
        const string query = @"SELECT * FROM WebhookRetry WHERE Delivered = false ORDER BY RetryAt ASC";
        return await _unitOfWork.ReadAsync(async transaction =>
            await transaction.QueryAsync<WebhookRetryEntity>(query));
    }

    /// <summary>
    /// Get webhook retries that are due for retry
    /// </summary>
    /// <param name="beforeDateTime"></param>
    /// <returns></returns>
    public async Task<IEnumerable<WebhookRetryEntity>> GetWebhookRetriesDueForRetryAsync(DateTime beforeDateTime)
    {
        // A row qualifies only if RetryCount is below 5, it is undelivered, and its RetryAt is at
        // or before the given time. Example: with beforeDateTime 12:00, a row at RetryCount 4 due
        // at 11:59 is returned, but a row at RetryCount 5 or one due at 12:01 is not.
        const string query = @"SELECT * FROM WebhookRetry
WHERE RetryCount < 5
    AND Delivered = false
    AND RetryAt <= @BeforeDateTime
ORDER BY RetryAt ASC";
        return await _unitOfWork.ReadAsync(async transaction =>
            await transaction.QueryAsync<WebhookRetryEntity>(query, new { BeforeDateTime = beforeDateTime }));
    }

    /// <summary>
    /// Batch create webhook retry
    /// </summary>
    /// <param name="webhookRetry"></param>
    /// <returns></returns>
    public async Task<bool> BatchCreateWebhookRetryAsync(IEnumerable<WebhookRetryEntity> webhookRetry)
    {
        // PostgreSQL binds the content string as text, which a JSONB column does not accept
        // implicitly, so the parameter is cast with ::jsonb. MySQL's JSON column takes the text as
        // it is. Either way, WebhookContent must hold valid JSON.
        var jsonb = _dbDriverOptions.DriverType == UnitOfWorkDriverType.PostgreSql ? "::jsonb" : "";
        var query = $@"
            INSERT INTO WebhookRetry (Id, ReceiverId, WebhookContent, Delivered, RetryCount, RetryAt, CreatedAt, UpdatedAt)
            VALUES (@Id, @ReceiverId, @WebhookContent{jsonb}, @Delivered, @RetryCount, @RetryAt, @CreatedAt, @UpdatedAt)";
        // Given a sequence, Dapper runs the insert once per element and adds up the affected rows.
        // The result is true if any row was inserted and false for an empty sequence.
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(query, webhookRetry) > 0,
            false);
    }

    /// <summary>
    /// Update an existing webhook retry
    /// </summary>
    /// <param name="webhookRetry"></param>
    /// <returns></returns>
    public async Task<bool> UpdateWebhookRetryAsync(WebhookRetryEntity webhookRetry)
    {
        // Uses the same cast as the insert, so updated content also reaches the JSONB column on
        // PostgreSQL.
        var jsonb = _dbDriverOptions.DriverType == UnitOfWorkDriverType.PostgreSql ? "::jsonb" : "";
        // Every column except CreatedAt is overwritten from the entity, so the caller must pass
        // the whole current row with its changed Delivered, RetryCount and RetryAt.
        var query = $@"
            UPDATE WebhookRetry
            SET ReceiverId = @ReceiverId, WebhookContent = @WebhookContent{jsonb},
                Delivered = @Delivered, RetryCount = @RetryCount, RetryAt = @RetryAt, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(query, webhookRetry) > 0,
            false);
    }

    /// <summary>
    /// Delete webhook retry
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<bool> DeleteWebhookRetryAsync(string id)
    {
        // No table references WebhookRetry, so no foreign key blocks this delete.
        return await _unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(@"DELETE FROM WebhookRetry WHERE Id = @Id", new { Id = id }) > 0,
            false);
    }
    #endregion
}
