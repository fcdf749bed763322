/*
 * Describes one catalog task whose Id ends in a colon and a number: "a:b:3" gives GroupId "a:b"
 * and Sequence 3, while an Id with no colon or a non-numeric suffix throws.
 */
using System.Globalization;

namespace BrineVel.App.SeasonChat;

internal sealed record SeasonTask(
    string Id,
    string Name,
    string Kind,
    string Summary,
    string[] Goals,
    string[] Rewards)
{
    public int Stage { get; init; }
    public string Group { get; init; } = string.Empty;
    public string[] Requirements { get; init; } = Array.Empty<string>();

    public string GroupId => Id[..Id.LastIndexOf(':')];

    public int Sequence => int.Parse(
        Id[(Id.LastIndexOf(':') + 1)..],
        NumberStyles.Integer,
        CultureInfo.InvariantCulture);

    /// <summary>
    /// Stage is one-based into StageNames; stage 5 shows the group alone.
    /// </summary>
    public string Location => Stage == 5
        ? Group
        : SeasonTaskCatalog.StageNames[Stage - 1]
            + " / " + Group;

    public string DisplayName => $"{Location} / {Name}";

    public override string ToString() => $"{Name} · {Kind}";
}
