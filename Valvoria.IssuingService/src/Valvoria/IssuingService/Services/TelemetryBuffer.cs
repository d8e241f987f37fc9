namespace Valvoria.IssuingService.Services;

/// <summary>
/// Bounded, one-way telemetry buffer. Lines are kept here and drained by a caller-supplied sender; they are
/// persisted to a file so events survive restart. Old events are dropped past the cap (so it can't fill a
/// disk or grow memory); a send failure keeps them for the next attempt. Thread-safe.
/// </summary>
public sealed class TelemetryBuffer
{
    public const int DefaultCapacity = 500;
    private readonly string _path;
    private readonly int _capacity;
    private readonly object _lock = new();
    private readonly LinkedList<string> _items = new();

    public TelemetryBuffer(string path, int capacity = DefaultCapacity)
    {
        _path = path;
        // A zero or negative capacity falls back to 500.
        _capacity = capacity > 0 ? capacity : DefaultCapacity;
        Load();
    }

    public int Count { get { lock (_lock) return _items.Count; } }
    public string? DirectoryPath => Path.GetDirectoryName(_path);

    public void Enqueue(string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        lock (_lock)
        {
            // The file holds one event per line, so an embedded line break would split one event
            // into two on Load.
            _items.AddLast(line.Replace("\r", "").Replace("\n", ""));
            while (_items.Count > _capacity) _items.RemoveFirst();   // drop oldest past the cap
            Persist();
        }
    }

    /// <summary>Send in order until the queue is empty or a send fails (failed item kept for the next flush).</summary>
    public async Task DrainAsync(Func<string, Task<bool>> send, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string? head;
            // Only the head is read under the lock. The send is awaited outside it, so Enqueue is
            // not blocked meanwhile.
            lock (_lock) { if (_items.First == null) break; head = _items.First.Value; }
            bool ok;
            try { ok = await send(head).ConfigureAwait(false); }
            catch { ok = false; }
            if (!ok) return;
            // The line is removed only if it is still the head, because Enqueue may have dropped
            // it past the cap during the send.
            lock (_lock) { if (_items.First != null && _items.First.Value == head) _items.RemoveFirst(); Persist(); }
        }
    }

    public IReadOnlyList<string> Snapshot() { lock (_lock) return new List<string>(_items); }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // Blank lines are skipped. The cap is applied again in case the file holds more lines
            // than the current capacity.
            foreach (var l in File.ReadAllLines(_path)) if (!string.IsNullOrWhiteSpace(l)) _items.AddLast(l);
            while (_items.Count > _capacity) _items.RemoveFirst();
        }
        catch { /* ignore */ }
    }

    private void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(_path, _items);
        }
        catch { /* best-effort */ }
    }
}
