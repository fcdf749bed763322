/*
 * Keeps a local copy of one user's per-goal season progress for a single catalog revision, plus a
 * first-in-first-out queue of progress writes awaiting server confirmation. Load validates a
 * complete snapshot and unlocks editing. Prepare builds a write from the confirmed revisions, and
 * EnqueuePersisted admits a write to the queue. ApplyResult checks a server reply against the head
 * of the queue, merges the returned values, and either dequeues the write or raises a conflict.
 * PrepareKeepLocal and ResolvePersisted settle that conflict.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

public sealed record SeasonProgressSnapshot(
    [property: JsonPropertyName("catalog_id"), JsonRequired] string CatalogId,
    [property: JsonPropertyName("catalog_revision"), JsonRequired] string CatalogRevision,
    [property: JsonPropertyName("user_id"), JsonRequired] string UserId,
    [property: JsonPropertyName("items"), JsonRequired] SeasonGoalValue[] Items);

public sealed record SeasonProgressError(
    [property: JsonPropertyName("code"), JsonRequired] string Code,
    [property: JsonPropertyName("message"), JsonRequired] string Message,
    [property: JsonPropertyName("request_id")] string? RequestId = null);

public sealed record SeasonProgressResult(
    [property: JsonPropertyName("catalog_id"), JsonRequired] string CatalogId,
    [property: JsonPropertyName("catalog_revision"), JsonRequired] string CatalogRevision,
    [property: JsonPropertyName("user_id"), JsonRequired] string UserId,
    [property: JsonPropertyName("operation_id"), JsonRequired] string OperationId,
    [property: JsonPropertyName("items"), JsonRequired] SeasonGoalValue[] Items,
    [property: JsonPropertyName("error")] SeasonProgressError? Error = null);

public sealed class SeasonProgressState
{
    /// <summary>
    /// Confirmed values per goal. Merge replaces an entry only with a higher revision.
    /// </summary>
    private readonly Dictionary<(string Task, string Goal), SeasonGoalValue> _values = [];
    /// <summary>
    /// Writes in order. Index 0 is the one that ApplyResult, PrepareKeepLocal and ResolvePersisted
    /// act on.
    /// </summary>
    private readonly List<SeasonProgressWrite> _queue = [];
    private readonly string _userId;
    private readonly string _catalogId;
    private readonly string _catalogRevision;
    /// <summary>
    /// Goals the catalog allows. Load requires the snapshot to cover exactly these.
    /// </summary>
    private readonly HashSet<(string Task, string Goal)> _goals;
    public bool Loaded { get; private set; }
    public bool HasConflict { get; private set; }
    public IReadOnlyList<SeasonProgressWrite> Pending => _queue;

    public SeasonProgressState(string userId, string catalogId, string catalogRevision,
        IEnumerable<(string Task, string Goal)> goals)
    {
        _userId = userId; _catalogId = catalogId; _catalogRevision = catalogRevision;
        _goals = goals.ToHashSet();
    }

    public bool IsPending(string task, string goal) =>
        _queue.Any(write => write.Changes.Any(item => item.TaskId == task && item.GoalId == goal));

    /// <summary>
    /// A queued change overrides the confirmed value, and the last queued change wins. For example,
    /// confirmed true with a queued false gives false. Returns null when neither source knows the
    /// goal.
    /// </summary>
    public bool? Completed(string task, string goal)
    {
        var pending = _queue.SelectMany(write => write.Changes)
            .LastOrDefault(item => item.TaskId == task && item.GoalId == goal);
        return pending?.Completed ?? _values.GetValueOrDefault((task, goal))?.Completed;
    }

    public bool CanEdit(string task, string goal) =>
        Loaded && !HasConflict && _goals.Contains((task, goal)) && !IsPending(task, goal);

    /// <summary>
    /// A matching length together with set equality also rules out duplicate pairs: two entries for
    /// one goal leave the set smaller than the expected count. A known goal returned at the same
    /// revision must carry the same completion.
    /// </summary>
    private void ValidateValues(string userId, string catalogId, string catalogRevision, SeasonGoalValue[]? items, HashSet<(string Task, string Goal)> expected)
    {
        if (userId != _userId || catalogId != _catalogId || catalogRevision != _catalogRevision ||
            items is null || items.Length != expected.Count ||
            items.Any(static item => item is null || item.Revision is < 0 or > 9007199254740991) ||
            !items.Select(static item => (item.TaskId, item.GoalId)).ToHashSet().SetEquals(expected))
            throw new InvalidDataException("账号进度响应不完整或任务目录已变化。");
        if (items.Any(value => _values.TryGetValue((value.TaskId, value.GoalId), out var current) && value.Revision == current.Revision &&
            value.Completed != current.Completed)) throw new InvalidDataException("同一版本的任务进度不一致。");
    }

    private void Merge(IEnumerable<SeasonGoalValue> values)
    {
        foreach (var value in values)
        {
            // Older revisions are ignored. For example, with 5 stored, an incoming 4 is dropped
            // and an incoming 6 replaces it.
            if (!_values.TryGetValue((value.TaskId, value.GoalId), out var current) || value.Revision > current.Revision)
                _values[(value.TaskId, value.GoalId)] = value;
            else if (value.Revision == current.Revision && value.Completed != current.Completed)
                throw new InvalidDataException("同一版本的任务进度不一致。");
        }
    }

    public void Load(SeasonProgressSnapshot snapshot)
    {
        ValidateValues(snapshot.UserId, snapshot.CatalogId, snapshot.CatalogRevision, snapshot.Items, _goals);
        Merge(snapshot.Items);
        // Loaded is set only after validation and merge both succeed.
        Loaded = true;
    }

    public SeasonProgressWrite Prepare(IEnumerable<(string Task, string Goal, bool Completed)> desired)
    {
        // ToArray runs CanEdit for every item before the size check. The dictionary lookup cannot
        // miss, because CanEdit requires Loaded and a catalog goal, and Load required every
        // catalog goal to be present.
        var changes = desired.Select(i =>
        {
            if (!CanEdit(i.Task, i.Goal)) throw new InvalidOperationException("请等待当前目标同步完成。");
            return new SeasonGoalChange(i.Task, i.Goal, i.Completed, _values[(i.Task, i.Goal)].Revision);
        }).ToArray();
        // Allows 1 to 64 changes. A goal repeated in the input passes CanEdit twice because
        // nothing is queued yet, so it is caught here.
        if (changes.Length is < 1 or > 64 || changes.Select(c => (c.TaskId, c.GoalId)).Distinct().Count() != changes.Length)
            throw new InvalidOperationException("任务目标无效。");
        return new SeasonProgressWrite(_catalogId, _catalogRevision, Guid.NewGuid().ToString("D"), changes);
    }
    public void EnqueuePersisted(SeasonProgressWrite operation)
    {
        // The cap on ExpectedRevision sits one below the revision cap, so ExpectedRevision + 1
        // stays in range. Rejecting goals that are already pending keeps each goal in at most one
        // queued write.
        if (operation.CatalogId != _catalogId || operation.CatalogRevision != _catalogRevision ||
            !Guid.TryParse(operation.OperationId, out _) || operation.Changes is not { Length: >= 1 and <= 64 } ||
            operation.Changes.Any(c => c is null || !_goals.Contains((c.TaskId, c.GoalId)) || c.ExpectedRevision is < 0 or > 9007199254740990 || IsPending(c.TaskId, c.GoalId)) ||
            operation.Changes.Select(c => (c.TaskId, c.GoalId)).Distinct().Count() != operation.Changes.Length)
            throw new InvalidDataException("待同步记录与当前任务资料不匹配，请勿覆盖。");
        _queue.Add(operation);
    }

    public bool ValidateResult(SeasonProgressResult result)
    {
        // Only the head write can be answered, and the only error accepted is a progress conflict.
        // On success each item must echo its change at the next revision, for example expected 7
        // and returned 8. Returns true on conflict.
        var first = _queue.FirstOrDefault() ?? throw new InvalidOperationException("没有待同步操作。");
        if (result.OperationId != first.OperationId || result.Error is { Code: not "progress_conflict" })
            throw new InvalidDataException("任务操作响应不匹配。");
        ValidateValues(result.UserId, result.CatalogId, result.CatalogRevision, result.Items,
            first.Changes.Select(c => (c.TaskId, c.GoalId)).ToHashSet());
        if (result.Error is null && result.Items.Any(i => !first.Changes.Any(c => c.TaskId == i.TaskId && c.GoalId == i.GoalId && c.Completed == i.Completed && c.ExpectedRevision + 1 == i.Revision)))
            throw new InvalidDataException("任务操作确认值无效。");
        return result.Error is not null;
    }

    public void ApplyResult(SeasonProgressResult result)
    {
        // If validation throws, nothing changes. On a conflict the server values are merged and
        // the write stays at the head, and CanEdit refuses every goal until ResolvePersisted runs.
        HasConflict = ValidateResult(result);
        Merge(result.Items);
        if (!HasConflict) _queue.RemoveAt(0);
    }

    public SeasonProgressWrite? PrepareKeepLocal()
    {
        if (!HasConflict || !Loaded) throw new InvalidOperationException("没有待处理冲突。");
        // Rebases the head's desired completions onto the revisions just merged from the conflict
        // response, under a new operation id.
        var changes = _queue[0].Changes.Select(c => c with { ExpectedRevision = _values[(c.TaskId, c.GoalId)].Revision }).ToArray();
        return new SeasonProgressWrite(_catalogId, _catalogRevision, Guid.NewGuid().ToString("D"), changes);
    }
    public void ResolvePersisted(SeasonProgressWrite? replacement)
    {
        if (!HasConflict) throw new InvalidOperationException("没有待处理冲突。");
        // Null drops the head write. A replacement takes its place at the head, so queue order is
        // kept.
        if (replacement is null) _queue.RemoveAt(0); else _queue[0] = replacement;
        HasConflict = false;
    }
}
