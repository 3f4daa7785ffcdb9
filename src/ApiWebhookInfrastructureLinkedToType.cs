using Jalvavik.Api.Core.Types;

using System.Text.Json.Serialization;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Linked to type, indicates the type of the linked entity
/// </summary>
[JsonConverter(typeof(TypedStringJsonConverter<ApiWebhookInfrastructureLinkedToType>))]
public sealed class ApiWebhookInfrastructureLinkedToType : TypedString<ApiWebhookInfrastructureLinkedToType>
{
    /// <summary>
    /// Linked to receiver
    /// </summary>
    public static readonly ApiWebhookInfrastructureLinkedToType Reciever = Init("Reciever");

    /// <summary>
    /// Linked to group
    /// </summary>
    public static readonly ApiWebhookInfrastructureLinkedToType Group = Init("Group");
}
