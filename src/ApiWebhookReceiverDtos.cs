/*
 * Receiver DTOs: requests carry the raw secret key, while responses expose only a masked form,
 * plus the stored id and update time.
 */
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Webhook.Infrastructure;

public class ApiWebhookReceiverResponse: BaseApiResponseDto
{
    public required string Id { get; set; }
    public required string ReceiverKey { get; set; }
    public required ApiWebhookInfrastructureChannel Channel { get; set; }
    public required string WebhookUrl { get; set; }
    public required string MaskedSecretKey { get; set; }
    public required DateTime UpdatedAt { get; set; }
}

// Request types
public class ApiWebhookReceiverRequest
{
    public required string ReceiverKey { get; set; }
    public required ApiWebhookInfrastructureChannel Channel { get; set; }
    public required string WebhookUrl { get; set; }
    /// <summary>
    /// Stored unchanged by the mapper and used as the HMAC key when outgoing webhooks are signed.
    /// </summary>
    public required string SecretKey { get; set; }
}
