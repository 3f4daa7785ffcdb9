/*
 * Public contract for managing webhook receivers and queueing webhook content for delivery,
 * implemented by ApiWebhookInfrastructureService and registered as transient.
 */
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Webhook.Infrastructure;

public interface IApiWebhookInfrastructureService
{
    // Receivers
    Task<IApiPagedListResponse<ApiWebhookReceiverResponse>> ListAsync( string receiverKey, ApiWebhookInfrastructureChannel channel, int begin, int count );
    Task<IApiResponseMessage> CreateWebhookReceiverAsync( ApiWebhookReceiverRequest request );
    Task<IApiResponseMessage> DeleteWebhookReceiverAsync( string id );

    // Queue
    Task<IApiResponseMessage> QueueWebhookAsync( QueueWebhookRequest request );
}
