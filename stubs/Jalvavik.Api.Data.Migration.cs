// Stand-in for the maker's migration framework (Jalvavik.Api.Data.Migration): runs a module's init
// script once and records it in the module's migration-history table.
using System.Data;
using Dapper;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Data.Migration;

public enum MigrationResult
{
    NoAction,
    Updated,
    RollbackPerformed
}

public interface IApiDataMigrator<TTransaction>
{
    MigrationResult ApplyMigrations(TTransaction transaction);
}

public abstract class BaseDapperDataMigrator : IApiDataMigrator<IDbTransaction>
{
    private const string InitScriptName = "InitScript";
    private readonly IMonitoringService _monitoring;

    protected BaseDapperDataMigrator(IMonitoringService monitoring)
    {
        _monitoring = monitoring;
    }

    public abstract string MigrationTableName { get; }

    /// <summary>The history table's timestamp type in the database's dialect.</summary>
    protected abstract string TimestampType { get; }

    protected abstract void ApplyInitScript(IDbTransaction transaction);

    public MigrationResult ApplyMigrations(IDbTransaction transaction)
    {
        var connection = transaction.Connection!;
        connection.Execute($"CREATE TABLE IF NOT EXISTS {MigrationTableName} (Name VARCHAR(100) NOT NULL PRIMARY KEY, AppliedAt {TimestampType} NOT NULL)",
            transaction: transaction);
        var applied = connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM {MigrationTableName} WHERE Name = @Name",
            new { Name = InitScriptName }, transaction);
        if (applied > 0)
            return MigrationResult.NoAction;

        ApplyInitScript(transaction);
        connection.Execute($"INSERT INTO {MigrationTableName} (Name, AppliedAt) VALUES (@Name, @AppliedAt)",
            new { Name = InitScriptName, AppliedAt = DateTime.UtcNow }, transaction);
        _monitoring.LogInformation($"Applied migration {InitScriptName}, recorded in {MigrationTableName}");
        return MigrationResult.Updated;
    }
}

public abstract class BaseDapperMySqlDataMigrator : BaseDapperDataMigrator
{
    protected BaseDapperMySqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    protected override string TimestampType => "DATETIME";
}

public abstract class BaseDapperPostgreSqlDataMigrator : BaseDapperDataMigrator
{
    protected BaseDapperPostgreSqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    protected override string TimestampType => "TIMESTAMPTZ";
}
