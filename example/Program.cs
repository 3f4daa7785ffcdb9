// Example host: registers the webhook module with a configurator read from environment settings,
// migrates at start-up, and answers each call of IApiWebhookInfrastructureService on an endpoint.
using System.Data;
using Jalvavik.Api.Core.Types;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Api.Webhook.Infrastructure;
using Jalvavik.Monitoring.Abstract;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddMonitoringService();
builder.Services.AddApiWebhookInfrastructure<ExampleWebhookConfigurator>();

var app = builder.Build();
app.UseApiWebhookInfrastructure();

// The repository never commits: the module's unit of work is committed after each request.
var webhooks = app.MapGroup("/webhooks").AddEndpointFilter(async (context, next) =>
{
    var result = await next(context);
    context.HttpContext.RequestServices
        .GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(ApiWebHookInfrastructureConsts.UnitOfWorkName)
        .CommitActiveTransaction();
    return result;
});

webhooks.MapGet("/receivers", async (IApiWebhookInfrastructureService service, string receiverKey, string channel, int begin, int count)
    => (object)await service.ListAsync(receiverKey, channel.AsTyped<ApiWebhookInfrastructureChannel>(), begin, count));
webhooks.MapPost("/receivers", async (IApiWebhookInfrastructureService service, ApiWebhookReceiverRequest request)
    => (object)await service.CreateWebhookReceiverAsync(request));
webhooks.MapDelete("/receivers/{id}", async (IApiWebhookInfrastructureService service, string id)
    => (object)await service.DeleteWebhookReceiverAsync(id));
webhooks.MapPost("/queue", async (IApiWebhookInfrastructureService service, QueueWebhookRequest request)
    => (object)await service.QueueWebhookAsync(request));

app.Run();

/// <summary>
/// WEBHOOK_DB_DRIVER (MySql or PostgreSql) picks the database; WEBHOOK_MYSQL and WEBHOOK_POSTGRES
/// hold the connection strings, by default this machine's databases as .ci/databases makes them.
/// </summary>
public class ExampleWebhookConfigurator : BaseApiWebhookInfrastructureConfigurator
{
    public override UnitOfWorkDriverType DriverType { get; } =
        Enum.Parse<UnitOfWorkDriverType>(Environment.GetEnvironmentVariable("WEBHOOK_DB_DRIVER") ?? "PostgreSql", true);

    public override string ConnectionString => DriverType == UnitOfWorkDriverType.MySql
        ? Environment.GetEnvironmentVariable("WEBHOOK_MYSQL") ?? "Server=localhost;Database=webhooks;User ID=webhooks;Password=webhooks"
        : Environment.GetEnvironmentVariable("WEBHOOK_POSTGRES") ?? "Host=localhost;Database=webhooks;Username=webhooks;Password=webhooks";

    public override void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<IDbTransaction> options)
    {
        options.DriverType = DriverType;
        options.ConnectionString = ConnectionString;
    }
}
