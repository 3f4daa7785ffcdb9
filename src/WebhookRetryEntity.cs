namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// WebhookRetryEntity entity
/// </summary>
internal class WebhookRetryEntity
{
    /// <summary>
    /// Webhook retry ID
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// Or reciever id, used for get reciever config
    /// </summary>
    public required string ReceiverId { get; set; }

    /// <summary>
    /// Webhook content
    /// </summary>
    public required string WebhookContent { get; set; }

    /// <summary>
    /// Whether the webhook content was delivered
    /// </summary>
    public required bool Delivered { get; set; }

    /// <summary>
    /// The number of times the webhook has been retried
    /// </summary>
    public required int RetryCount { get; set; }

    /// <summary>
    /// When is the next time to retry this webhook
    /// </summary>
    public required DateTime RetryAt { get; set; }

    /// <summary>
    /// Record creation timestamp
    /// </summary>
    public required DateTime CreatedAt { get; set; }

    /// <summary>
    /// Record update timestamp
    /// </summary>
    public required DateTime UpdatedAt { get; set; }
}
