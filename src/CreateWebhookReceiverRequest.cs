/*
 * Holds the data for creating a webhook receiver.
 */
using Jalvavik.Api.Webhook.Infrastructure;

namespace Jalvavik.Api.Webhook.Infrastructure;

public class CreateWebhookReceiverRequest
{
    /// <summary>
    /// Because every property is required, an object initializer must set all four.
    /// </summary>
    public required string ReceiverKey { get; set; }
    
    /// <summary>
    /// Typed as ApiWebhookInfrastructureChannel here, whereas the update request carries a plain
    /// string.
    /// </summary>
    public required ApiWebhookInfrastructureChannel Channel { get; set; }
    
    public required string WebhookUrl { get; set; }
    
    public required string SecretKey { get; set; }
}
