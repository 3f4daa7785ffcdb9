/*
 * Turns API requests about webhooks into repository calls and response envelopes. Receiver
 * listing, creation and deletion go through the type mapper between request, entity and response
 * types. QueueWebhookAsync resolves a receiver key or group key into receiver ids and stores one
 * undelivered retry row per id, which the background worker sends later. Success is judged only by
 * a positive count from the repository, and no delivery happens here.
 */
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Webhook.Infrastructure;

internal class ApiWebhookInfrastructureService : IApiWebhookInfrastructureService
{
    private readonly ITypeMapper _mapper;

    private readonly IApiWebhookInfrastructureRepository _repository;

    public ApiWebhookInfrastructureService(ITypeMapper mapper,
        IApiWebhookInfrastructureRepository repository)
    {
        _mapper = mapper;
        _repository = repository;
    }

    public async Task<IApiPagedListResponse<ApiWebhookReceiverResponse>> ListAsync(string receiverKey,
        ApiWebhookInfrastructureChannel channel, int begin, int count)
    {
        (var totalCount, var webhookReceivers) =
            await _repository.ListWebhookReceiversAsync(receiverKey, channel, begin, count);

        var webhookReceiverRecords = _mapper.MapManyFromModels<ApiWebhookReceiverResponse, WebhookReceiverEntity>(
            webhookReceivers);

        // Begin and count are echoed back with the repository's total count, so the caller can
        // page.
        return ApiResponseFactory.CreatePagedListResponse(ApiResponseFactory.AsSuccess(), webhookReceiverRecords,
            totalCount,
            begin, count);
    }

    public async Task<IApiResponseMessage> CreateWebhookReceiverAsync(ApiWebhookReceiverRequest request)
    {
        var webhookReceiver = _mapper.MapToModel<ApiWebhookReceiverRequest, WebhookReceiverEntity>(request);
        var result = await _repository.CreateWebhookReceiverAsync(webhookReceiver);

        // A result of zero or less is reported as failure.
        return ApiResponseFactory.Create(result > 0 ? ApiResponseFactory.AsSuccess() : ApiResponseFactory.AsFail());
    }

    public async Task<IApiResponseMessage> DeleteWebhookReceiverAsync(string id)
    {
        var rowsAffected = await _repository.DeleteWebhookReceiverAsync(id);
        // Zero affected rows is reported as failure.
        return ApiResponseFactory.Create(rowsAffected > 0 ? ApiResponseFactory.AsSuccess() : ApiResponseFactory.AsFail());
    }

    public async Task<IApiResponseMessage> QueueWebhookAsync(QueueWebhookRequest request)
    {
        var receiverIds = Array.Empty<string>();

        // Receiver links are matched by key and channel. Group links are matched by group key
        // only, so the request's channel plays no part for groups.
        if (request.LinkedToType == ApiWebhookInfrastructureLinkedToType.Reciever)
        {
            var webhookReceivers =
                await _repository.GetWebhookReceiversByKeyAsync(request.LinkedToKey, request.Channel);

            if (!webhookReceivers.Any())
            {
                return ApiResponseFactory.Create(ResponseErrorCode.InvalidInput, "Invalid linked to id");
            }

            receiverIds = webhookReceivers.Select(r => r.Id).ToArray();
        }
        else
        {
            var webhookGroups = await _repository.GetWebhookGroupsByGroupKeyAsync(request.LinkedToKey);

            if (!webhookGroups.Any())
            {
                return ApiResponseFactory.Create(ResponseErrorCode.InvalidInput, "Invalid linked to id");
            }

            // Ids are taken as stored, without removing duplicates. A receiver listed twice in a
            // group therefore gets two rows and two deliveries.
            receiverIds = webhookGroups.Select(r => r.ReceiverId).ToArray();
        }

        var webhookRetries = new List<WebhookRetryEntity>();

        foreach (var receiverId in receiverIds)
        {
            // RetryAt is set to the current time so each row is due on the worker's next pass, and
            // RetryCount 0 makes this the first of the allowed attempts.
            var webhookRetry = new WebhookRetryEntity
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

            webhookRetries.Add(webhookRetry);
        }

        var result = await _repository.BatchCreateWebhookRetryAsync(webhookRetries);

        return ApiResponseFactory.Create(result > 0 ? ApiResponseFactory.AsSuccess() : ApiResponseFactory.AsFail());
    }
}
