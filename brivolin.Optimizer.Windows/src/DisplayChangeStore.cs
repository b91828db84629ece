/*
 * Keeps display-change history and named display snapshots as indented JSON files in the config
 * folder. Each write, under one lock, reloads the whole file, edits the list in memory and
 * rewrites it. A missing or unparsable file loads as an empty list, so the next write replaces it.
 */
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Windows;

public sealed class DisplayChangeStore
{
    /// <summary>
    /// Serializes the load-edit-write steps, so two interleaved callers can't both read the old
    /// file and drop one update.
    /// </summary>
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public string HistoryPath => Path.Combine(ApplicationPaths.Config, "display-history.json");
    public string SnapshotPath => Path.Combine(ApplicationPaths.Config, "display-snapshots.json");

    public void Record(DisplayApplyResult result)
    {
        lock (_gate)
        {
            ApplicationPaths.EnsureCreated();
            var entries = LoadHistory();
            entries.Insert(0, new DisplayChangeEntry
            {
                Setting = result.Setting, Device = result.Device, Before = result.Before,
                After = result.After, Succeeded = result.Succeeded, Verified = result.Verified,
                Message = result.Message
            });
            // New entries go in at the front, so this keeps the 200 newest: a full list of 200
            // becomes 201 after the insert, and the oldest entry, now last, is cut.
            if (entries.Count > 200) entries = [.. entries.Take(200)];
            File.WriteAllText(HistoryPath, JsonSerializer.Serialize(entries, Json));
        }
    }

    public IReadOnlyList<DisplayChangeEntry> History()
    {
        lock (_gate) return LoadHistory();
    }

    public void SaveSnapshot(DisplaySnapshot snapshot)
    {
        lock (_gate)
        {
            ApplicationPaths.EnsureCreated();
            var snapshots = LoadSnapshots();
            // A snapshot with the same name (case ignored) and the same device name replaces the
            // old one, so "Desk" and "desk" on one device collide.
            snapshots.RemoveAll(s => string.Equals(s.Name, snapshot.Name, StringComparison.OrdinalIgnoreCase) && s.DeviceName == snapshot.DeviceName);
            snapshots.Insert(0, snapshot);
            File.WriteAllText(SnapshotPath, JsonSerializer.Serialize(snapshots, Json));
        }
    }

    public IReadOnlyList<DisplaySnapshot> Snapshots()
    {
        lock (_gate) return LoadSnapshots();
    }

    /// <summary>
    /// Matches by name only, across devices, and returns the first match, which is the latest save
    /// because saves go in at the front.
    /// </summary>
    public DisplaySnapshot? Find(string name)
        => Snapshots().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    private List<DisplayChangeEntry> LoadHistory()
    {
        if (!File.Exists(HistoryPath)) return [];
        try { return JsonSerializer.Deserialize<List<DisplayChangeEntry>>(File.ReadAllText(HistoryPath), Json) ?? []; }
        catch { return []; }
    }

    private List<DisplaySnapshot> LoadSnapshots()
    {
        if (!File.Exists(SnapshotPath)) return [];
        try { return JsonSerializer.Deserialize<List<DisplaySnapshot>>(File.ReadAllText(SnapshotPath), Json) ?? []; }
        catch { return []; }
    }
}
