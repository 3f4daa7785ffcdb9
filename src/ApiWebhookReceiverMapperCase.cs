/*
 * Converts receiver entities to response DTOs and receiver requests to new entities for the type
 * mapper.
 */
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Mapper;
using Jalvavik.Core.Mapper.Dependency;

namespace Jalvavik.Api.Webhook.Infrastructure;

internal sealed class ApiWebhookReceiverMapperCase: IBidirectionalMapperCase<ApiWebhookReceiverRequest, ApiWebhookReceiverResponse, WebhookReceiverEntity>
{
    /// <summary>
    /// The secret leaves only through MaskPartial(3, 4), and the stored channel is converted back
    /// with AsTyped; context is not used.
    /// </summary>
    public ApiWebhookReceiverResponse MapFromModel(WebhookReceiverEntity entity, object? context)
    {
        return new ApiWebhookReceiverResponse
        {
            Id = entity.Id,
            ReceiverKey = entity.ReceiverKey,
            Channel = entity.Channel.AsTyped<ApiWebhookInfrastructureChannel>(),
            WebhookUrl = entity.WebhookUrl,
            MaskedSecretKey = entity.SecretKey.MaskPartial( 3, 4 ),
            UpdatedAt = entity.UpdatedAt
        };
    }

    /// <summary>
    /// Each call creates a new id and sets CreatedAt and UpdatedAt to the current UTC time, so the
    /// result is always a new receiver; context is not used.
    /// </summary>
    public WebhookReceiverEntity MapToModel(ApiWebhookReceiverRequest source, object? context)
    {
        return new WebhookReceiverEntity
        {
            Id = Guid.NewGuid().ToString(),
            Channel = source.Channel,
            WebhookUrl = source.WebhookUrl,
            SecretKey = source.SecretKey,
            ReceiverKey = source.ReceiverKey,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
