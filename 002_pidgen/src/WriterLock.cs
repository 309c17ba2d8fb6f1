using System;
using System.IO;
using System.Text.Json;

namespace pidgen;

/// <summary>
/// One writer at a time per project. The lock is a sentinel file inside the project folder naming who
/// holds it and since when; a second writer is refused until the holder releases it or the lock goes
/// stale.
/// </summary>
internal static class WriterLock
{
    private const string FileName = "pidgen.writer.lock";

    /// <summary>A lock older than this no longer blocks another writer.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    /// <summary>Who holds the lock and since when: what a refusal has to name. Stored as one line of JSON.</summary>
    public sealed class Holder
    {
        public string User { get; set; }
        public string Machine { get; set; }
        public DateTime At { get; set; }

        /// <summary>
        /// The holder is matched on user and machine together; the same user on another machine is
        /// someone else.
        /// </summary>
        public bool IsMe =>
            string.Equals(User, Environment.UserName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    public static Holder Read(string projectFolder)
    {
        string path = Path.Combine(projectFolder, FileName);
        if (!File.Exists(path)) return null;
        // A lock file that cannot be read or parsed counts as no lock, so Acquire overwrites it.
        try { return JsonSerializer.Deserialize<Holder>(File.ReadAllText(path)); }
        catch { return null; }
    }

    /// <summary>
    /// Take the project for writing, or explain why not. Re-taking a lock you hold is always allowed
    /// (it stamps a fresh time); taking over one that has gone stale is allowed too.
    /// </summary>
    public static void Acquire(string projectFolder)
    {
        Holder holder = Read(projectFolder);
        // Times are kept in UTC; 30 minutes after At, for example 09:00 to 09:30 UTC, another
        // writer may take over.
        if (holder != null && !holder.IsMe && DateTime.UtcNow - holder.At < StaleAfter)
            throw new ApiException(
                $"{holder.User} on {holder.Machine} is the current writer of this project (last change {holder.At.ToLocalTime():HH:mm}). " +
                $"One writer at a time: ask them to release it, or wait until {(holder.At + StaleAfter).ToLocalTime():HH:mm}.");

        // The read check and this write are two separate steps, so two writers arriving together
        // can both pass the check.
        Holder acquired = new() { User = Environment.UserName, Machine = Environment.MachineName, At = DateTime.UtcNow };
        File.WriteAllText(Path.Combine(projectFolder, FileName), JsonSerializer.Serialize(acquired));
    }

    /// <summary>
    /// Let go of the lock. Only the holder may release it. A missing lock is not an error; it returns false.
    /// </summary>
    public static bool Release(string projectFolder)
    {
        Holder holder = Read(projectFolder);
        if (holder == null) return false;
        // A stale lock held by someone else still cannot be released here; Acquire takes it over
        // instead.
        if (!holder.IsMe)
            throw new ApiException($"The lock belongs to {holder.User} on {holder.Machine}; only they can release it.");

        File.Delete(Path.Combine(projectFolder, FileName));
        return true;
    }
}
