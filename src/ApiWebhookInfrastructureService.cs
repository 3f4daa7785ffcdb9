/*
 * Handles receiver management and webhook queueing for API callers, turning repository results
 * into API response messages. Receiver calls map between DTOs and WebhookReceiverEntity through
 * the type mapper, and a false repository result is reported as UnexpectedError. QueueWebhookAsync
 * sends nothing itself. It resolves the target receivers and writes one retry row per receiver for
 * the background service to deliver.
 */
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Webhook.Infrastructure;

internal class ApiWebhookInfrastructureService: IApiWebhookInfrastructureService
{
    private readonly ITypeMapper                      _mapper;
    private readonly IApiWebhookInfrastructureRepository _repository;

    public ApiWebhookInfrastructureService( ITypeMapper                      mapper,
                                            IApiWebhookInfrastructureRepository repository )
    {
        _mapper     = mapper;
        _repository = repository;
    }

    // Receivers

    public async Task<IApiPagedListResponse<ApiWebhookReceiverResponse>> ListAsync(
        string receiverKey, ApiWebhookInfrastructureChannel channel, int begin, int count )
    {
        // begin and count pass unchanged to the repository and are echoed in the response,
        // together with the total the repository reports.
        var (total, webhookReceivers) =
            await _repository.ListWebhookReceiversAsync( receiverKey, channel, begin, count );
        var responses = _mapper.MapManyFromModels<ApiWebhookReceiverResponse, WebhookReceiverEntity>( webhookReceivers );

        return ApiResponseFactory.CreatePagedListResponse( ResponseErrorCode.NoError,
                                                           responses,
                                                           total,
                                                           begin,
                                                           count );
    }

    public async Task<IApiResponseMessage> CreateWebhookReceiverAsync( ApiWebhookReceiverRequest request )
    {
        // The mapper case gives the entity a new Guid id and current timestamps, so each call
        // creates a new receiver record.
        var entity = _mapper.MapToModel<ApiWebhookReceiverRequest, WebhookReceiverEntity>( request );

        return ApiResponseFactory.Create( await _repository.CreateWebhookReceiverAsync( entity )
                                              ? ResponseErrorCode.NoError
                                              : ResponseErrorCode.UnexpectedError );
    }

    public async Task<IApiResponseMessage> DeleteWebhookReceiverAsync( string id )
    {
        return ApiResponseFactory.Create( await _repository.DeleteWebhookReceiverAsync( id )
                                              ? ResponseErrorCode.NoError
                                              : ResponseErrorCode.UnexpectedError );
    }


    // Queue
    public async Task<IApiResponseMessage> QueueWebhookAsync( QueueWebhookRequest request )
    {
        var receiverIds = Array.Empty<string>();
        // Reciever targets receivers matched by key and Channel. Any other LinkedToType treats
        // LinkedToKey as a group key, and Channel is not used in that branch.
        if( request.LinkedToType == ApiWebhookInfrastructureLinkedToType.Reciever )
        {
            var webhookReceivers =
                await _repository.GetWebhookReceiversByKeyAsync( request.LinkedToKey, request.Channel );
            // An empty match returns InvalidData before anything is written.
            if( !webhookReceivers.Any() )
                return ApiResponseFactory.Create( ResponseErrorCode.InvalidData, "Invalid linked to id" );
            receiverIds = webhookReceivers.Select( r => r.Id ).ToArray();
        }
        else
        {
            var webhookGroups = await _repository.GetWebhookGroupsByGroupKeyAsync( request.LinkedToKey );
            if( !webhookGroups.Any() )
                return ApiResponseFactory.Create( ResponseErrorCode.InvalidData, "Invalid linked to id" );
            // Ids that appear in several group rows are not merged, so each occurrence gets its
            // own retry row.
            receiverIds = webhookGroups.Select( r => r.ReceiverId ).ToArray();
        }

        var webhookRetries = new List<WebhookRetryEntity>();
        foreach( var receiverId in receiverIds )
        {
            // RetryCount 0 and a RetryAt of now make the row due on the background service's next
            // pass. Each receiver gets its own row id, so deliveries are tracked separately.
            var retryEntity = new WebhookRetryEntity
            {
                Id = Guid.NewGuid().ToString(),
                ReceiverId = receiverId,
                WebhookContent = request.WebhookContent,
                Delivered = false,
                RetryCount = 0,
                RetryAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            webhookRetries.Add( retryEntity );
        }

        // All rows go to the repository in one batch call, and a false result becomes
        // UnexpectedError.
        return ApiResponseFactory.Create( await _repository.BatchCreateWebhookRetryAsync( webhookRetries )
                                              ? ResponseErrorCode.NoError
                                              : ResponseErrorCode.UnexpectedError );
    }
}
