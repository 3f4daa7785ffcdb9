// Stand-in for the Dapper.Transaction package, which the registry does not serve: Dapper's calls
// made on a transaction, handed on to Dapper with the transaction's connection and the transaction.
using System.Data;

namespace Dapper.Transaction;

public static class TransactionExtensions
{
    public static int Execute(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.Execute(sql, param, transaction);

    public static Task<int> ExecuteAsync(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.ExecuteAsync(sql, param, transaction);

    public static Task<IEnumerable<T>> QueryAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.QueryAsync<T>(sql, param, transaction);

    public static Task<T?> QueryFirstOrDefaultAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.QueryFirstOrDefaultAsync<T>(sql, param, transaction);

    public static Task<T?> ExecuteScalarAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.ExecuteScalarAsync<T>(sql, param, transaction);
}
