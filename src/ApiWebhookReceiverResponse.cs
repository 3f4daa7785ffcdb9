/*
 * Carries a webhook receiver back to API callers; the mapper fills it from the stored entity.
 */
using Jalvavik.Api.Core.Abstract;
using System;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Response model for webhook receiver
/// </summary>
public class ApiWebhookReceiverResponse : BaseApiResponseDto
{
    public required string Id { get; set; }
    public required string ReceiverKey { get; set; }
    public required ApiWebhookInfrastructureChannel Channel { get; set; }
    public required string WebhookUrl { get; set; }
    /// <summary>
    /// Set from the entity's SecretKey through MaskPartial(3, 4), not the raw secret.
    /// </summary>
    public required string MaskedSecretKey { get; set; }
    public required DateTime UpdatedAt { get; set; }
}
