namespace TranscribeApp.Core.Data;

using Microsoft.Data.Sqlite;
using System.Data;
using Dapper;

public sealed class Database
{
    /// <summary>
    /// Runs once before any query, so snake_case columns map onto PascalCase properties.
    /// </summary>
    static Database() =>
        DefaultTypeMap.MatchNamesWithUnderscores = true;

    public string Path { get; }

    private readonly string _connectionString;

    public Database(string path)
    {
        Path = path;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Pooling = true,
        }.ToString();
    }

    public SqliteConnection Open()
    {
        SqliteConnection connection = new(_connectionString);
        connection.Open();
        // Another connection holding a lock makes this one wait up to 5 s instead of failing at
        // once with SQLITE_BUSY.
        connection.Execute("PRAGMA busy_timeout = 5000");
        return connection;
    }

    /// <summary>Applies the bundled migration scripts newer than <c>user_version</c>, in order, and returns the number applied.</summary>
    public int Migrate()
    {
        using var connection = Open();
        var version = connection.ExecuteScalar<long>("PRAGMA user_version");
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The number is the first three characters after ".Migrations."; e.g.
        // "X.Migrations.007_add.sql" gives 7. Without three digits the parse fails.
        var migrations = assembly.GetManifestResourceNames()
            .Where(n => n.Contains(".Migrations.", StringComparison.Ordinal) &&
                        n.EndsWith(".sql", StringComparison.Ordinal))
            .Select(n => (name: n, number: int.Parse(n.Split(".Migrations.", StringSplitOptions.None)[1][..3])))
            .OrderBy(m => m.number);

        var applied = 0;
        foreach (var (name, next) in migrations)
        {
            if (next <= version) continue;
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            // Each script and its version bump run in one transaction, so a script that fails
            // partway leaves none of its statements behind, user_version stays at the last
            // success, and the whole script is retried next time.
            using var transaction = connection.BeginTransaction();
            connection.Execute(reader.ReadToEnd(), transaction: transaction);
            connection.Execute("PRAGMA user_version = " + next, transaction: transaction);
            transaction.Commit();
            applied++;
        }
        return applied;
    }
}
