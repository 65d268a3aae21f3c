/*
 * Reads and writes session summaries in a SQLite file under AppDataPath through sqlite-net. Each
 * database call opens a fresh connection, creating the folder first when it is absent. AppDataPath
 * must be set, and MigrateDatabase run, before any other call. A session is inserted once with
 * SaveToDatabase; after that UpdateInDatabase, either called directly or from the periodic sync
 * loop, rewrites the same row by its primary key.
 */
using BlinkEase.Detection;
using SQLite;
using System.Threading;
using System.Linq;

namespace BlinkEase.Persistence;

public static class SessionPersistenceMethods
{
    public static string AppDataPath { get; set; } = null!;

    /// <summary>
    /// A new connection is built on every access, so it is not shared between calls.
    /// </summary>
    static SQLiteAsyncConnection _Database =>
        !Directory.Exists(AppDataPath) ? (Directory.CreateDirectory(AppDataPath), new SQLiteAsyncConnection(Path.Combine(AppDataPath, "BlinkEaseData.db"), true)).Item2 : new SQLiteAsyncConnection(Path.Combine(AppDataPath, "BlinkEaseData.db"), true);

    /// <summary>
    /// Runs a background loop that rewrites the row once per interval until the returned source is
    /// cancelled. Cancelling makes WaitForNextTickAsync throw, which ends the loop because that
    /// call sits outside the try.
    /// </summary>
    public static CancellationTokenSource AttachPeriodicSyncTask(this DetectionSession session, TimeSpan interval, Action<Exception>? onException = null)
    {
        var cts = new CancellationTokenSource();
        Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(cts.Token))
            {
                try
                {
                    await session.UpdateInDatabase();
                }
                catch (Exception ex)
                {
                    // An update failure is reported and the loop carries on to the next tick.
                    onException?.Invoke(ex);
                }
            }
        });
        return cts;
    }

    public static async Task<SessionSummary?> FetchSummary(this DetectionSession session)
    {
        // Looks the row up by primary key; returns null when no row has that key.
        return (await _Database.FindAsync<PersistentSessionSummary>(session.SessionId))?.ToSessionSummary();
    }
    
    public static async Task<SessionSummary[]> FetchSessionSummaries(DateTimeOffset from, DateTimeOffset to)
    {
        long fromMilliseconds = from.ToUnixTimeMilliseconds();
        long toMilliseconds = to.ToUnixTimeMilliseconds();
        // Keeps only sessions lying wholly inside the range with nonzero length: for a range of
        // 10:00–12:00, a session from 11:30 to 12:10 is left out.
        return (await _Database.Table<PersistentSessionSummary>()
            .Where(session => session.StartTime >= fromMilliseconds && session.EndTime <= toMilliseconds && session.TotalDuration > 0)
            .ToArrayAsync() ?? [])
            .Select(session => session.ToSessionSummary())
            .ToArray();
    }

    public static async Task MigrateDatabase()
    {
        // Creates the table if it is absent and adds any columns missing from the row class.
        await _Database.CreateTableAsync<PersistentSessionSummary>();
    }
    
    public static async Task SaveToDatabase(this DetectionSession session)
    {
        // Inserting a second row with an Id that is already stored fails on the primary key.
        await _Database.InsertAsync(session.Summary.ToPersistentSummary());
    }

    public static async Task UpdateInDatabase(this DetectionSession session)
    {
        // Changes only an existing row; if SaveToDatabase never ran, no row matches and nothing is
        // stored.
        await _Database.UpdateAsync(session.Summary.ToPersistentSummary());
    }

    public static async Task PruneSessionSummaries()
    {
        var cutoffTimestamp = DateTimeOffset.Now.AddMonths(-2).ToUnixTimeMilliseconds();
        // Deletes rows started more than two months ago, and rows shorter than one second, such as
        // a TotalDuration of 999 ms.
        await _Database.Table<PersistentSessionSummary>()
            .DeleteAsync(session => session.StartTime < cutoffTimestamp || session.TotalDuration < 1000);
    }
}
