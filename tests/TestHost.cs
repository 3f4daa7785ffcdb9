/*
 * Gives the tests one way to build and start the webhook module against a real database, the same
 * way an application would. A configurator type chooses the driver and connection string, and
 * Build wires services, builds the app and calls UseApiWebhookInfrastructure in that order. Open
 * and DropTables work on the databases directly, without the module. The remaining helpers resolve
 * module services from a scope and build request objects with fresh keys.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Monitoring.Abstract;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Npgsql;

// The tests share two databases, and a started host's background service delivers every due row.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvavik.Api.Webhook.Infrastructure.Tests;

public abstract class TestConfigurator : BaseApiWebhookInfrastructureConfigurator
{
    /// <summary>
    /// This is virtual, so a subclass that changes it, such as one with a bad password, also
    /// changes what ConfigureUnitOfWorkProvider hands to the unit of work.
    /// </summary>
    public override string ConnectionString => TestHost.ConnectionString(DriverType);

    public override void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<IDbTransaction> options)
    {
        options.DriverType = DriverType;
        options.ConnectionString = ConnectionString;
    }
}

public sealed class MySqlTestConfigurator : TestConfigurator
{
    public override UnitOfWorkDriverType DriverType => UnitOfWorkDriverType.MySql;
}

public sealed class PostgreSqlTestConfigurator : TestConfigurator
{
    public override UnitOfWorkDriverType DriverType => UnitOfWorkDriverType.PostgreSql;
}

/// <summary>
/// Builds hosts the way an application joins the module. The test databases come from
/// WEBHOOK_TEST_MYSQL and WEBHOOK_TEST_POSTGRES, by default this machine's, as .ci/databases makes them.
/// </summary>
public static class TestHost
{
    /// <summary>
    /// Any driver other than MySql gets the PostgreSQL string, and an environment variable that is
    /// set replaces the local default.
    /// </summary>
    public static string ConnectionString(UnitOfWorkDriverType driver) => driver == UnitOfWorkDriverType.MySql
        ? Environment.GetEnvironmentVariable("WEBHOOK_TEST_MYSQL") ?? "Server=localhost;Database=webhooks_test;User ID=webhooks;Password=webhooks"
        : Environment.GetEnvironmentVariable("WEBHOOK_TEST_POSTGRES") ?? "Host=localhost;Database=webhooks_test;Username=webhooks;Password=webhooks";

    /// <summary>
    /// Same split as ConnectionString: anything other than MySql builds a PostgreSQL host.
    /// </summary>
    public static WebApplication Build(UnitOfWorkDriverType driver, bool skipMigrationCheck = false)
        => driver == UnitOfWorkDriverType.MySql
            ? Build<MySqlTestConfigurator>(skipMigrationCheck)
            : Build<PostgreSqlTestConfigurator>(skipMigrationCheck);

    public static WebApplication Build<TConfigurator>(bool skipMigrationCheck = false, Action<IServiceCollection>? services = null)
        where TConfigurator : BaseApiWebhookInfrastructureConfigurator, IApiWebhookInfrastructureConfigurator
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port, so the hosts cannot collide on a fixed one.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddMonitoringService();
        builder.Services.AddApiWebhookInfrastructure<TConfigurator>();
        // The callback runs after the module registers its services, so a registration it adds
        // comes later and wins single-service resolution.
        services?.Invoke(builder.Services);
        var app = builder.Build();
        // Tests observe the schema right after Build returns, so the migration check, or its
        // failure, happens here unless skipMigrationCheck is set.
        app.UseApiWebhookInfrastructure(skipMigrationCheck);
        return app;
    }

    /// <summary>
    /// The connection is returned already open, and the caller owns it and must dispose it.
    /// </summary>
    public static DbConnection Open(UnitOfWorkDriverType driver)
    {
        DbConnection connection = driver == UnitOfWorkDriverType.MySql
            ? new MySqlConnection(ConnectionString(driver))
            : new NpgsqlConnection(ConnectionString(driver));
        connection.Open();
        return connection;
    }

    public static void DropTables(UnitOfWorkDriverType driver)
    {
        using var connection = Open(driver);
        // IF EXISTS lets this run on a database where some or all of these tables are already
        // gone.
        connection.Execute("DROP TABLE IF EXISTS WebhookRetry, WebhookGroup, WebhookReceiver, WebHookInfrastructureMigrationHistory");
    }

    public static IUnitOfWork<IDbTransaction> UnitOfWork(IServiceScope scope)
        => scope.ServiceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(ApiWebHookInfrastructureConsts.UnitOfWorkName);

    public static IApiWebhookInfrastructureService Service(IServiceScope scope)
        => scope.ServiceProvider.GetRequiredService<IApiWebhookInfrastructureService>();

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each key is "test-" plus 12 of them,
    /// 17 characters in all.
    /// </summary>
    public static string NewKey() => "test-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A null channel falls back to the default channel.
    /// </summary>
    public static ApiWebhookReceiverRequest Receiver(string key, string url, string secret = "secret-key-1234",
        ApiWebhookInfrastructureChannel? channel = null) => new()
    {
        ReceiverKey = key,
        Channel = channel ?? ApiWebhookInfrastructureChannel.Default,
        WebhookUrl = url,
        SecretKey = secret
    };

    /// <summary>
    /// Queued requests always use the default channel, so they match receivers built with
    /// Receiver's default.
    /// </summary>
    public static QueueWebhookRequest Queue(string key, ApiWebhookInfrastructureLinkedToType type, string content) => new()
    {
        LinkedToKey = key,
        LinkedToType = type,
        Channel = ApiWebhookInfrastructureChannel.Default,
        WebhookContent = content
    };
}
