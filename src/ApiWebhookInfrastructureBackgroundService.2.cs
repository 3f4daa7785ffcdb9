/*
 * Delivers queued webhooks as a hosted worker. Every ten seconds ExecuteAsync opens a fresh scope
 * and asks the repository for retry rows due by the current UTC time. It hands each row in turn to
 * ProcessWebhookRetryAsync, which looks up the receiver and posts the stored content through
 * SendWebhookAsync. A delivered row is marked as such; a failed one goes to
 * HandleWebhookFailureAsync, which counts the failure and pushes its next attempt back. The keyed
 * unit of work is committed once per pass and rolled back if any exception escapes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Data;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Core.Extensions;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace Jalvavik.Api.Webhook.Infrastructure;

public sealed class ApiWebhookInfrastructureBackgroundService: BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IMonitoringService<ApiWebhookInfrastructureBackgroundService> _monitoring;
    /// <summary>
    /// The pause is counted from the end of each pass, so passes never overlap and a long pass
    /// delays the next one.
    /// </summary>
    private readonly TimeSpan _processingInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Set on each per-call HttpClient; a post that runs past it ends in the timeout branch of
    /// SendWebhookAsync.
    /// </summary>
    private readonly TimeSpan _httpTimeout = TimeSpan.FromSeconds(30);

    public ApiWebhookInfrastructureBackgroundService(IServiceProvider serviceProvider,
        IMonitoringService<ApiWebhookInfrastructureBackgroundService> monitoring)
    {
        _serviceProvider = serviceProvider;
        _monitoring = monitoring;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _monitoring.LogInformation("Webhook Infrastructure Background Service is starting.");
        
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per pass gives each pass fresh scoped services, which are disposed
                // when the pass ends.
                using var scope = _serviceProvider.CreateScope();
                var repository = scope.ServiceProvider.GetRequiredService<IApiWebhookInfrastructureRepository>();
 
                var unitOfWork = scope.ServiceProvider
                    .GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(ApiWebHookInfrastructureConsts.UnitOfWorkName);

                try
                {
                    // Rows are handled one at a time, each post awaited in turn. A pass that meets
                    // three unresponsive receivers can therefore spend about 90 seconds on posts
                    // alone before the commit.
                    var pendingRetries = await repository.GetWebhookRetriesDueForRetryAsync(DateTime.UtcNow);

                    if (pendingRetries.Any())
                    {
                        _monitoring.LogInformation($"Found {pendingRetries.Count()} pending webhooks to process.");
                        
                        foreach (var retry in pendingRetries)
                        {
                            await ProcessWebhookRetryAsync(retry, repository, stoppingToken);
                        }
                    }

                    // There is one commit for the whole pass. An exception that escapes for a
                    // later row rolls back the updates already made for earlier rows in the same
                    // pass.
                    unitOfWork.CommitTransaction();
                }
                catch (Exception innerEx)
                {
                    unitOfWork.RollbackTransaction();
                    _monitoring.LogException("Inner: Error processing webhook retries", innerEx);
                }
            }
            catch (Exception ex)
            {
                // Reached when scope creation, service resolution or the rollback itself throws.
                // The loop still goes on to the delay.
                _monitoring.LogException("Outer: Error processing webhook retries", ex);
            }

            // The wait also follows an error, so a failing database is tried again every ten
            // seconds instead of in a tight loop.
            await Task.Delay(_processingInterval, stoppingToken);
        }
        
        _monitoring.LogInformation("Webhook Infrastructure Background Service is stopping.");
    }

    /// <summary>
    /// Every failure, whether a non-success status, an HTTP error or an exception, goes through
    /// HandleWebhookFailureAsync, so the retry count goes up exactly once per attempt. A post cut
    /// short by the host stopping is no failure: the row is left as it was.
    /// </summary>
    private async Task ProcessWebhookRetryAsync(
        WebhookRetryEntity webhookRetry, 
        IApiWebhookInfrastructureRepository repository,
        CancellationToken cancellationToken)
    {
        try
        {
            _monitoring.LogInformation($"Processing webhook retry {webhookRetry.Id} (attempt {webhookRetry.RetryCount + 1})");

            // Get webhook receiver details
            var receiverEntity = await repository.GetWebhookReceiverByIdAsync(webhookRetry.ReceiverId);
            
            // With no receiver found, the row is left unchanged and no retry count is spent on it.
            if (receiverEntity == null)
            {
                return;
            }

            var success = await SendWebhookAsync(receiverEntity, webhookRetry.WebhookContent, cancellationToken);

            if (success)
            {
                _monitoring.LogInformation("Successfully delivered webhook " + webhookRetry.Id + " to " + receiverEntity.WebhookUrl);
                webhookRetry.Delivered = true;
                webhookRetry.UpdatedAt = DateTime.UtcNow;
                await repository.UpdateWebhookRetryAsync(webhookRetry);
            }
            else
            {
                _monitoring.LogWarning("Failed to deliver webhook " + webhookRetry.Id + " to " + receiverEntity.WebhookUrl);
                await HandleWebhookFailureAsync(webhookRetry, repository);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The host is stopping: the row stays as it was and is posted again on the next start.
        }
        catch (Exception ex)
        {
            _monitoring.LogException("Failed to process webhook retry " + webhookRetry.Id, ex);
            await HandleWebhookFailureAsync(webhookRetry, repository);
        }
    }

    private async Task<bool> SendWebhookAsync(WebhookReceiverEntity receiver, string webhookContent, CancellationToken cancellationToken)
    {
        try
        {
            // A new client is created per call and disposed at the end, so the timeout set next
            // applies to this single post only.
            using var httpClient = new HttpClient();
            httpClient.Timeout = _httpTimeout;

            var content = new StringContent(webhookContent, Encoding.UTF8, "application/json");

            // The signature header is added only when the receiver has a usable secret; otherwise
            // the post goes out unsigned.
            if (receiver.SecretKey.IsValidStr())
            {
                var signature = GenerateWebhookSignature(webhookContent, receiver.SecretKey);
                content.Headers.Add("X-Webhook-Signature", signature);
            }

            content.Headers.Add("X-Webhook-Channel", receiver.Channel);
            content.Headers.Add("X-Webhook-Receiver", receiver.ReceiverKey);

            // The host's cancellation is passed to the post. If it fires, none of the catches
            // below take it, so it reaches ProcessWebhookRetryAsync.
            var response = await httpClient.PostAsync(receiver.WebhookUrl, content, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _monitoring.LogInformation($"Webhook sent successfully to {receiver.WebhookUrl}, status: {response.StatusCode}");
                return true;
            }
            else
            {
                // On a non-success status, the response body is read only to include it in the
                // warning.
                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _monitoring.LogWarning($"Webhook failed with status {response.StatusCode} for {receiver.WebhookUrl}. Response: {responseContent}");
                return false;
            }
        }
        catch (HttpRequestException httpEx)
        {
            _monitoring.LogWarning("HTTP error sending webhook to " + receiver.WebhookUrl + ": " + httpEx.Message);
        }
        catch (TaskCanceledException tcEx) when (tcEx.InnerException is TimeoutException)
        {
            // HttpClient's own timeout surfaces as a TaskCanceledException that wraps a
            // TimeoutException, which separates it from cancellation by the host.
            _monitoring.LogWarning("Timeout sending webhook to " + receiver.WebhookUrl);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _monitoring.LogException("Unexpected error sending webhook to " + receiver.WebhookUrl, ex);
        }
        return false;
    }

    private string GenerateWebhookSignature(string payload, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        // The 32-byte HMAC-SHA256 is written as lower-case hex, so the header is the prefix plus
        // 64 hex digits. A receiver can recompute it over the raw UTF-8 body with the same secret.
        return "sha256=" + Convert.ToHexString(hashBytes).ToLower();
    }

    private async Task HandleWebhookFailureAsync(WebhookRetryEntity webhookRetry, IApiWebhookInfrastructureRepository repository)
    {
        // Worked through: a new row failing at count 0 moves to 1 and is due in 2 minutes, while
        // failing at 3 moves to 4, due in 16. Failing at 4 moves to 5 and stops, so a webhook gets
        // five attempts in all. Each delay is a minimum, since the worker only checks every ten
        // seconds.
        webhookRetry.RetryCount++;
        webhookRetry.UpdatedAt = DateTime.UtcNow;

        // At the limit, RetryAt is left where it was, but the row is still saved with its new
        // count.
        if (webhookRetry.RetryCount >= ApiWebHookInfrastructureConsts.MAX_WEBHOOK_RETRY_ATTEMPTS)
        {
            _monitoring.LogWarning($"Webhook retry {webhookRetry.Id} has reached maximum retry attempts ({ApiWebHookInfrastructureConsts.MAX_WEBHOOK_RETRY_ATTEMPTS})");
        }
        else
        {
            // Exponential backoff: 2^retry_count minutes (2, 4, 8, 16 minutes)
            var delayMinutes = Math.Pow(2, webhookRetry.RetryCount);
            webhookRetry.RetryAt = DateTime.UtcNow.AddMinutes(delayMinutes);
            _monitoring.LogInformation($"Scheduling webhook retry {webhookRetry.Id} for {webhookRetry.RetryAt} (attempt {webhookRetry.RetryCount + 1})");
        }

        await repository.UpdateWebhookRetryAsync(webhookRetry);
    }
}
