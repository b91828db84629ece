using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Keeps the optimization history as one JSON file, newest entry first, capped at 500 entries.
/// One lock covers every load and save.
/// </summary>
public sealed class OptimizationHistoryStore
{
    private const int Cap = 500;
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(ApplicationPaths.History, "optimization-history.json");

    public IReadOnlyList<OptimizationHistoryEntry> List()
    {
        lock (_gate) return Load();
    }

    public void Append(OptimizationHistoryEntry entry)
    {
        lock (_gate)
        {
            ApplicationPaths.EnsureCreated();
            var entries = Load();
            entries.Insert(0, entry);
            if (entries.Count > Cap) entries.RemoveRange(Cap, entries.Count - Cap);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, Json));
        }
    }

    private List<OptimizationHistoryEntry> Load()
    {
        if (!File.Exists(FilePath)) return [];
        // A malformed file reads as empty, so the next append starts it afresh.
        try { return JsonSerializer.Deserialize<List<OptimizationHistoryEntry>>(File.ReadAllText(FilePath), Json) ?? []; }
        catch { return []; }
    }
}
