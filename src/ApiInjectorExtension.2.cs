/*
 * Wires the webhook module into a host in two phases. AddApiWebhookInfrastructure runs at
 * registration: it builds one configurator up front and uses its driver type to register keyed
 * driver options, a keyed unit of work and a matching keyed migrator, then the mapper cases,
 * service, repository, background worker and translations. UseApiWebhookInfrastructure runs after
 * the container is built and, unless told to skip, applies the migrations inside the keyed unit of
 * work's transaction, rethrowing any failure to its caller. The string keys from
 * ApiWebHookInfrastructureConsts must match between the two phases, or resolution fails.
 */
using System.Data;
using System.Reflection;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Core.Mapper.Dependency;
using Jalvavik.Core.Utils;
using Jalvavik.Localization;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Webhook.Infrastructure;

public static class ApiInjectorExtension
{
    public static IServiceCollection AddApiWebhookInfrastructure<TApiWebhookConfigurator>(
        this IServiceCollection services)
        where TApiWebhookConfigurator : BaseApiWebhookInfrastructureConfigurator, IApiWebhookInfrastructureConfigurator
    {
        // This instance exists only during registration, and the lambdas below capture it. The
        // driver options and unit-of-work setup therefore come from this instance, not from the
        // instances the container later creates.
        var apiWebhookConfigurator = ActivatorUtils.CreateInstanceWithDefaultParams<TApiWebhookConfigurator>();

        services.AddKeyedSingleton<ApiUnitOfWorkDbDriverOptions>(ApiWebHookInfrastructureConsts.DbDriverOptions,
            (serviceProvider, serviceKey) =>
                new ApiUnitOfWorkDbDriverOptions
                {
                    DriverType = apiWebhookConfigurator.DriverType,
                });

        // Transient, so each resolution gets a new configurator, separate from the one built
        // above.
        services.AddTransient<IApiWebhookInfrastructureConfigurator, TApiWebhookConfigurator>();

        services.AddUnitOfWorkSupport<IDbTransaction>(o =>
        {
            o.Key = ApiWebHookInfrastructureConsts.UnitOfWorkName;

            apiWebhookConfigurator.ConfigureUnitOfWorkProvider(o);
        });

        // Only MySql and PostgreSql get a migrator. Any other driver type throws here, at
        // registration, instead of later when UseApiWebhookInfrastructure tries to resolve the
        // keyed migrator.
        switch (apiWebhookConfigurator.DriverType)
        {
            case UnitOfWorkDriverType.MySql:
            {
                services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, ApiWebHookInfrastructureMySqlDataMigrator>(
                    ApiWebHookInfrastructureConsts.DbMigratorName);
                break;
            }
            case UnitOfWorkDriverType.PostgreSql:
            {
                services
                    .AddKeyedTransient<IApiDataMigrator<IDbTransaction>, ApiWebHookInfrastructurePostgreSqlDataMigrator>(
                        ApiWebHookInfrastructureConsts.DbMigratorName);
                break;
            }
            default:
                throw new ApiFatalException($"Unexpected driver type {apiWebhookConfigurator.DriverType}");
        }

        services.AddTypeMapper(o => { ApiWebhookInfrastructureMapperCasesInjector.AddWebhookInfrastructureMapperCases(o); });

        services.AddTransient<IApiWebhookInfrastructureService, ApiWebhookInfrastructureService>();
        services.AddTransient<IApiWebhookInfrastructureRepository, ApiWebhookInfrastructureRepository>();
        services.AddHostedService<ApiWebhookInfrastructureBackgroundService>();

        // GetExecutingAssembly is the assembly that holds this code, so the translations come from
        // this module's own resources.
        var assembly = Assembly.GetExecutingAssembly();
        services.AddTranslationsFromResource(assembly);

        return services;
    }

    public static IEndpointRouteBuilder UseApiWebhookInfrastructure(this IEndpointRouteBuilder builder,
        bool skipMigrationCheck = false)
    {
        // Disposing the scope at the end of the method also disposes the disposable services
        // resolved from it for the migration.
        using var scope = builder.ServiceProvider.CreateScope();
        
        var serviceProvider = scope.ServiceProvider;

        if (!skipMigrationCheck)
        {
            var dbDataUnitOfWork = serviceProvider
                .GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(ApiWebHookInfrastructureConsts.UnitOfWorkName);

            var migrator = serviceProvider
                .GetRequiredKeyedService<IApiDataMigrator<IDbTransaction>>(
                    ApiWebHookInfrastructureConsts.DbMigratorName);

            var monitoring = serviceProvider.GetRequiredService<IMonitoringService>();

            // The catch covers getting the transaction, running the migration and committing. Any
            // failure among them, including the ApiFatalException thrown for a failed migration,
            // ends in the rollback below.
            try
            {
                var transaction = dbDataUnitOfWork.GetTransaction();

                // A failed migration stops startup; NotFound continues and commits the same way
                // as Success.
                switch (migrator.ApplyMigrations(transaction))
                {
                    case MigrationResult.Success:
                        break;
                    case MigrationResult.MigrationNotFound:
                        break;
                    case MigrationResult.MigrationFailed:
                        throw new ApiFatalException("Webhook infrastructure migration failed");
                }

                dbDataUnitOfWork.CommitTransaction();
            }
            catch (Exception e)
            {
                dbDataUnitOfWork.RollbackTransaction();
                
                monitoring.LogException(
                    "Failed to execute webhook infrastructure migration scripts", e);
                monitoring.LogError(
                    "Failed to execute webhook infrastructure migration scripts");
                
                // A bare throw keeps the original stack trace, so the call fails for its caller
                // instead of returning the builder.
                throw;
            }   
        }
        
        return builder;
    }
}
