/*
 * Adds up the row counts of a fixed list of database tables into one total. It opens one SQLite
 * connection from the data layer's connection string and runs one COUNT query per table on it.
 */
using QuateVel.Data;
using Microsoft.Data.Sqlite;

namespace QuateVel.Licensing;

internal sealed class DemoRecordCounter
{
    /// <summary>
    /// Each name goes into the query text as written, so it must match a table in the database
    /// exactly, or that query throws.
    /// </summary>
    private static readonly string[] CountedTables =
        [
            "Alanlar",
            "Tedarikciler",
            "Musteriler",
            "Depolar",
            "UretimPartileri",
            "TohumAlimlari",
            "HazirFideAlimlari",
            "UretimOlaylari",
            "DepoHareketleri",
            "Satislar",
            "BitkiKorumaUygulamalari",
            "BiyolojikAjanUrunleri",
            "BiyolojikAjanPartileri",
            "BiyolojikAjanKullanimlari"
        ];

    public async Task<int> CountAsync()
    {
        await using SqliteConnection connection = new(DbPaths.GetConnectionString());
        await connection.OpenAsync();
        int total = 0;

        foreach (string tableName in CountedTables)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = $"SELECT COUNT(*) FROM {tableName};";
            object? result = await command.ExecuteScalarAsync();
            // A null scalar counts as zero, and the COUNT result is converted to int before it is
            // added.
            total += Convert.ToInt32(result ?? 0);
        }

        return total;
    }
}
