namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// WebhookGroupEntity entity
/// </summary>
/// <remarks>
/// This entity is used to group webhook receivers by same characteristics
/// or to group webhook receivers that are linked to a specific event type.
/// </remarks>
internal class WebhookGroupEntity
{
    /// <summary>
    /// Webhook group ID
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// Related webhook receiver ID
    /// </summary>
    public required string ReceiverId { get; set; }

    /// <summary>
    /// Webhook group key
    /// </summary>
    public required string GroupKey { get; set; }

    /// <summary>
    /// Record creation timestamp
    /// </summary>
    public required DateTime CreatedAt { get; set; }

    /// <summary>
    /// Record update timestamp
    /// </summary>
    public required DateTime UpdatedAt { get; set; }
}
