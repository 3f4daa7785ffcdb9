/*
 * Runs a polling loop that delivers queued webhook rows over HTTP and reschedules failed ones. On
 * each pass ExecuteAsync opens a new scope, asks the repository for rows due before the current
 * UTC time, and hands each to ProcessWebhookRetryAsync. That method looks up the receiver and
 * posts through SendWebhookAsync. It then either marks the row delivered or passes it to
 * HandleWebhookFailureAsync for exponential backoff. Each pass ends with one commit of the keyed
 * unit of work, or one rollback if an exception escapes the row loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Jalvavik.Monitoring.Abstract;
using System.Text;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Webhook.Infrastructure;

public sealed class ApiWebhookInfrastructureBackgroundService: BackgroundService
{
    /// <summary>
    /// Root provider; scoped services are taken only from the scope created on each pass.
    /// </summary>
    private readonly IServiceProvider                             _serviceProvider;
    private readonly IMonitoringService<ApiWebhookInfrastructureBackgroundService> _monitoring;
    /// <summary>
    /// The pause starts after a pass finishes, so a slow pass pushes the next one back.
    /// </summary>
    private readonly TimeSpan                                     _processingInterval = TimeSpan.FromSeconds( 10 );
    /// <summary>
    /// Per-request limit for each webhook POST. Exceeding it is logged as a timeout and counts as a
    /// failed delivery.
    /// </summary>
    private readonly TimeSpan                                     _httpTimeout        = TimeSpan.FromSeconds( 30 );

    public ApiWebhookInfrastructureBackgroundService( IServiceProvider                                       serviceProvider,
                                                      IMonitoringService<ApiWebhookInfrastructureBackgroundService> monitoring )
    {
        _serviceProvider = serviceProvider;
        _monitoring                     = monitoring;
    }

    protected override async Task ExecuteAsync( CancellationToken stoppingToken )
    {
        _monitoring.LogInformation( "Webhook Infrastructure Background Service is starting." );

        while( !stoppingToken.IsCancellationRequested )
        {
            try
            {
                // A new scope per pass gives each pass its own repository and unit of work,
                // disposed at the end of the iteration.
                using var scope       = _serviceProvider.CreateScope();
                var       repository  = scope.ServiceProvider.GetRequiredService<IApiWebhookInfrastructureRepository>();
                var unitOfWork = scope.ServiceProvider
                                      .GetRequiredKeyedService<Data.IUnitOfWork<System.Data.IDbTransaction>>( ApiWebHookInfrastructureConsts.UnitOfWorkName );
                
                try
                {
                    // The cutoff is taken once per pass. Rows whose RetryAt falls after it wait
                    // for a later pass.
                    var pendingRetries = await repository.GetWebhookRetriesDueForRetryAsync( DateTime.UtcNow );

                    if( pendingRetries.Any() )
                    {
                        _monitoring.LogInformation( $"Found {pendingRetries.Count()} pending webhooks to process." );

                        // Rows are sent one after another, so a receiver that hits the 30 second
                        // timeout delays the rest of the pass.
                        foreach( var webhookRetry in pendingRetries )
                        {
                            await ProcessWebhookRetryAsync( webhookRetry, repository, stoppingToken );
                        }
                    }
                    
                    // Single-row failures are handled inside ProcessWebhookRetryAsync, so this
                    // commit still runs after passes where some deliveries failed.
                    unitOfWork.CommitActiveTransaction();
                }
                catch( Exception ex )
                {
                    // Reached for errors from the query, from row updates that escape, or from the
                    // commit. The loop then waits and tries again.
                    unitOfWork.RollbackActiveTransaction();
                    _monitoring.LogException( "Inner: Error processing webhook retries", ex );
                }
            }
            catch( Exception ex )
            {
                // Catches errors from creating the scope or resolving services, so the loop keeps
                // running.
                _monitoring.LogException( "Outer: Error processing webhook retries", ex );
            }

            // If the token is cancelled during the delay, Task.Delay throws and ExecuteAsync
            // leaves the loop through that exception.
            await Task.Delay( _processingInterval, stoppingToken );
        }

        _monitoring.LogInformation( "Webhook Infrastructure Background Service is stopping." );
    }

    /// <summary>
    /// Delivers one row. If the receiver id does not resolve, nothing is sent, logged or updated. A
    /// successful POST marks the row Delivered with a new UpdatedAt. A failed POST, or any
    /// exception other than host-shutdown cancellation, goes through HandleWebhookFailureAsync. The
    /// logged attempt is RetryCount + 1, so a new row logs attempt 1.
    /// </summary>
    private async Task ProcessWebhookRetryAsync( WebhookRetryEntity            webhookRetry,
                                                 IApiWebhookInfrastructureRepository repository,
                                                 CancellationToken             cancellationToken )
    {
        try
        {
            _monitoring.LogInformation(
                $"Processing webhook retry {webhookRetry.Id} (attempt {webhookRetry.RetryCount + 1})" );

            var receiverEntity = await repository.GetWebhookReceiverByIdAsync( webhookRetry.ReceiverId );
            if( receiverEntity != null )
            {
                var success = await SendWebhookAsync( receiverEntity, webhookRetry.WebhookContent, cancellationToken );

                if( success )
                {
                    _monitoring.LogInformation(
                        $"Successfully delivered webhook {webhookRetry.Id} to {receiverEntity.WebhookUrl}" );
                    webhookRetry.Delivered = true;
                    webhookRetry.UpdatedAt = DateTime.UtcNow;
                    await repository.UpdateWebhookRetryAsync( webhookRetry );
                }
                else
                {
                    _monitoring.LogWarning(
                        $"Failed to deliver webhook {webhookRetry.Id} to {receiverEntity.WebhookUrl}" );
                    await HandleWebhookFailureAsync( webhookRetry, repository );
                }
            }
        }
        catch( OperationCanceledException ) when ( cancellationToken.IsCancellationRequested )
        {
            // The host is stopping: the row stays as it was and is posted again on the next start.
        }
        catch( Exception ex )
        {
            _monitoring.LogException( $"Failed to process webhook retry {webhookRetry.Id}", ex );
            await HandleWebhookFailureAsync( webhookRetry, repository );
        }
    }

    /// <summary>
    /// Returns true only for a success status code. Other statuses, HTTP errors, timeouts and other
    /// errors while not stopping return false. Cancellation of the host token is caught by neither
    /// the timeout filter nor the last filter, so it propagates to ProcessWebhookRetryAsync.
    /// </summary>
    private async Task<bool> SendWebhookAsync( WebhookReceiverEntity receiver,
             string              webhookContent,
             CancellationToken   cancellationToken )
    {
        try
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = _httpTimeout;

            // The body is sent exactly as stored, UTF-8 encoded with a JSON content type. Nothing
            // here checks that it is valid JSON.
            var content = new StringContent( webhookContent, Encoding.UTF8, "application/json" );

            // Add signature header if secret key is available
            if( receiver.SecretKey.IsValidStr() )
            {
                // The signature covers the same string as the body, so a receiver can recompute it
                // from the raw bytes it gets.
                var signature = GenerateWebhookSignature( webhookContent, receiver.SecretKey );
                content.Headers.Add( "X-Webhook-Signature", signature );
            }

            // Add channel and receiver headers for identification
            content.Headers.Add( "X-Webhook-Channel",  receiver.Channel );
            content.Headers.Add( "X-Webhook-Receiver", receiver.ReceiverKey );

            var response = await httpClient.PostAsync( receiver.WebhookUrl, content, cancellationToken );

            if( response.IsSuccessStatusCode )
            {
                _monitoring.LogInformation(
                    $"Webhook sent successfully to {receiver.WebhookUrl}, status: {response.StatusCode}" );
                return true;
            }
            else
            {
                // The response body is read only for the log message.
                var responseContent = await response.Content.ReadAsStringAsync( cancellationToken );
                _monitoring.LogWarning(
                    $"Webhook failed with status {response.StatusCode} for {receiver.WebhookUrl}. Response: {responseContent}" );
                return false;
            }
        }
        catch( HttpRequestException ex )
        {
            _monitoring.LogWarning( $"HTTP error sending webhook to {receiver.WebhookUrl}: {ex.Message}" );
        }
        catch( TaskCanceledException ex ) when ( ex.InnerException is TimeoutException )
        {
            // An expired HttpClient.Timeout surfaces as TaskCanceledException with an inner
            // TimeoutException, which this filter matches.
            _monitoring.LogWarning( $"Timeout sending webhook to {receiver.WebhookUrl}" );
        }
        catch( Exception ex ) when ( !cancellationToken.IsCancellationRequested )
        {
            _monitoring.LogException( $"Unexpected error sending webhook to {receiver.WebhookUrl}", ex );
        }

        return false;
    }

    /// <summary>
    /// Returns "sha256=" followed by the lowercase hex HMAC-SHA256 of the UTF-8 payload, keyed with
    /// the UTF-8 secret: 64 hex characters after the prefix.
    /// </summary>
    private string GenerateWebhookSignature( string payload, string secret )
    {
        using var hmac     = new System.Security.Cryptography.HMACSHA256( Encoding.UTF8.GetBytes( secret ) );
        var       hash     = hmac.ComputeHash( Encoding.UTF8.GetBytes( payload ) );
        return "sha256=" + Convert.ToHexString( hash ).ToLower();
    }

    /// <summary>
    /// Counts the failure and either schedules the next attempt or stops rescheduling. Example: a
    /// new row that fails once gets RetryCount 1 and a RetryAt 2 minutes from now. The fourth
    /// failure gives 16 minutes. The fifth reaches MAX_WEBHOOK_RETRY_ATTEMPTS (5), so RetryAt is
    /// left as it was and only the count and UpdatedAt change.
    /// </summary>
    private async Task HandleWebhookFailureAsync( WebhookRetryEntity             webhookRetry,
                                                  IApiWebhookInfrastructureRepository repository )
    {
        webhookRetry.RetryCount++;
        webhookRetry.UpdatedAt = DateTime.UtcNow;

        if( webhookRetry.RetryCount >= ApiWebHookInfrastructureConsts.MAX_WEBHOOK_RETRY_ATTEMPTS )
        {
            _monitoring.LogWarning(
                $"Webhook retry {webhookRetry.Id} has reached maximum retry attempts ({ApiWebHookInfrastructureConsts.MAX_WEBHOOK_RETRY_ATTEMPTS})" );
            // Keep the record for manual intervention or cleanup
        }
        else
        {
            // Exponential backoff: 2^retryCount minutes (2, 4, 8, 16 minutes)
            var delay = TimeSpan.FromMinutes( Math.Pow( 2, webhookRetry.RetryCount ) );
            // The delay is added to the current time, not to the previous RetryAt.
            webhookRetry.RetryAt = DateTime.UtcNow.Add( delay );
            _monitoring.LogInformation(
                $"Scheduling webhook retry {webhookRetry.Id} for {webhookRetry.RetryAt} (attempt {webhookRetry.RetryCount + 1})" );
        }

        // Saved in both branches, so RetryCount and UpdatedAt are persisted even when no new
        // attempt is scheduled.
        await repository.UpdateWebhookRetryAsync( webhookRetry );
    }
}
