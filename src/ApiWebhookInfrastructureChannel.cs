using Jalvavik.Api.Core.Types;

using System.Text.Json.Serialization;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Channel - indicates the tag
/// </summary>
[JsonConverter(typeof(TypedStringJsonConverter<ApiWebhookInfrastructureChannel>))]
public class ApiWebhookInfrastructureChannel : TypedString<ApiWebhookInfrastructureChannel>
{
    /// <summary>
    /// Default channel
    /// </summary>
    public static readonly ApiWebhookInfrastructureChannel Default = Init("Default");
}
