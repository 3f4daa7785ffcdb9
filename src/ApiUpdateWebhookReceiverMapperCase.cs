/*
 * Maps an update request onto a new webhook receiver entity by copying its fields and stamping
 * both timestamps with the current UTC time.
 */
using Jalvavik.Api.Webhook.Infrastructure;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Webhook.Infrastructure;

internal sealed class ApiUpdateWebhookReceiverMapperCase : IMapperToCase<UpdateWebhookReceiverRequest, WebhookReceiverEntity>
{
    /// <summary>
    /// The context argument is not used, so the result depends only on the source and the clock.
    /// </summary>
    public WebhookReceiverEntity MapToModel(UpdateWebhookReceiverRequest source, object? context)
    {
        return new WebhookReceiverEntity()
        {
            Id = source.Id,
            Channel = source.Channel,
            WebhookUrl = source.WebhookUrl,
            SecretKey = source.SecretKey,
            ReceiverKey = source.ReceiverKey,
            CreatedAt = DateTime.UtcNow, 
            UpdatedAt = DateTime.UtcNow
        };
    }
}
