namespace IvoryBastion;

// Host requests are idempotent and resend until the next authoritative snapshot
// carries their monotonic id back to the sender.
internal static class BastionRequestRules
{
    internal const int BatchSize = 24;
    internal const int PendingLimit = 512;
    internal const int AckCount = 128;
    internal const float Retry = .18f;
    internal const float Flush = .05f;
    internal const float Timeout = 8;
    internal const float InputGrace = .35f;
    internal const float FormGrace = 1.6f;
    internal const float GroundGrace = .4f;
    internal const float BoostHeartbeat = .35f;
    internal const float BoostLease = 1.5f;
    /// <summary>
    /// Wrap-aware comparison: the unsigned difference read as signed is positive when a is less
    /// than 2^31 steps ahead of b, so 1 counts as newer than 0xFFFFFFFF.
    /// </summary>
    internal static bool Newer(uint a, uint b) => (int)(a - b) > 0;
    /// <summary>
    /// Wraps past the maximum and skips 0, which every receiver treats as "no id".
    /// </summary>
    internal static uint Next(ref uint value) { value = unchecked(value + 1); if (value == 0) value = 1; return value; }
    /// <summary>
    /// Rejects NaN, infinities and negative values; only a finite remainder in [0, .35] counts as
    /// near ready.
    /// </summary>
    internal static bool NearReady(float remaining) =>
        !float.IsNaN(remaining) && !float.IsInfinity(remaining) && remaining <= InputGrace && remaining >= 0;
}

// duplicate packets from the fixed outbox can arrive long after later inputs;
// retain exactly-once semantics without accumulating an unbounded history
internal sealed class BastionRequestWindow
{
    /// <summary>
    /// 4096 slots; an id older than the newest by this many or more is rejected outright, so a slot
    /// is only reused by an id 4096 apart.
    /// </summary>
    readonly uint[] seen = new uint[64 * 64];
    uint newest;

    internal bool Accept(uint id)
    {
        // Zero is the reserved "no id" value and is never applied.
        if (id == 0) return false;
        if (newest == 0 || BastionRequestRules.Newer(id, newest)) newest = id;
        else if (unchecked(newest - id) >= seen.Length) return false;
        int slot = (int)(id % (uint)seen.Length);
        // Exact match in its slot means this id was already applied.
        if (seen[slot] == id) return false;
        seen[slot] = id;
        return true;
    }
}

// the most recent applied ids are echoed by the next snapshot; the payload
// stays bounded
internal sealed class BastionRequestAcks
{
    readonly System.Collections.Generic.List<uint> ids = new();
    internal void Add(uint id)
    {
        if (id == 0) return;
        // Removing first moves a re-applied id to the end, so it survives trimming longer and
        // appears once.
        ids.Remove(id);
        ids.Add(id);
        // Oldest echoed id falls off once 128 are held.
        if (ids.Count > BastionRequestRules.AckCount) ids.RemoveAt(0);
    }
    internal uint[] Snapshot() => ids.ToArray();
}

// every player-visible host request needs one stable id; these classes keep
// the fixed-size resend queue separate from Unity components and Network IO
internal sealed class BastionRequestOutbox
{
    sealed class Entry { internal BastionRequest Request; internal float Created, Sent = float.NegativeInfinity; }
    readonly System.Collections.Generic.List<Entry> entries = new();
    uint sequence;
    int cursor;
    internal int Count => entries.Count;

    internal uint Enqueue(BastionRequest request, float now)
    {
        // only the latest boost request is kept
        if (request.Kind == BastionRequestKind.Boost)
            entries.RemoveAll(e => e.Request.Kind == BastionRequestKind.Boost);
        // When full, the oldest shot request is evicted to make room; shots are the only
        // expendable kind.
        if (entries.Count >= BastionRequestRules.PendingLimit)
        {
            int expendable = entries.FindIndex(e => e.Request.Shot);
            // saturated by important requests, drop the new one
            if (expendable < 0) return 0;
            entries.RemoveAt(expendable);
        }
        // Ids are assigned only after admission, so a rejected request consumes no id.
        request.Id = BastionRequestRules.Next(ref sequence);
        entries.Add(new Entry { Request = request, Created = now });
        return request.Id;
    }
    internal void Acknowledge(uint[] ids)
    {
        if (ids == null || ids.Length == 0) return;
        // Echoed ids newer than the local sequence move it forward, so new ids keep ascending past
        // anything the host has already seen.
        foreach (var id in ids)
            if (id != 0 && (sequence == 0 || BastionRequestRules.Newer(id, sequence))) sequence = id;
        var received = new System.Collections.Generic.HashSet<uint>(ids);
        entries.RemoveAll(e => received.Contains(e.Request.Id));
    }
    // reports whether an expired request was neither a shot nor a boost
    internal bool Expire(float now)
    {
        bool important = false;
        entries.RemoveAll(e =>
        {
            // Requests older than 8 seconds are dropped whether or not they were ever sent.
            if (now - e.Created < BastionRequestRules.Timeout) return false;
            important |= !e.Request.Shot && e.Request.Kind != BastionRequestKind.Boost;
            return true;
        });
        return important;
    }
    internal BastionRequest[] Batch(float now)
    {
        var batch = new System.Collections.Generic.List<BastionRequest>(BastionRequestRules.BatchSize);
        // First pass sends non-shot requests in queue order, each at most once per .18 s retry
        // window.
        for (int i = 0; i < entries.Count && batch.Count < BastionRequestRules.BatchSize; i++)
        {
            var entry = entries[i];
            if (entry.Request.Shot || now - entry.Sent < BastionRequestRules.Retry) continue;
            entry.Sent = now; batch.Add(entry.Request);
        }
        int count = entries.Count;
        // The cursor can point past the end after removals, so it is wrapped before use.
        if (count > 0) cursor %= count;
        // keep advisory taps available after important reminders; rotate after
        // each send so a long continuous press cannot evict pending requests
        for (int scanned = 0; scanned < count && batch.Count < BastionRequestRules.BatchSize; scanned++)
        {
            var entry = entries[cursor];
            cursor = (cursor + 1) % count;
            if (!entry.Request.Shot || now - entry.Sent < BastionRequestRules.Retry) continue;
            entry.Sent = now; batch.Add(entry.Request);
        }
        return batch.ToArray();
    }
}
internal sealed class BastionSnapshotSequence
{
    uint sequence;
    internal bool Accept(uint id)
    {
        // Zero and anything not strictly newer than the last accepted snapshot are refused, which
        // discards duplicates and out-of-order arrivals.
        if (id == 0 || sequence != 0 && !BastionRequestRules.Newer(id, sequence)) return false;
        sequence = id; return true;
    }
}
