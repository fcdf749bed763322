/*
 * Normalizes and validates nickname, avatar, game ID and identity tags, returning the first failed
 * rule as a Chinese message or null. Text is NFKC-normalized and measured in runes, and content
 * checks compare lowercase letter-and-digit keys of the input against an embedded blocked-term
 * list loaded on first use.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Another user's public presentation, with snake_case JSON names.
/// </summary>
public sealed record PublicUserPresentation(
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("avatar_id")] string AvatarId,
    [property: JsonPropertyName("game_id")] string GameId,
    [property: JsonPropertyName("identity_tags")] string[] IdentityTags);

/// <summary>A preset nickname portrait; never user-uploaded pixel content.</summary>
public sealed record ProfileAvatar(string Id, string Name, string Glyph, string? AssetName = null);

/// <summary>Shared nickname/avatar rules. Values remain untrusted and contain no credentials.</summary>
public static class UserPresentationRules
{
	public const int MaximumTags = 8;
	/// <summary>
	/// Validate accepts an AvatarId only if it equals one of these Ids exactly; only the first six
	/// name an asset file.
	/// </summary>
	public static IReadOnlyList<ProfileAvatar> Avatars { get; } = Array.AsReadOnly(
	[
		new ProfileAvatar("op_stinger", "蜂医", "\uE722", "op_stinger.png"),
		new ProfileAvatar("op_vyron", "威龙", "\uEA18", "op_vyron.png"),
		new ProfileAvatar("op_luna", "露娜", "\uE735", "op_luna.png"),
		new ProfileAvatar("op_hackclaw", "骇爪", "\uE708", "op_hackclaw.png"),
		new ProfileAvatar("op_dwolf", "红狼", "\uEA18", "op_dwolf.png"),
		new ProfileAvatar("op_shepherd", "牧羊人", "\uE707", "op_shepherd.png"),
		new ProfileAvatar("scout", "侦察", "\uE722"),
		new ProfileAvatar("vanguard", "先锋", "\uEA18"),
		new ProfileAvatar("treasure", "寻宝", "\uE734"),
		new ProfileAvatar("night", "夜行", "\uE708"),
		new ProfileAvatar("falcon", "猎鹰", "\uE735"),
		new ProfileAvatar("navigator", "领航", "\uE707")]);

	/// <summary>
	/// Validate matches these case-sensitively, unlike custom tags.
	/// </summary>
	public static IReadOnlyList<string> PresetTags { get; } = Array.AsReadOnly(
	[
		"欧美猛攻",
		"跑刀鼠鼠",
		"贪吃鬼"
	]);

	/// <summary>
	/// Null becomes empty; NFKC folds forms such as full-width letters, then whitespace is trimmed.
	/// </summary>
	public static string NormalizeText(string? value) => (value ?? "").Normalize(NormalizationForm.FormKC).Trim();

	/// <summary>
	/// Keeps only letter and digit runes, lowercased, so "A-b 1" becomes "ab1" and separators
	/// inside a word don't change its key.
	/// </summary>
	public static string ModerationKey(string value)
	{
		var normalized = value.Normalize(NormalizationForm.FormKC).EnumerateRunes()
			.Where(value => Rune.IsLetterOrDigit(value)).Select(value => value.ToString()).ToArray();
		return string.Concat(normalized).ToLowerInvariant();
	}

	public static string? ValidateContent(string value)
	{
		var key = ModerationKey(value);
		// Any blocked key found anywhere in the input's key fails; the first call loads
		// BlockedTerms and may throw.
		return BlockedTerms.Value.Any(term => key.Contains(term, StringComparison.Ordinal)) ? "包含不允许使用的内容，请修改后重试。" : null;
	}

	public static string? ValidateIdentity(string? text)
	{
		var value = NormalizeText(text);
		// Runes, so a character outside the BMP counts once; an all-whitespace tag counts 0 and
		// fails.
		var length = value.EnumerateRunes().Count();
		if (length is < 1 or > 12)
			return "身份介绍需为 1–12 个字。";
		if (HasForbiddenCharacter(value))
			return "身份介绍不能包含控制字符或不可见字符。";
		var content = ValidateContent(value);
		return content is null ? null : $"身份介绍{content}";
	}

	/// <summary>
	/// Returns a copy; null tag arrays become empty, case-only duplicates keep their first
	/// occurrence, and AvatarId is left as given.
	/// </summary>
	public static UserPresentationProfile Normalize(UserPresentationProfile value) => value with
	{
		Nickname = NormalizeText(value.Nickname),
		GameId = NormalizeText(value.GameId),
		IdentityTags = (value.IdentityTags ?? []).Select(NormalizeText).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
		CustomIdentityTags = (value.CustomIdentityTags ?? []).Select(NormalizeText).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
	};

	/// <summary>
	/// Checks run in a fixed order, returning the first failure: nickname, avatar, game ID,
	/// selected tags, custom tags, then that each selected tag is preset or custom.
	/// </summary>
	public static string? Validate(UserPresentationProfile value)
	{
		var nickname = NormalizeText(value.Nickname);
		var nicknameLength = nickname.EnumerateRunes().Count();
		if (nicknameLength is < 2 or > 16)
			return "昵称需为 2–16 个字。";
		// Spaces inside a nickname fail here.
		if (nickname.EnumerateRunes().Any(rune =>
				!Rune.IsLetterOrDigit(rune) && rune.Value != '_'))
			return "昵称仅支持中文、字母、数字和下划线。";
		var nicknameContent = ValidateContent(nickname);
		if (nicknameContent is not null)
			return $"昵称{nicknameContent}";
		if (!Avatars.Any(v => v.Id == value.AvatarId))
			return "请选择一个预设头像。";

		var gameId = NormalizeText(value.GameId);
		// No minimum, so an empty game ID passes.
		if (gameId.EnumerateRunes().Count() > 64 || HasForbiddenCharacter(gameId))
			return "游戏 ID 最多 64 个字，不能包含控制字符或不可见字符。";
		var gameIdContent = ValidateContent(gameId);
		if (gameIdContent is not null)
			return $"游戏 ID{gameIdContent}";

		if (value.IdentityTags is null || value.IdentityTags.Length > MaximumTags)
			return $"最多选择 {MaximumTags} 个身份介绍。";
		foreach (var tag in value.IdentityTags)
		{
			var result = ValidateIdentity(tag);
			if (result is not null)
				return result;
		}

		if (value.CustomIdentityTags is null || value.CustomIdentityTags.Length > 24)
			return "最多保留 24 个自定义身份。";
		foreach (var tag in value.CustomIdentityTags)
		{
			var result = ValidateIdentity(tag);
			if (result is not null)
				return result;
		}
		// Uses the tags as stored, not normalized: presets must match exactly, custom tags
		// ignoring case.
		if (value.IdentityTags.Any(v =>
				    !PresetTags.Contains(v) && !value.CustomIdentityTags.Contains(v, StringComparer.OrdinalIgnoreCase)))
			return "请先添加自定义身份再选择展示。";
		return null;
	}

	/// <summary>
	/// Format covers zero-width characters.
	/// </summary>
	private static bool HasForbiddenCharacter(string value) => value.EnumerateRunes().Any(value =>
		Rune.GetUnicodeCategory(value) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
			or UnicodeCategory.Control or UnicodeCategory.Format);

	/// <summary>
	/// Lazy's default mode loads once across threads and caches a thrown exception, so a missing or
	/// invalid resource fails every later content check.
	/// </summary>
	private static readonly Lazy<string[]> BlockedTerms = new(() =>
	{
		using var stream = typeof(UserPresentationRules).Assembly.GetManifestResourceStream(
			"BrineVel.Auth.profile-blocked-terms.json") ?? throw new InvalidOperationException("内容校验资源缺失，无法保存资料。");
		var terms = JsonSerializer.Deserialize<string[]>(stream) ?? throw new InvalidOperationException("内容校验资源无效，无法保存资料。");
		// Empty keys are dropped because an empty string is contained in every key and would block
		// all input.
		return terms.Select(ModerationKey).Where(value => value.Length > 0).Distinct().ToArray();
	});
}
