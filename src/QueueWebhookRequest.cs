/*
 * Describes a webhook to queue: LinkedToType chooses whether LinkedToKey names a receiver key,
 * matched together with Channel, or a group key.
 */
using Jalvavik.Api.Data.Entity;
using Jalvavik.Api.Data.Entity.Utils;

namespace Jalvavik.Api.Webhook.Infrastructure;

public class QueueWebhookRequest
{
    public required string           LinkedToKey { get; set; }
    public required ApiWebhookInfrastructureLinkedToType LinkedToType { get; set; }
    public required ApiWebhookInfrastructureChannel      Channel             { get; set; }
    public required string           WebhookContent      { get; set; }
}
