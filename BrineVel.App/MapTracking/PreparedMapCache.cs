/*
 * Holds a small oldest-first list of disposable prepared values, each behind a task that yields
 * the value once pending work and a reset finish, or null if either throws. Store appends entries,
 * TakeAsync hands one to the caller, and eviction disposes values as their tasks complete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrineVel.App.MapTracking;

internal sealed class PreparedMapCache<T>
    where T : class, IDisposable
{
    private readonly LinkedList<Entry> entries = new();
    private int capacity;
    private string? scope;
    public PreparedMapCache(int capacity = 2)
    {
        this.capacity = capacity;
    }
    internal int Count => entries.Count;
    internal void SetScope(string? next)
    {
        // Only a changed scope clears the cache; Clear resets scope to null, so the new scope is
        // assigned afterwards.
        if (scope == next) return;
        Clear();
        scope = next;
    }
    internal Task<T?> TakeAsync(PreparedMapKey key)
    {
        for (var node = entries.First; node != null; node = node.Next)
        {
            // A taken entry leaves the list, so the caller now owns disposing its value. Trimming
            // on a miss too removes the extra slot a switching Store allows: with capacity 2 and
            // [A,B,C], a miss drops A.
            if (node.Value.Key != key) continue;
            entries.Remove(node);
            Trim(capacity);
            return node.Value.Ready;
        }
        Trim(capacity);
        return Task.FromResult<T?>(null);
    }
    internal void Store(PreparedMapKey key, T value, Task? busy, Func<T, Task> reset, bool switching = false)
    {
        for (var node = entries.First; node != null;)
        {
            var next = node.Next;
            if (node.Value.Key == key)
            {
                entries.Remove(node);
                DisposeReady(node.Value.Ready);
            }
            node = next;
        }
        entries.AddLast(new Entry(key, Retire(value, busy, reset)));
        // Switching keeps one entry over capacity until the next take.
        Trim(capacity + (switching ? 1 : 0));
    }
    private void Trim(int maximum)
    {
        while (entries.Count > maximum)
        {
            var first = entries.First;
            entries.RemoveFirst();
            DisposeReady(first!.Value.Ready);
        }
    }
    private static async Task<T?> Retire(T value, Task? busy, Func<T, Task> reset)
    {
        try
        {
            if (busy != null) await busy.ConfigureAwait(false);
            await reset(value).ConfigureAwait(false);
            return value;
        }
        catch
        {
            // A failure in busy or reset disposes the value here, so a taker receives null
            // instead.
            value.Dispose();
            return null;
        }
    }
    private static async Task DisposeReady(Task<T?> ready)
    {
        (await ready.ConfigureAwait(false))?.Dispose();
    }
    internal void Clear()
    {
        foreach (var entry in entries) DisposeReady(entry.Ready);
        entries.Clear();
        scope = null;
    }
    private sealed record Entry(PreparedMapKey Key, Task<T?> Ready);
}
