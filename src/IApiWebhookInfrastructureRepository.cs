/*
 * Data access contract for receivers, receiver groups and queued delivery rows, used by both the
 * service and the background service.
 */
namespace Jalvavik.Api.Webhook.Infrastructure;

internal interface IApiWebhookInfrastructureRepository
{
    // Receivers
    Task<IEnumerable<WebhookReceiverEntity>> GetWebhookReceiversByKeyAsync( string receiverKey, ApiWebhookInfrastructureChannel channel );
    /// <summary>
    /// The background service treats a null result as a missing receiver and leaves the retry row
    /// untouched.
    /// </summary>
    Task<WebhookReceiverEntity> GetWebhookReceiverByIdAsync( string id );
    /// <summary>
    /// The service uses Count as the total of the paged response and Receivers as its items.
    /// </summary>
    Task<(int Count, IEnumerable<WebhookReceiverEntity> Receivers)> ListWebhookReceiversAsync(string receiverKey, ApiWebhookInfrastructureChannel channel, int begin, int count);
    Task<bool> CreateWebhookReceiverAsync( WebhookReceiverEntity webhookReceiver );
    Task<bool> UpdateWebhookReceiverAsync( WebhookReceiverEntity webhookReceiver );
    Task<bool> DeleteWebhookReceiverAsync( string id );

    // Groups
    Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByReceiverIdAsync( string receiverId );
    Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByGroupKeyAsync( string groupKey );
    Task<bool> CreateWebhookGroupAsync( WebhookGroupEntity webhookGroup );
    Task<bool> UpdateWebhookGroupAsync( WebhookGroupEntity webhookGroup );
    Task<bool> DeleteWebhookGroupAsync( string id );

    // Retries
    Task<IEnumerable<WebhookRetryEntity>> GetPendingWebhookRetriesAsync();
    /// <summary>
    /// The background service passes the current UTC time and processes every row returned, one
    /// after another.
    /// </summary>
    Task<IEnumerable<WebhookRetryEntity>> GetWebhookRetriesDueForRetryAsync( DateTime beforeDateTime );
    Task<bool> BatchCreateWebhookRetryAsync( IEnumerable<WebhookRetryEntity> webhookRetry );
    Task<bool> UpdateWebhookRetryAsync( WebhookRetryEntity webhookRetry );
    Task<bool> DeleteWebhookRetryAsync( string id );
}
