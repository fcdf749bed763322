/*
 * Checks the static SeasonTaskCatalog. For each of stages 1 to 5, the first group for that stage
 * holds only its own tasks, listed in ascending Sequence. Task ids are unique, and the group sizes
 * add up to the task count. A second test shows DisplayName prefixing the stage label for stage 2
 * but leaving it off for stage 5.
 */
using BrineVel.App.SeasonChat;

namespace BrineVel.Tests.App;

public sealed class SeasonTaskCatalogTests
{
    [Fact]
    public void Every_stage_tab_opens_a_group_whose_tasks_run_in_step_order()
    {
        // SeasonTasksView.SelectStage takes the stage's first group and SelectGroup its first task;
        // the step hint reads the prior task by Sequence.
        for (var stage = 1; stage <= 5; stage++)
        {
            // First throws if a stage has no group, which fails the test for that stage.
            var group = SeasonTaskCatalog.Groups.First(g => g.Stage == stage);
            Assert.NotEmpty(group.Tasks);
            Assert.All(group.Tasks, task => Assert.Equal(group.Id, task.GroupId));
            // Comparing the sorted Sequence values with the listed ones fails when the same tasks
            // appear in another order. For example, sequences 1, 3, 2 would sort to 1, 2, 3 and
            // not match.
            Assert.Equal(group.Tasks.Select(t => t.Sequence).Order(), group.Tasks.Select(t => t.Sequence));
        }
        Assert.Equal(SeasonTaskCatalog.Tasks.Count, SeasonTaskCatalog.Tasks.Select(t => t.Id).Distinct().Count());
        // The sum of the group sizes must equal the task count, so the groups together hold as
        // many entries as the catalog lists.
        Assert.Equal(SeasonTaskCatalog.Tasks.Count, SeasonTaskCatalog.Groups.Sum(g => g.Tasks.Count));
    }

    [Theory]
    [InlineData(2, "第二阶段 / 前线支援 / 阵地争夺")]
    [InlineData(5, "前线支援 / 阵地争夺")]
    public void Task_location_names_the_stage_except_for_the_season_challenge(int stage, string expected)
    {
        // The with expression copies the task and changes only Stage, so the two rows differ in
        // nothing but the stage.
        var task = SeasonTaskCatalog.Tasks[3] with { Stage = stage };
        Assert.Equal(expected, task.DisplayName);
    }
}
