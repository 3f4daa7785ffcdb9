/*
 * Maps webhook receivers in both directions: an incoming request becomes a stored entity, and a
 * stored entity becomes the response sent back. The extension method registers one mapper case for
 * the request, response and entity triple, so it has to run on the mapper options before either
 * direction is requested.
 */
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Mapper;
using Jalvavik.Core.Mapper.Dependency;
using System;

namespace Jalvavik.Api.Webhook.Infrastructure;

/// <summary>
/// Provides static mapper cases injector method for the infrastructure domain
/// </summary>
internal static class ApiWebhookInfrastructureMapperCasesInjector
{
    /// <summary>
    /// Adds the webhook infrastructure mapper cases
    /// </summary>
    /// <param name="mapperOptions">The <see cref="TypeMapperOptions"/> instance</param>
    public static void AddWebhookInfrastructureMapperCases(this TypeMapperOptions mapperOptions)
    {
        mapperOptions.AddCase<ApiWebhookReceiverRequest, ApiWebhookReceiverResponse, WebhookReceiverEntity>(new ApiWebhookReceiverMapperCase());
    }
}

/// <summary>
/// Represents a mapper case for webhook receiver
/// </summary>
internal sealed class ApiWebhookReceiverMapperCase :
    IBidirectionalMapperCase<ApiWebhookReceiverRequest, ApiWebhookReceiverResponse, WebhookReceiverEntity>
{
    /// <summary>
    /// Only a masked form of SecretKey goes into the response. Channel is rebuilt as a typed value
    /// from the stored string.
    /// </summary>
    public ApiWebhookReceiverResponse MapFromModel(WebhookReceiverEntity entity, object? context)
    {
        return new()
        {
            Id = entity.Id,
            ReceiverKey = entity.ReceiverKey,
            Channel = entity.Channel.AsTyped<ApiWebhookInfrastructureChannel>(),
            WebhookUrl = entity.WebhookUrl,
            MaskedSecretKey = entity.SecretKey.MaskPartial(3, 4),
            UpdatedAt = entity.UpdatedAt,
        };
    }

    /// <summary>
    /// Each call makes a new GUID Id, so mapping the same request twice gives two distinct
    /// entities. CreatedAt and UpdatedAt come from two separate UtcNow reads.
    /// </summary>
    public WebhookReceiverEntity MapToModel(ApiWebhookReceiverRequest source, object? context)
    {
        return new()
        {
            Id = Guid.NewGuid().ToString(),
            Channel = (string)source.Channel,
            WebhookUrl = source.WebhookUrl,
            SecretKey = source.SecretKey,
            ReceiverKey = source.ReceiverKey,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
    }
}
