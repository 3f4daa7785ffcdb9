/*
 * Holds the required fields for updating a webhook receiver, which is identified by Id.
 */
namespace Jalvavik.Api.Webhook.Infrastructure;

public class UpdateWebhookReceiverRequest
{
    public required string Id { get; set; }
    
    public required string ReceiverKey { get; set; }
    
    public required string Channel { get; set; }
    
    public required string WebhookUrl { get; set; }
    
    public required string SecretKey { get; set; }
}
