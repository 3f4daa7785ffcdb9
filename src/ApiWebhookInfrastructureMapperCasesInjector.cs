/*
 * Registers the one mapper case that converts between receiver requests, responses and
 * WebhookReceiverEntity; called from the type mapper setup in AddApiWebhookInfrastructure.
 */
using Jalvavik.Core.Mapper.Dependency;

namespace Jalvavik.Api.Webhook.Infrastructure;

internal static class ApiWebhookInfrastructureMapperCasesInjector
{
    public static void AddWebhookInfrastructureMapperCases( this TypeMapperOptions mapperOptions )
    {
        mapperOptions.AddCase<ApiWebhookReceiverRequest, ApiWebhookReceiverResponse, WebhookReceiverEntity>
            ( new ApiWebhookReceiverMapperCase() );
    }
}
