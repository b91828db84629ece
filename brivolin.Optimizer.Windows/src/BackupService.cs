/*
 * Keeps a JSON index of backup records next to one payload file per backup. Every public call
 * takes the instance lock, reloads the whole index from disk, changes it and writes it back.
 * Create writes the payload before the record enters the index. TryDelete removes the file before
 * dropping the record, so a failed delete leaves the entry listed.
 */
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Windows;

public sealed class BackupService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Serializes the load-modify-save sequence for callers sharing this instance; the index file
    /// itself is not locked.
    /// </summary>
    private readonly object _gate = new();
    public BackupService() => ApplicationPaths.EnsureCreated();

    public IReadOnlyList<BackupRecord> List()
    {
        lock (_gate) return LoadIndex();
    }

    public BackupRecord Create(string type, string description, string payloadJson, string? optimizerId = null)
    {
        lock (_gate)
        {
            var record = new BackupRecord { Type = type, Description = description, RelatedOptimizerId = optimizerId, PayloadJson = payloadJson };
            var path = Path.Combine(ApplicationPaths.Backups, $"{record.Id:N}.json");
            File.WriteAllText(path, payloadJson);
            // Marking the file read-only is best effort: any failure is ignored and the backup
            // still completes.
            try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly); } catch { }
            // Rebuilt so the indexed record carries the payload file path, reusing the first
            // record's Id so the file name and the index entry stay matched.
            record = new BackupRecord { Id = record.Id, Type = record.Type, Description = record.Description, RelatedOptimizerId = record.RelatedOptimizerId, CreatedAt = record.CreatedAt, PayloadPath = path, PayloadJson = payloadJson };
            var index = LoadIndex();
            index.Add(record);
            SaveIndex(index);
            return record;
        }
    }

    public BackupRecord? Get(Guid id)
    {
        lock (_gate) return LoadIndex().FirstOrDefault(x => x.Id == id);
    }

    public void MarkRestored(Guid id)
    {
        lock (_gate)
        {
            var index = LoadIndex();
            var record = index.FirstOrDefault(x => x.Id == id);
            if (record is null) return;
            record.Restored = true;
            record.RestoredAt = DateTimeOffset.UtcNow;
            SaveIndex(index);
        }
    }

    public bool TryDelete(Guid id, out string message)
    {
        lock (_gate)
        {
            var index = LoadIndex();
            var record = index.FirstOrDefault(x => x.Id == id);
            if (record is null) { message = "Backup not found."; return false; }
            if (File.Exists(record.PayloadPath))
            {
                // The read-only flag set in Create must be cleared first, since File.Delete
                // refuses read-only files; on failure the index entry is kept.
                try { File.SetAttributes(record.PayloadPath, FileAttributes.Normal); File.Delete(record.PayloadPath); }
                catch (Exception ex) { message = "Unable to delete protected backup file: " + ex.Message; return false; }
            }
            index.RemoveAll(x => x.Id == id);
            SaveIndex(index);
            message = "Backup deleted.";
            return true;
        }
    }

    private List<BackupRecord> LoadIndex()
    {
        var path = ApplicationPaths.BackupIndex;
        // A missing index file means no backups; a JSON null also yields an empty list, while
        // malformed JSON throws.
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<BackupRecord>>(File.ReadAllText(path), JsonOptions) ?? [];
    }

    private void SaveIndex(List<BackupRecord> index)
        => File.WriteAllText(ApplicationPaths.BackupIndex, JsonSerializer.Serialize(index, JsonOptions));
}
