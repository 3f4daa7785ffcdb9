using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Types;
using System;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Represents a webhook receiver entitry for internal use
/// </summary>
internal class WebhookReceiverEntity
{
    /// <summary>
    /// Ids are GUID strings from the mapper and must fit the VARCHAR(36) key column; Channel holds
    /// the string form of ApiWebhookInfrastructureChannel.
    /// </summary>
    public required string Id { get; set; }
    public required string ReceiverKey { get; set; }
    public required string Channel { get; set; }
    public required string WebhookUrl { get; set; }
    public required string SecretKey { get; set; }
    public required DateTime CreatedAt { get; set; }
    public required DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Represents a webhook group entitry for internal use
/// </summary>
internal class WebhookGroupEntity
{
    public required string Id { get; set; }
    public required string ReceiverId { get; set; }
    public required string GroupKey { get; set; }
    public required DateTime CreatedAt { get; set; }
    public required DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Represents a webhook retry entitry for internal use
/// </summary>
internal class WebhookRetryEntity
{
    /// <summary>
    /// WebhookContent is raw JSON text; the table stores it as JSONB or JSON, so it must parse as
    /// JSON or the insert fails.
    /// </summary>
    public required string Id { get; set; }
    public required string ReceiverId { get; set; }
    public required string WebhookContent { get; set; }
    /// <summary>
    /// Rows stay queued until Delivered is true; due-for-retry reads also skip rows whose
    /// RetryCount has reached 5.
    /// </summary>
    public required bool Delivered { get; set; }
    public required int RetryCount { get; set; }
    public required DateTime RetryAt { get; set; }
    public required DateTime CreatedAt { get; set; }
    public required DateTime UpdatedAt { get; set; }
}
