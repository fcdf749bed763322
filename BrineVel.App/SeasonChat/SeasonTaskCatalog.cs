namespace BrineVel.App.SeasonChat;

/// <summary>
/// The season's tasks as the task view and the chat rooms read them: ids "s{stage}:{group}:{step}",
/// one room per task id. Every stage 1 to 5 has at least one group, since the stage tabs are fixed.
/// </summary>
internal static class SeasonTaskCatalog
{
    internal sealed record Group(string Id, int Stage, string Label, string Name, IReadOnlyList<SeasonTask> Tasks);

    public const string DataDate = "2026-01-01";

    public static IReadOnlyList<string> StageNames { get; } = ["第一阶段", "第二阶段", "第三阶段", "第四阶段", "赛季挑战"];

    public static IReadOnlyList<SeasonTask> Tasks { get; } =
    [
        new("s1:a:1", "熟悉战区", "烽火地带", "在任意烽火地带地图中成功撤离一次。", ["成功撤离 1 次"], ["经验 ×500"]) { Stage = 1, Group = "新兵入门" },
        new("s1:a:2", "物资收集", "烽火地带", "带着搜集到的物资安全撤离。", ["撤离时携带物资 5 件", "撤离时背包价值达到 50,000"], ["哈夫币 ×20,000"])
            { Stage = 1, Group = "新兵入门", Requirements = ["需先完成：熟悉战区"] },
        new("s2:a:1", "火力压制", "全面战场", "在全面战场中配合队友压制敌方火力。", ["击败敌人 10 次", "完成对局 2 场"], ["经验 ×1,000"]) { Stage = 2, Group = "前线支援" },
        new("s2:a:2", "阵地争夺", "全面战场", "夺取并守住据点。", ["占领据点 3 次"], ["武器皮肤碎片 ×1"]) { Stage = 2, Group = "前线支援" },
        new("s3:a:1", "情报搜寻", "烽火地带", "找到情报文件并带出战区。", ["带出情报文件 1 份"], ["哈夫币 ×50,000"]) { Stage = 3, Group = "深入敌后" },
        new("s4:a:1", "小队协作", "全面战场", "与小队成员一起完成对局。", ["组队完成对局 3 场", "救援队友 5 次"], ["经验 ×2,000"]) { Stage = 4, Group = "协同作战" },
        new("s5:a:1", "百战老兵", "烽火地带", "整个赛季内持续完成撤离。", ["累计成功撤离 30 次"], ["赛季头像框 ×1"]) { Stage = 5, Group = "赛季挑战" }
    ];

    /// <summary>Groups in stage order; each group's tasks in step order.</summary>
    public static IReadOnlyList<Group> Groups { get; } = Tasks
        .GroupBy(task => task.GroupId)
        .Select(group => new Group(group.Key, group.First().Stage, group.First().Group, group.First().Group,
            group.OrderBy(task => task.Sequence).ToArray()))
        .OrderBy(group => group.Stage)
        .ToArray();
}
