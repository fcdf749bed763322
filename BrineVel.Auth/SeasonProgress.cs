/*
 * Declares the JSON shapes for season goal progress: a goal's stored state with its revision, and
 * a batched write of goal changes tied to a catalog revision.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Each key must be present, or deserialization fails.
/// </summary>
public sealed record SeasonGoalValue(
	[property: JsonPropertyName("task_id"), JsonRequired] string TaskId,
	[property: JsonPropertyName("goal_id"), JsonRequired] string GoalId,
	[property: JsonPropertyName("completed"), JsonRequired] bool Completed,
	[property: JsonPropertyName("revision"), JsonRequired] long Revision);

/// <summary>
/// The expected revision is a long, like Revision on SeasonGoalValue.
/// </summary>
public sealed record SeasonGoalChange(
	[property: JsonPropertyName("task_id")] string TaskId,
	[property: JsonPropertyName("goal_id")] string GoalId,
	[property: JsonPropertyName("completed")] bool Completed,
	[property: JsonPropertyName("expected_revision")] long ExpectedRevision);

/// <summary>
/// Several changes travel under one operation id.
/// </summary>
public sealed record SeasonProgressWrite(
	[property: JsonPropertyName("catalog_id")] string CatalogId,
	[property: JsonPropertyName("catalog_revision")] string CatalogRevision,
	[property: JsonPropertyName("operation_id")] string OperationId,
	[property: JsonPropertyName("changes")] SeasonGoalChange[] Changes);
