/*
 * Public contract for the webhook service: paged listing of receivers by key and channel, creating
 * and deleting receivers, and queueing content for later delivery.
 */
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Webhook.Infrastructure;

public interface IApiWebhookInfrastructureService
{
    Task<IApiPagedListResponse<ApiWebhookReceiverResponse>> ListAsync(string receiverKey,
        ApiWebhookInfrastructureChannel channel, int begin, int count);

    Task<IApiResponseMessage> CreateWebhookReceiverAsync(ApiWebhookReceiverRequest request);

    Task<IApiResponseMessage> DeleteWebhookReceiverAsync(string id);

    Task<IApiResponseMessage> QueueWebhookAsync(QueueWebhookRequest request);
}
