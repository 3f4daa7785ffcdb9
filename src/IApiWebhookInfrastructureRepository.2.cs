/*
 * Data access contract for three kinds of record: webhook receivers, groups linking a group key to
 * receiver ids, and retry rows that hold queued content and delivery state. The service treats int
 * results as affected counts, where a positive value means success. The worker treats a null from
 * GetWebhookReceiverByIdAsync as a missing receiver, and it fetches due retries with the current
 * UTC time as the cut-off.
 */
namespace Jalvavik.Api.Webhook.Infrastructure;

internal interface IApiWebhookInfrastructureRepository
{
    Task<IEnumerable<WebhookReceiverEntity>> GetWebhookReceiversByKeyAsync(string receiverKey, ApiWebhookInfrastructureChannel channel);
    Task<WebhookReceiverEntity> GetWebhookReceiverByIdAsync(string id);
    Task<(int total, IEnumerable<WebhookReceiverEntity> webhookReceivers)> ListWebhookReceiversAsync(string receiverKey, ApiWebhookInfrastructureChannel channel, int begin, int count);
    Task<int> CreateWebhookReceiverAsync(WebhookReceiverEntity webhookReceiver);
    Task<int> UpdateWebhookReceiverAsync(WebhookReceiverEntity webhookReceiver);
    Task<int> DeleteWebhookReceiverAsync(string id);
    
    Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByReceiverIdAsync(string receiverId);
    Task<IEnumerable<WebhookGroupEntity>> GetWebhookGroupsByGroupKeyAsync(string groupKey);
    Task<int> CreateWebhookGroupAsync(WebhookGroupEntity webhookGroup);
    Task<int> UpdateWebhookGroupAsync(WebhookGroupEntity webhookGroup);
    Task<int> DeleteWebhookGroupAsync(string id);
    
    Task<IEnumerable<WebhookRetryEntity>> GetPendingWebhookRetriesAsync();
    Task<IEnumerable<WebhookRetryEntity>> GetWebhookRetriesDueForRetryAsync(DateTime beforeDateTime);
    Task<int> BatchCreateWebhookRetryAsync(IEnumerable<WebhookRetryEntity> webhookRetry);
    Task<int> UpdateWebhookRetryAsync(WebhookRetryEntity webhookRetry);
    Task<int> DeleteWebhookRetryAsync(string id);
}
