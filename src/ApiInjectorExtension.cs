/*
 * Registers the webhook infrastructure in dependency injection and, at startup, brings its
 * database schema up to date. AddApiWebhookInfrastructure builds one configurator instance. It
 * reads that instance's DriverType for the keyed driver options and to choose a MySQL or
 * PostgreSQL migrator, so the driver is fixed at registration time. UseApiWebhookInfrastructure
 * runs after the services are built. It resolves the keyed unit of work and migrator by the same
 * keys from ApiWebHookInfrastructureConsts and applies migrations in the unit of work's active
 * transaction.
 */
using System.Reflection;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Core.Mapper.Dependency;
using Jalvavik.Core.Utils;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Localization;

namespace Jalvavik.Api.Webhook.Infrastructure;

public static class ApiInjectorExtension
{
    public static IServiceCollection AddApiWebhookInfrastructure<TApiWebhookConfigurator>(
            this IServiceCollection services )
        where TApiWebhookConfigurator : BaseApiWebhookInfrastructureConfigurator, IApiWebhookInfrastructureConfigurator
    {
        // This instance exists only during registration. Its DriverType is captured by the
        // singleton factory below, and its ConfigureUnitOfWorkProvider shapes the unit of work
        // options.
        var configurator = ActivatorUtils.CreateInstanceWithDefaultParams<TApiWebhookConfigurator>();

        // Keyed by DbDriverOptions, so consumers must ask for that key to get the driver. The
        // factory runs on first resolution.
        services.AddKeyedSingleton( serviceKey: ApiWebHookInfrastructureConsts.DbDriverOptions,
                                    ( serviceProvider, serviceKey ) => new ApiUnitOfWorkDbDriverOptions
                                    {
                                        DriverType = configurator.DriverType
                                    } );

        services.AddScopedServiceConfigurator<IApiWebhookInfrastructureConfigurator, TApiWebhookConfigurator>();

        // Key is set before the configurator runs, giving the unit of work the name UnitOfWorkName
        // that both UseApiWebhookInfrastructure and the background service use to resolve it.
        services.AddUnitOfWorkSupport<System.Data.IDbTransaction>( o =>
                                     {
                                         o.Key = ApiWebHookInfrastructureConsts.UnitOfWorkName;
                                         configurator.ConfigureUnitOfWorkProvider( o );
                                     }
                                   );

        // switch database migration
        switch( configurator.DriverType )
        {
            // Transient and keyed by DbMigratorName, so each resolution gets a new migrator for
            // the configured driver. Any other driver type stops registration with
            // ApiFatalException before the app is built.
            case UnitOfWorkDriverType.MySql:
                services
                   .AddKeyedTransient<IApiDataMigrator<System.Data.IDbTransaction>, ApiWebHookInfrastructureMySqlDataMigrator>(
                        ApiWebHookInfrastructureConsts.DbMigratorName );
                break;
            case UnitOfWorkDriverType.PostgreSql:
                services
                   .AddKeyedTransient<IApiDataMigrator<System.Data.IDbTransaction>, ApiWebHookInfrastructurePostgreSqlDataMigrator>(
                        ApiWebHookInfrastructureConsts.DbMigratorName );
                break;
            default:
                throw new ApiFatalException( $"Unexpected driver type {configurator.DriverType}" );
        }

        services.AddTypeMapper( o =>
                                {
                                    o.AddWebhookInfrastructureMapperCases();
                                } );
        // Service and repository are transient. The background service resolves its repository
        // from a fresh scope on every polling pass.
        services.AddTransient<IApiWebhookInfrastructureService, ApiWebhookInfrastructureService>();
        services.AddTransient<IApiWebhookInfrastructureRepository, ApiWebhookInfrastructureRepository>();
        services.AddHostedService<ApiWebhookInfrastructureBackgroundService>();

        // GetExecutingAssembly is the assembly holding this code, so translations come from this
        // library's embedded resources rather than the host's.
        var assembly = Assembly.GetExecutingAssembly();
        services.AddTranslationsFromResource( assembly );

        return services;
    }

    public static IEndpointRouteBuilder UseApiWebhookInfrastructure( this IEndpointRouteBuilder builder,
                                                                       bool                     skipMigrationCheck = false )
    {
        // A temporary scope lets scoped services such as the unit of work be resolved and then
        // disposed after migration. With skipMigrationCheck true, the scope is created and
        // disposed unused.
        using( var scope = builder.ServiceProvider.CreateScope() )
        {
            var serviceProvider = scope.ServiceProvider;
            if( !skipMigrationCheck )
            {
                var unitOfWork = serviceProvider
                                .GetRequiredKeyedService<IUnitOfWork<System.Data.IDbTransaction>>(
                                     ApiWebHookInfrastructureConsts.UnitOfWorkName );
                var migrator = serviceProvider
                              .GetRequiredKeyedService<IApiDataMigrator<System.Data.IDbTransaction>>(
                                   ApiWebHookInfrastructureConsts.DbMigratorName );
                var monitoring = serviceProvider
                                .GetRequiredService<IMonitoringService>();
                try
                {
                    // RollbackPerformed throws inside the try, so it reaches the catch below: the
                    // transaction is rolled back, the failure logged and the exception rethrown to
                    // stop startup.
                    switch( migrator.ApplyMigrations( unitOfWork.GetActiveTransaction() ) )
                    {
                        case MigrationResult.NoAction:
                            break;
                        case MigrationResult.Updated:
                            break;
                        case MigrationResult.RollbackPerformed:
                            throw new ApiFatalException( "Webhook infrastructure migration was rolled back" );
                    }

                    // Commit is reached for NoAction, Updated or any result the switch does not
                    // list.
                    unitOfWork.CommitActiveTransaction();
                }
                catch( Exception ex )
                {
                    // The rollback covers failures from the migrator and from the commit itself.
                    // The bare throw keeps the original stack trace.
                    unitOfWork.RollbackActiveTransaction();

                    monitoring.LogException( "Failed to execute webhook infrastructure migration scripts", ex );
                    monitoring.LogError( "Failed to execute webhook infrastructure migration scripts" );
                    throw;
                }
            }
        }

        return builder;
    }
}
