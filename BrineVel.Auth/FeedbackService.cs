/*
 * Builds and checks a user feedback record that serializes with snake_case JSON keys, and defines
 * the receipt shape returned for it. Create trims the message and then calls Validate. Records
 * built directly through the constructor or a `with` expression are not checked until Validate is
 * called. ToString never exposes the content.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>User feedback payload; its text is validated and kept out of ToString.</summary>
public sealed record FeedbackSubmission(Guid SubmissionId, string Category, string Message, string ClientVersion)
{
    [JsonPropertyName("submission_id")]
    public Guid SubmissionId { get; init; } = SubmissionId;
    [JsonPropertyName("category")]
    public string Category { get; init; } = Category;
    [JsonPropertyName("message")]
    public string Message { get; init; } = Message;
    [JsonPropertyName("client_version")]
    public string ClientVersion { get; init; } = ClientVersion;

    public static FeedbackSubmission Create(Guid submissionId, string category, string message, string clientVersion)
    {
        // A null message becomes an empty string here, which Validate then rejects because it is
        // under the 5-character minimum.
        var record = new FeedbackSubmission(submissionId, category, message?.Trim() ?? string.Empty, clientVersion);
        record.Validate();
        return record;
    }
    public void Validate()
    {
        if (SubmissionId == Guid.Empty) throw new ArgumentException("反馈提交标识无效。");
        if (Category is not ("bug" or "suggestion" or "recognition" or "price" or "other")) throw new ArgumentException("请选择反馈类型。");
        // The Trim comparison catches records built without Create whose message still has
        // surrounding whitespace.
        if (Message is null || Message != Message.Trim() || CharacterCount(Message) is < 5 or > 2000) throw new ArgumentException("请填写 5–2000 个字符的问题描述（不计首尾空格）。");
        if (string.IsNullOrWhiteSpace(ClientVersion) || CharacterCount(ClientVersion) > 80) throw new ArgumentException("客户端版本信息无效。");
    }
    /// <summary>
    /// Counts Unicode scalar values rather than UTF-16 units. For example, "ab😀cd" has Length 6 but
    /// counts as 5, so an emoji counts once toward the 5–2000 limit.
    /// </summary>
    public static int CharacterCount(string message) => message.EnumerateRunes().Count();
    // Keep feedback or contact text out of debugger/logger output.
    public override string ToString() => "FeedbackSubmission [content omitted]";
}
/// <summary>
/// JsonRequired makes deserialization throw if any of the four keys is missing from the response.
/// </summary>
public sealed record FeedbackReceipt(
    [property: JsonPropertyName("id"), JsonRequired] string Id,
    [property: JsonPropertyName("submission_id"), JsonRequired] Guid SubmissionId,
    [property: JsonPropertyName("status"), JsonRequired] string Status,
    [property: JsonPropertyName("created_at"), JsonRequired] DateTimeOffset CreatedAt);
