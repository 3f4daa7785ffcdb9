/*
 * Checks how registering and starting the webhook module handles its database schema against the
 * live MySQL and PostgreSQL test databases. Two extra configurators bend the shared
 * TestConfigurator: one casts a bare number to the driver type, and the other adds a bad password.
 * Each test builds hosts through TestHost and then reads the tables over its own connection to see
 * what start-up left behind.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Webhook.Infrastructure.Tests;

public sealed class UnknownDriverConfigurator : TestConfigurator
{
    public override UnitOfWorkDriverType DriverType => (UnitOfWorkDriverType)99;
    public override string ConnectionString => string.Empty;
}

public sealed class WrongPasswordConfigurator : TestConfigurator
{
    public override UnitOfWorkDriverType DriverType => UnitOfWorkDriverType.PostgreSql;
    /// <summary>
    /// A second Password key is appended to the PostgreSQL test string, and the test below expects
    /// building a host with it to throw a DbException.
    /// </summary>
    public override string ConnectionString => base.ConnectionString + ";Password=wrong";
}

public class RegistrationAndMigrationTests
{
    [Fact]
    public void Registration_stops_for_a_driver_that_has_no_migrator()
    {
        var builder = WebApplication.CreateBuilder();

        // The exception comes from service registration itself, before any host is built.
        Assert.Throws<ApiFatalException>(() => builder.Services.AddApiWebhookInfrastructure<UnknownDriverConfigurator>());
    }

    [Theory]
    [InlineData(UnitOfWorkDriverType.MySql)]
    [InlineData(UnitOfWorkDriverType.PostgreSql)]
    public void Start_up_creates_the_tables_once(UnitOfWorkDriverType driver)
    {
        // Dropping first makes the first build start from an empty schema; the separate connection
        // reads what the hosts wrote.
        TestHost.DropTables(driver);
        using var connection = TestHost.Open(driver);

        using (TestHost.Build(driver))
        {
            // COUNT(*) throws on a missing table, so a result of 0 shows that each table exists
            // and is empty.
            foreach (var table in new[] { "WebhookReceiver", "WebhookGroup", "WebhookRetry" })
                Assert.Equal(0, connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table}"));
        }
        // The first host is disposed by now, so this second build runs the check against a schema
        // that already exists.
        using var secondStart = TestHost.Build(driver);

        // One history row after two start-ups shows that the second start added nothing.
        Assert.Equal(1, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM WebHookInfrastructureMigrationHistory"));
        using var scope = secondStart.Services.CreateScope();
        var migrator = scope.ServiceProvider.GetRequiredKeyedService<IApiDataMigrator<IDbTransaction>>(
            ApiWebHookInfrastructureConsts.DbMigratorName);
        Assert.Equal(MigrationResult.NoAction, migrator.ApplyMigrations(TestHost.UnitOfWork(scope).GetActiveTransaction()));
    }

    [Fact]
    public void Start_up_that_skips_the_migration_check_creates_no_table()
    {
        TestHost.DropTables(UnitOfWorkDriverType.PostgreSql);

        using var app = TestHost.Build(UnitOfWorkDriverType.PostgreSql, skipMigrationCheck: true);

        using var connection = TestHost.Open(UnitOfWorkDriverType.PostgreSql);
        Assert.ThrowsAny<DbException>(() => connection.ExecuteScalar<int>("SELECT COUNT(*) FROM WebhookReceiver"));
    }

    [Fact]
    public void Start_up_stops_when_the_migration_fails()
    {
        Assert.ThrowsAny<DbException>(() => TestHost.Build<WrongPasswordConfigurator>());
        // The callback runs after the module's own registrations, so this keyed migrator is the
        // one that gets resolved, and its RollbackPerformed result must stop start-up.
        Assert.Throws<ApiFatalException>(() => TestHost.Build<PostgreSqlTestConfigurator>(services: services =>
            services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, RolledBackMigrator>(ApiWebHookInfrastructureConsts.DbMigratorName)));
    }

    private sealed class RolledBackMigrator : IApiDataMigrator<IDbTransaction>
    {
        public MigrationResult ApplyMigrations(IDbTransaction transaction) => MigrationResult.RollbackPerformed;
    }
}
