namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Represents the request payload for creating or updating a webhook receiver
/// </summary>
public class ApiWebhookReceiverRequest
{
    public required string ReceiverKey { get; set; }
    public required ApiWebhookInfrastructureChannel Channel { get; set; }
    public required string WebhookUrl { get; set; }
    /// <summary>
    /// Stored as given and shown back only in masked form, so callers cannot read it again after
    /// submission.
    /// </summary>
    public required string SecretKey { get; set; }
}

/// <summary>
/// Represents the request payload for queuing a webhook event
/// </summary>
public class QueueWebhookRequest
{
    /// <summary>
    /// Read together with LinkedToType: the key names a receiver or a group depending on that type.
    /// </summary>
    public required string LinkedToKey { get; set; }
    public required ApiWebhookInfrastructureLinkedToType LinkedToType { get; set; }
    public required ApiWebhookInfrastructureChannel Channel { get; set; }
    public required string WebhookContent { get; set; }
}
