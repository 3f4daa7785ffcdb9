namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// WebhookReceiverEntity entity
/// </summary>
internal class WebhookReceiverEntity
{
    /// <summary>
    /// Webhook receiver ID
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// Receiver key, see <see cref="ApiWebhookInfrastructureLinkedToType"/>
    /// </summary>
    public required string ReceiverKey { get; set; }

    /// <summary>
    /// Webhook channel, see <see cref="ApiWebhookInfrastructureChannel"/>
    /// </summary>
    public required string Channel { get; set; }

    /// <summary>
    /// Webhook URL
    /// </summary>
    public required string WebhookUrl { get; set; }

    /// <summary>
    /// Webhook secret key
    /// </summary>
    public required string SecretKey { get; set; }

    /// <summary>
    /// Record creation timestamp
    /// </summary>
    public required DateTime CreatedAt { get; set; }

    /// <summary>
    /// Record update timestamp
    /// </summary>
    public required DateTime UpdatedAt { get; set; }
}
