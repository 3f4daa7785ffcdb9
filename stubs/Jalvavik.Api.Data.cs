// Stand-in for the maker's data framework (Jalvavik.Api.Data): a unit of work that keeps one
// connection and one transaction for a DI scope, opened through Npgsql or MySqlConnector.
using System.Data;
using System.Data.Common;
using Jalvavik.Api.Data.Provider;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Npgsql;

namespace Jalvavik.Api.Data
{
    public interface IUnitOfWork<TTransaction>
    {
        /// <summary>The transaction in progress; the first use opens the connection and begins one.</summary>
        TTransaction GetActiveTransaction();
        void CommitActiveTransaction();
        void RollbackActiveTransaction();
        Task<TResult> ReadAsync<TResult>(Func<TTransaction, Task<TResult>> callback);
        /// <summary>Runs the callback on the active transaction, and commits it only when asked to.</summary>
        Task<TResult> WriteAsync<TResult>(Func<TTransaction, Task<TResult>> callback, bool commitTransaction);
    }

    /// <summary>Says which unit of work this is and how it connects.</summary>
    public class ApiUnitOfWorkOptions<TTransaction> : ApiUnitOfWorkDbDriverOptions
    {
        public string Key { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
    }

    internal sealed class UnitOfWork<TTransaction> : IUnitOfWork<TTransaction>, IDisposable
        where TTransaction : class, IDbTransaction
    {
        private readonly ApiUnitOfWorkOptions<TTransaction> _options;
        private DbConnection? _connection;
        private TTransaction? _transaction;

        public UnitOfWork(ApiUnitOfWorkOptions<TTransaction> options)
        {
            _options = options;
        }

        public TTransaction GetActiveTransaction()
        {
            if (_transaction != null)
                return _transaction;
            if (_connection == null)
            {
                _connection = _options.DriverType switch
                {
                    UnitOfWorkDriverType.MySql => new MySqlConnection(_options.ConnectionString),
                    UnitOfWorkDriverType.PostgreSql => new NpgsqlConnection(_options.ConnectionString),
                    _ => throw new NotSupportedException($"Unexpected driver type {_options.DriverType}")
                };
                _connection.Open();
            }
            return _transaction = (TTransaction)(object)_connection.BeginTransaction();
        }

        public void CommitActiveTransaction() => EndTransaction(transaction => transaction.Commit());

        public void RollbackActiveTransaction() => EndTransaction(transaction => transaction.Rollback());

        public async Task<TResult> ReadAsync<TResult>(Func<TTransaction, Task<TResult>> callback)
            => await callback(GetActiveTransaction());

        public async Task<TResult> WriteAsync<TResult>(Func<TTransaction, Task<TResult>> callback, bool commitTransaction)
        {
            var result = await callback(GetActiveTransaction());
            if (commitTransaction)
                CommitActiveTransaction();
            return result;
        }

        /// <summary>What was not committed is rolled back, and the connection closed.</summary>
        public void Dispose()
        {
            RollbackActiveTransaction();
            _connection?.Dispose();
        }

        private void EndTransaction(Action<TTransaction> end)
        {
            if (_transaction == null)
                return;
            try
            {
                end(_transaction);
            }
            finally
            {
                _transaction.Dispose();
                _transaction = null;
            }
        }
    }
}

namespace Jalvavik.Api.Data.Dependency
{
    public static class UnitOfWorkServiceCollectionExtensions
    {
        /// <summary>Registers a scoped unit of work under the options' key.</summary>
        public static IServiceCollection AddUnitOfWorkSupport<TTransaction>(this IServiceCollection services,
            Action<ApiUnitOfWorkOptions<TTransaction>> configure)
            where TTransaction : class, IDbTransaction
        {
            var options = new ApiUnitOfWorkOptions<TTransaction>();
            configure(options);
            return services.AddKeyedScoped<IUnitOfWork<TTransaction>>(options.Key,
                (_, _) => new UnitOfWork<TTransaction>(options));
        }
    }
}

namespace Jalvavik.Api.Data.Provider
{
    public enum UnitOfWorkDriverType
    {
        MySql,
        PostgreSql
    }

    public class ApiUnitOfWorkDbDriverOptions
    {
        public UnitOfWorkDriverType DriverType { get; set; }
    }
}
