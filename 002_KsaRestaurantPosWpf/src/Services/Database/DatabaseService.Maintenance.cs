/*
 * Upkeep of the local SQLite store, asked for from the till's database screen: VACUUM rebuilds the
 * file to reclaim free pages, and the integrity check reports SQLite's own findings.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        public void VacuumLocalStore()
        {
            using var conn = new SqliteConnection(_sqliteConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("VACUUM;", conn);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// One line per problem found, or the single line "ok" when the file is sound.
        /// </summary>
        public List<string> CheckLocalStoreIntegrity()
        {
            var lines = new List<string>();
            using var conn = new SqliteConnection(_sqliteConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("PRAGMA integrity_check;", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) lines.Add(reader.GetString(0));
            return lines;
        }
    }
}
