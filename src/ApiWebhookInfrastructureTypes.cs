using Jalvavik.Api.Core.Types;
using System.Text.Json.Serialization;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Represents the channel used for webhook notifications
/// </summary>
[JsonConverter(typeof(TypedStringJsonConverter<ApiWebhookInfrastructureChannel>))]
public class ApiWebhookInfrastructureChannel : TypedString<ApiWebhookInfrastructureChannel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ApiWebhookInfrastructureChannel"/> class
    /// </summary>
    public ApiWebhookInfrastructureChannel() { }

    /// <summary>
    /// Gets the value representing the default channel
    /// </summary>
    public static readonly ApiWebhookInfrastructureChannel Default = Init("Default");
}

/// <summary>
/// Represents the type of entity linked to a webhook notification
/// </summary>
[JsonConverter(typeof(TypedStringJsonConverter<ApiWebhookInfrastructureLinkedToType>))]
public sealed class ApiWebhookInfrastructureLinkedToType : TypedString<ApiWebhookInfrastructureLinkedToType>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ApiWebhookInfrastructureLinkedToType"/> class
    /// </summary>
    public ApiWebhookInfrastructureLinkedToType() { }

    /// <summary>
    /// Gets the value representing a receiver entity type
    /// </summary>
    public static readonly ApiWebhookInfrastructureLinkedToType Reciever = Init("Reciever");

    /// <summary>
    /// Gets the value representing a webhook group entity type
    /// </summary>
    public static readonly ApiWebhookInfrastructureLinkedToType Group = Init("Group");
}
