/*
 * Implements an interactive season-task browser with a chat room attached to each task. Selecting
 * a stage, group or task rewrites the selection fields and then calls Render, which fills the
 * detail panel and calls the narrower Render* methods that rebuild the tabs, the task rows, the
 * conversation, the member list and the header from scratch. Goal ticks, per-room drafts and
 * pending mention ids are kept only in memory in this control. Session events may arrive on any
 * thread and are re-dispatched to the UI thread before any rendering. The _rendering flag stops
 * input-change handlers from re-entering while the code itself writes to inputs.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrineVel.Auth;
using BrineVel.App.SeasonChat;

namespace BrineVel.App;

public partial class SeasonTasksView : UserControl, IDisposable
{
    /// <summary>
    /// Owned by this view: Dispose unsubscribes from it and then disposes it.
    /// </summary>
    private readonly ISeasonChatSession _session;
    /// <summary>
    /// Unsent input text keyed by task id, so each room keeps its own draft when the user switches
    /// tasks.
    /// </summary>
    private readonly Dictionary<string, string> _drafts = new();
    private readonly Dictionary<string, HashSet<string>> _mentions = new();
    /// <summary>
    /// Ticked goals, stored as "taskId:goalIndex"; for example, ticking the second goal of task
    /// "a1" adds "a1:1".
    /// </summary>
    private readonly HashSet<string> _goalsDone = new();
    private SeasonTask _task = SeasonTaskCatalog.Tasks[3];
    /// <summary>
    /// Cancelled in Dispose so that pending profile loads stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The selected stage, from 1 to 5, matching the tabs built by RenderStages.
    /// </summary>
    private int _stage = 1;
    private string _groupId = SeasonTaskCatalog.Tasks[3].GroupId;
    /// <summary>
    /// True while the code itself changes inputs; filter, draft and selection handlers return early
    /// while it is set.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// True when the chat view is shown instead of the task browser; SessionChanged clears it if
    /// the session's room no longer matches the selected task.
    /// </summary>
    private bool _chat;
    private bool _disposed;
    /// <summary>
    /// Set only after InitializeComponent, so that events raised while the XAML loads do not run
    /// filtering or row rendering on a half-built control.
    /// </summary>
    private bool _ready;
    private bool _sending;
    /// <summary>
    /// Id of the message drawn with a border, set when a mention is opened and cleared by
    /// SelectTask.
    /// </summary>
    private string? _highlight;
    /// <summary>
    /// Message id to row element, refilled on every RenderConversation so OpenMention can scroll a
    /// message into view.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _messageElements = new();
    internal string RoomId => _task.Id;
    internal string SelectedGroupId => _groupId;
    /// <summary>
    /// Any mention still in the session's list counts as unread; the session's ReadMention call is
    /// what removes one.
    /// </summary>
    internal bool HasUnread => _session.Mentions.Count > 0;
    internal event EventHandler? UnreadChanged;
    internal event EventHandler? RoomOpened;

    internal SeasonTasksView(ISeasonChatSession session)
    {
        _session = session;
        InitializeComponent();
        // The footer holds the data source and the catalog's data date.
        Footer.Text = "资料来源：三角洲小涛查 · 更新 " + SeasonTaskCatalog.DataDate +
            " · 来源中未知内容仍待核对；进度为本次手动记录。";
        // _ready must be set before Render below, because RenderRows does nothing until it is
        // true.
        _ready = true;
        _session.Changed += SessionChanged;
        // The bubble width in RenderConversation depends on ChatPanel.ActualWidth, so a resize
        // rebuilds the messages.
        SizeChanged += (_, _) => { if (!_disposed) RenderConversation(); };
        Render();
    }

    private Brush FindBrush(string key) => (Brush)FindResource(key);

    private TextBlock Text(string text, double size = 14,
        string color = "TextBrush") => new()
        {
            Text = text,
            FontSize = size,
            Foreground = FindBrush(color),
            TextWrapping = TextWrapping.Wrap
        };
    private Button Button(string text, RoutedEventHandler handler,
        string style = "DialogActionButton")
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource(style)
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Session events can come from a background thread; the handler posts itself to the dispatcher
    /// and then refreshes every part that shows session data.
    /// </summary>
    private void SessionChanged(object? sender, EventArgs args)
    {
        if (_disposed) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => SessionChanged(sender, args));
            return;
        }

        // Leaves chat mode when the session is in another room or in none, so the browser
        // reappears.
        if (_session.CurrentRoom != _task.Id) _chat = false;
        RenderConversation();
        RenderPresence();
        RenderRows();
        RenderHeader();
        // Lets the host update its unread marker, because mentions may have changed.
        UnreadChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the whole view for _task: the detail texts, the goal checkboxes and the reward
    /// chips, then every list and the header.
    /// </summary>
    private void Render()
    {
        // Holds _rendering during the rebuild so that setting MessageInput.Text does not overwrite
        // the draft or open mention suggestions.
        _rendering = true;
        TaskTitle.Text = _task.Name;
        TaskSummary.Text = _task.Summary;
        TaskLocation.Text = _task.Location;
        var groupTasks = SeasonTaskCatalog.Groups
            .Single(g => g.Id == _task.GroupId).Tasks;
        // Takes the last entry in group order whose Sequence is below this task's; if there is
        // none, the task is labelled as the start of its group.
        var prior = groupTasks.LastOrDefault(t => t.Sequence < _task.Sequence);
        // For example, the third task of a five-task group reads "第 3 / 5 步".
        StepHint.Text = $"本组第 {_task.Sequence} / {groupTasks.Count} 步 · " +
            (prior is null ? "起始任务" : "前一步：" + prior.Name);
        TaskRequirements.Text = string.Join("\n", _task.Requirements);
        TaskRequirements.Visibility = _task.Requirements.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        RoomHeading.Text = _task.Group + " · " + _task.Name;
        RoomSummary.Text = _task.Location + "\n" + _task.Summary;
        // Restores this task's draft, or empties the box if there is none.
        MessageInput.Text = _drafts.GetValueOrDefault(_task.Id, "");

        Goals.Children.Clear();
        for (var i = 0; i < _task.Goals.Length; i++)
        {
            // The key combines the task id with the goal index, matching the format IsComplete
            // checks.
            var key = _task.Id + ":" + i;
            var check = new CheckBox
            {
                Content = Text(_task.Goals[i]),
                IsChecked = _goalsDone.Contains(key),
                Margin = new Thickness(0, 6, 0, 10)
            };
            // IsChecked is set before these handlers are attached, so building the box does not
            // fire them; only later user clicks update progress.
            check.Checked += (_, _) => { _goalsDone.Add(key); ProgressChanged(); };
            check.Unchecked += (_, _) => { _goalsDone.Remove(key); ProgressChanged(); };
            Goals.Children.Add(check);
        }
        Rewards.Children.Clear();
        foreach (var reward in _task.Rewards)
            Rewards.Children.Add(new Border
            {
                Background = FindBrush("SecondaryBrush"),
                Padding = new Thickness(9, 5, 9, 5),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 8, 8),
                Child = Text(reward, 12, "WarningBrush")
            });

        _rendering = false;
        SendStatus.Text = "";
        MentionPopup.IsOpen = false;
        // Called after _rendering is cleared, so the sub-renders see the final state.
        RenderStages(); RenderGroups(); RenderRows(); RenderConversation(); RenderPresence(); RenderHeader();
    }

    /// <summary>
    /// A task is complete when every goal index is in _goalsDone; a task with no goals therefore
    /// counts as complete, because All over an empty range is true.
    /// </summary>
    private bool IsComplete(SeasonTask task) =>
        Enumerable.Range(0, task.Goals.Length)
            .All(i => _goalsDone.Contains(task.Id + ":" + i));

    /// <summary>
    /// Refreshes only the progress counts and markers; the detail panel and the conversation are
    /// left alone.
    /// </summary>
    private void ProgressChanged()
    {
        if (_rendering) return;
        RenderStages(); RenderGroups(); RenderRows(); RenderHeader();
    }

    /// <summary>
    /// Toggles the whole task: if every goal is ticked, all ticks are removed, otherwise every
    /// missing one is added; Render then rebuilds the checkboxes to match.
    /// </summary>
    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        var complete = IsComplete(_task);
        for (var i = 0; i < _task.Goals.Length; i++)
        {
            if (complete) _goalsDone.Remove(_task.Id + ":" + i);
            else _goalsDone.Add(_task.Id + ":" + i);
        }
        Render();
    }

    /// <summary>
    /// Builds five stage tabs, each showing its name and how many of its catalog tasks are
    /// complete; the selected stage uses the primary brushes.
    /// </summary>
    private void RenderStages()
    {
        StageTabs.Children.Clear();
        for (var stage = 1; stage <= 5; stage++)
        {
            // Copies the loop variable so each click handler captures its own stage number.
            var id = stage;
            var tasks = SeasonTaskCatalog.Tasks.Where(t => t.Stage == id).ToArray();
            var button = Button("", (_, _) => SelectStage(id));
            button.Height = 66; button.MinWidth = 0;
            button.Padding = new Thickness(12, 8, 12, 8);
            // The last tab gets no right margin, so the row ends flush.
            button.Margin = new Thickness(0, 0, stage == 5 ? 0 : 8, 0);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Background = FindBrush(stage == _stage ? "PrimarySoftBrush" : "CardBrush");
            button.BorderBrush = FindBrush(stage == _stage ? "PrimaryBrush" : "BorderBrush");
            var panel = new StackPanel();
            panel.Children.Add(Text(SeasonTaskCatalog.StageNames[stage - 1], 14,
                stage == _stage ? "PrimaryBrush" : "TextBrush"));
            panel.Children.Add(new TextBlock
            {
                Text = $"{tasks.Count(IsComplete)} / {tasks.Length} 已完成",
                FontSize = 11, Foreground = FindBrush("MutedTextBrush"),
                Margin = new Thickness(0, 5, 0, 0)
            });
            button.Content = panel;
            AutomationProperties.SetName(
                button, SeasonTaskCatalog.StageNames[stage - 1]);
            StageTabs.Children.Add(button);
        }
    }

    /// <summary>
    /// Numbers outside 1 to 5 are ignored; a valid stage opens its first group in catalog order.
    /// </summary>
    internal void SelectStage(int stage)
    {
        if (stage is < 1 or > 5) return;
        SelectGroup(SeasonTaskCatalog.Groups.First(g => g.Stage == stage).Id);
    }
    /// <summary>
    /// Shows one tab per group in the current stage, with a completed/total count; Tag holds the
    /// group id.
    /// </summary>
    private void RenderGroups()
    {
        GroupTabs.Children.Clear();
        foreach (var group in SeasonTaskCatalog.Groups.Where(g => g.Stage == _stage))
        {
            var button = Button("", (_, _) => SelectGroup(group.Id));
            button.Tag = group.Id;
            button.MinWidth = 0; button.Height = 34;
            button.Padding = new Thickness(10, 0, 10, 0);
            button.Margin = new Thickness(0, 0, 8, 8);
            button.Background = FindBrush(group.Id == _groupId ? "PrimarySoftBrush" : "CardBrush");
            button.BorderBrush = FindBrush(group.Id == _groupId ? "PrimaryBrush" : "BorderBrush");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(Text(group.Label, 12,
                group.Id == _groupId ? "PrimaryBrush" : "TextBrush"));
            panel.Children.Add(new TextBlock
            {
                Text = $"{group.Tasks.Count(IsComplete)}/{group.Tasks.Count}",
                FontSize = 11, Foreground = FindBrush("MutedTextBrush"),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            });
            button.Content = panel;
            AutomationProperties.SetName(button, "任务组：" + group.Label);
            GroupTabs.Children.Add(button);
        }
    }

    /// <summary>
    /// Switching groups leaves the current room, resets the search box and the status filter
    /// without triggering ApplyFilter, and then selects the group's first task.
    /// </summary>
    internal void SelectGroup(string groupId)
    {
        var group = SeasonTaskCatalog.Groups.Single(g => g.Id == groupId);
        LeaveRoom();
        _stage = group.Stage; _groupId = group.Id;
        // _rendering must be cleared before SelectTask, which returns at once while it is set.
        _rendering = true; TaskSearch.Clear(); StatusFilter.SelectedIndex = 0; _rendering = false;
        SelectTask(group.Tasks[0]);
        TaskListScroll.ScrollToTop();
        DetailsPanel.ScrollToTop();
    }

    /// <summary>
    /// Returns the tasks of the selected group that pass both filters. StatusFilter index 0 keeps
    /// all tasks, 2 keeps only complete ones and any other index keeps only incomplete ones; the
    /// search text is matched case-insensitively against the display name, goals and rewards joined
    /// together.
    /// </summary>
    private SeasonTask[] FilteredTasks()
    {
        var query = TaskSearch.Text.Trim();
        return SeasonTaskCatalog.Groups.Single(g => g.Id == _groupId).Tasks
            .Where(t => (StatusFilter.SelectedIndex == 0 ||
                        IsComplete(t) == (StatusFilter.SelectedIndex == 2)) &&
                        (query.Length == 0 || (t.DisplayName + string.Join(" ", t.Goals) +
                         string.Join(" ", t.Rewards)).Contains(
                             query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>
    /// Raised by the search box and status filter; ignored during XAML loading and while the code
    /// resets them itself.
    /// </summary>
    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        if (_ready && !_rendering) ApplyFilter();
    }

    /// <summary>
    /// If the current task is filtered out and other tasks remain, the first visible one is
    /// selected, which re-renders everything; otherwise only the tab counts and rows are refreshed.
    /// </summary>
    private void ApplyFilter()
    {
        var visible = FilteredTasks();
        if (visible.Length > 0 && !visible.Contains(_task)) { SelectTask(visible[0]); return; }
        RenderStages(); RenderGroups(); RenderRows();
    }

    /// <summary>
    /// Rebuilds the task list for the selected group. Each row has a name button and a line with up
    /// to three member avatars, a member count and a chat button. The detail panel is hidden when
    /// the current task is filtered out.
    /// </summary>
    private void RenderRows()
    {
        if (!_ready) return;
        var visible = FilteredTasks();
        TaskRows.Children.Clear();
        TaskCount.Text = $"{visible.Length} 条任务";
        SelectedGroupName.Text = SeasonTaskCatalog.Groups.Single(g => g.Id == _groupId).Name;
        DetailsPanel.Visibility = visible.Contains(_task)
            ? Visibility.Visible : Visibility.Collapsed;
        foreach (var task in visible)
        {
            var row = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each handler captures its own task from the foreach, so a click selects that row's
            // task.
            var button = Button("", (_, _) => SelectTask(task), "SidebarUtilityButton");
            button.Padding = new Thickness(0, 2, 0, 7);
            var textPanel = new Grid();
            textPanel.ColumnDefinitions.Add(new ColumnDefinition());
            textPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The mark before the name shows completion, and the name wraps to one line with an
            // ellipsis; the full name is in the tooltip.
            var taskName = Text((IsComplete(task) ? "✓  " : "○  ") + task.Name, 14,
                task == _task ? "PrimaryBrush" : "TextBrush");
            taskName.TextWrapping = TextWrapping.NoWrap;
            taskName.TextTrimming = TextTrimming.CharacterEllipsis;
            taskName.ToolTip = task.Name;
            textPanel.Children.Add(taskName);
            var state = new TextBlock
            {
                Text = $"第 {task.Sequence} 步 · " + (IsComplete(task) ? "已完成" : "未完成"),
                FontSize = 11, Foreground = FindBrush("MutedTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(state, 1);
            textPanel.Children.Add(state);
            AutomationProperties.SetName(button, task.DisplayName);
            button.Content = textPanel;
            row.Children.Add(button);

            var actions = new Grid();
            Grid.SetRow(actions, 1);
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(actions);
            var members = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var participants = _session.Members(task.Id);
            foreach (var member in participants.Take(3))
            {
                // Passing the task makes a click on the avatar select this row's task before
                // showing the profile.
                var avatar = Avatar(member, task);
                // The negative right margin overlaps the avatars; their size overrides the 36 set
                // in Avatar, and the bound picture follows.
                avatar.Width = avatar.Height = 28; avatar.Margin = new Thickness(0, 0, -5, 0);
                members.Children.Add(new Border
                {
                    Child = avatar,
                    BorderBrush = FindBrush("CardBrush"),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(9)
                });
            }
            var count = Text(
                !_session.Available ? "暂未连接" : $"{_session.MemberCount(task.Id)} 人",
                11,
                "MutedTextBrush");
            // The count gets space only when avatars come before it.
            count.Margin = new Thickness(participants.Count == 0 ? 0 : 11, 0, 0, 0);
            count.VerticalAlignment = VerticalAlignment.Center;
            members.Children.Add(count);
            actions.Children.Add(members);
            // Selects the row's task first, so OpenChat joins that task's room.
            var chat = Button("进入聊天", (_, _) => { SelectTask(task); OpenChat(); });
            chat.Tag = task.Id; chat.Height = 30; chat.MinWidth = 0;
            chat.Padding = new Thickness(10, 0, 10, 0);
            chat.Foreground = FindBrush("PrimaryBrush");
            chat.IsEnabled = _session.Available;
            AutomationProperties.SetName(chat, "进入聊天：" + task.DisplayName);
            Grid.SetColumn(chat, 1);
            actions.Children.Add(chat);

            TaskRows.Children.Add(new Border
            {
                Child = row,
                Background = FindBrush(task == _task ? "PrimarySoftBrush" : "CardBrush"),
                BorderBrush = FindBrush(task == _task ? "PrimaryBrush" : "BorderBrush"),
                BorderThickness = task == _task
                    ? new Thickness(3, 0, 0, 0) : new Thickness(0, 0, 0, 1)
            });
        }
        // An empty result shows a hint in place of rows.
        if (visible.Length == 0)
            TaskRows.Children.Add(new TextBlock
            {
                Text = "没有找到符合条件的任务\n试试其他关键词或状态",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(18, 28, 18, 28), Foreground = FindBrush("MutedTextBrush")
            });
    }

    /// <summary>
    /// Syncs the header and chat controls with the current state: which view is shown, whether the
    /// leave button shows, the send button state, the unread marker and the latest mention.
    /// </summary>
    private void RenderHeader()
    {
        ChatPanel.Visibility = ChatCard.Visibility = _chat ? Visibility.Visible : Visibility.Collapsed;
        TaskBrowser.Visibility = _chat ? Visibility.Collapsed : Visibility.Visible;
        // The leave button appears only when the joined room is the selected task's room.
        LeaveButton.Visibility = _session.CurrentRoom == _task.Id ? Visibility.Visible : Visibility.Collapsed;
        JoinButton.IsEnabled = _session.Available;
        CompleteButton.Content = IsComplete(_task) ? "撤销已完成标记" : "标记任务已完成";
        // Send needs chat mode, an available session, no send in progress and non-blank text;
        // MessageInputChanged repeats this test on each keystroke.
        SendButton.IsEnabled = _chat && _session.Available && !_sending &&
                               !string.IsNullOrWhiteSpace(MessageInput.Text);
        InboxButton.Content = HasUnread ? "@ 提到我  ●" : "@ 提到我";
        InboxButton.Foreground = FindBrush(HasUnread ? "ErrorBrush" : "TextBrush");
        Notification.Visibility = HasUnread ? Visibility.Visible : Visibility.Collapsed;
        // The banner shows the last mention in the session's list and names the task its room id
        // belongs to.
        if (_session.Mentions.LastOrDefault() is { } latest)
        {
            NotificationTitle.Text = latest.AuthorName + " 在 " +
                SeasonTaskCatalog.Tasks.First(t => t.Id == latest.Message.RoomId)
                    .DisplayName + " 中 @ 了你";
            NotificationText.Text = latest.Message.Text;
        }

        JoinStatus.Text = _session.Available
            ? $"{_session.MemberCount(_task.Id)} 人正在房间内交流"
            : _session.Status;
    }

    /// <summary>
    /// Makes a clickable avatar that opens the member's profile; with a task it first switches to
    /// that task unless it is already selected.
    /// </summary>
    private Button Avatar(ChatMember member, SeasonTask? task = null)
    {
        var button = Button("", (_, _) =>
        {
            if (task is not null && task != _task) SelectTask(task);
            ShowProfile(member);
        }, "SidebarUtilityButton");
        button.Width = button.Height = 36; button.Padding = new Thickness(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Stretch;
        button.Background = FindBrush("PrimarySoftBrush");
        button.ToolTip = "查看 " + member.Profile.Nickname + " 的资料";
        var avatar = new ProfileAvatarView
        {
            AvatarId = member.Profile.AvatarId, CornerRadius = new CornerRadius(8)
        };
        // The picture is bound to the button's actual size, so callers can resize the button
        // alone.
        avatar.SetBinding(WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = button });
        avatar.SetBinding(HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = button });
        button.Content = avatar;
        AutomationProperties.SetName(button, "查看 " + member.Profile.Nickname + " 的资料");
        return button;
    }

    /// <summary>
    /// Lists the current members of the selected task's room, marking the current user and showing
    /// each member's first identity tag, or nothing if there is none.
    /// </summary>
    private void RenderPresence()
    {
        var members = _session.Members(_task.Id);
        MemberCount.Text = $"房间内成员  {members.Count} 人";
        MemberList.Children.Clear();
        foreach (var member in members)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 7)
            };
            row.Children.Add(Avatar(member));
            var info = new StackPanel
            {
                Margin = new Thickness(8, 0, 0, 0), MaxWidth = 108,
                VerticalAlignment = VerticalAlignment.Center
            };
            info.Children.Add(Text(member.Profile.Nickname +
                                   (member.UserId == _session.UserId ? " · 我" : ""), 12));
            info.Children.Add(Text(member.Profile.IdentityTags.FirstOrDefault() ?? "",
                                   11, "MutedTextBrush"));
            row.Children.Add(info);
            MemberList.Children.Add(row);
        }
    }

    /// <summary>
    /// Rebuilds every message bubble for the selected task. Own messages dock right, mentions are
    /// drawn in bold, and the view stays pinned to the bottom only if it was already within 30
    /// pixels of it.
    /// </summary>
    private void RenderConversation()
    {
        // Measured before the list is cleared, because clearing changes the scroll extent.
        var wasAtBottom =
            MessageScroll.ScrollableHeight - MessageScroll.VerticalOffset < 30;
        MessageList.Children.Clear();
        _messageElements.Clear();
        MessageList.Children.Add(new TextBlock
        {
            Text = "本任务独立聊天室", FontSize = 11, Foreground = FindBrush("MutedTextBrush"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16)
        });
        foreach (var message in _session.Messages(_task.Id))
        {
            var author = _session.Profile(message.AuthorId);
            // Messages whose author profile the session cannot resolve are skipped.
            if (author is null) continue;
            var own = author.UserId == _session.UserId;
            var wrapper = new DockPanel { Margin = new Thickness(0, 0, 0, 18), LastChildFill = true };
            var avatar = Avatar(author);
            avatar.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(avatar, own ? Dock.Right : Dock.Left);
            wrapper.Children.Add(avatar);
            var bubbleHost = new StackPanel
            {
                Margin = new Thickness(10, 0, 10, 0),
                HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                MaxWidth = Math.Max(220, ChatPanel.ActualWidth - 310)
            };
            bubbleHost.Children.Add(Text($"{author.Profile.Nickname}   {message.SentAt:HH:mm}", 11,
                                        "MutedTextBrush"));
            var body = Text(message.Text, 14);
            // Splits the text into runs. Each pass finds the earliest "@nickname" of any mentioned
            // user, adds the plain text before it and a bold run for the name, then continues
            // after it. For example, "hi @Ann and @Bo" becomes "hi ", "@Ann", " and ", "@Bo".
            if (message.MentionIds.Length > 0)
            {
                body.Inlines.Clear();
                var remaining = message.Text;
                while (remaining.Length > 0)
                {
                    var match = message.MentionIds.Select(id =>
                        ("@" + _session.Profile(id)?.Profile.Nickname, id))
                        .Select(x => (x.Item1, Index: remaining.IndexOf(x.Item1, StringComparison.Ordinal)))
                        .Where(x => x.Index >= 0)
                        .OrderBy(x => x.Index)
                        .FirstOrDefault(("", Index: -1));
                    // With no more matches, the rest is added as plain text and the loop ends.
                    if (match.Index < 0) { body.Inlines.Add(new System.Windows.Documents.Run(remaining)); break; }
                    body.Inlines.Add(new System.Windows.Documents.Run(remaining[..match.Index]));
                    body.Inlines.Add(new System.Windows.Documents.Run(match.Item1)
                    {
                        Foreground = FindBrush("PrimaryBrush"),
                        FontWeight = FontWeights.SemiBold
                    });
                    remaining = remaining[(match.Index + match.Item1.Length)..];
                }
            }
            bubbleHost.Children.Add(new Border
            {
                Background = FindBrush(own ? "PrimarySoftBrush" : "SecondaryBrush"),
                BorderBrush = FindBrush("WarningBrush"),
                BorderThickness = new Thickness(message.Id == _highlight ? 2 : 0),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 5, 0, 0),
                Child = body
            });
            wrapper.Children.Add(bubbleHost);
            MessageList.Children.Add(wrapper);
            _messageElements[message.Id] = wrapper;
        }
        // Scrolls at Loaded priority, after layout has measured the new messages, so ScrollToEnd
        // reaches the real end.
        if (wasAtBottom)
            Dispatcher.BeginInvoke(() => { if (!_disposed) MessageScroll.ScrollToEnd(); },
                                   System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Ignored while _rendering is set. Otherwise it leaves any joined room, moves the stage and
    /// group to the task, exits chat and clears the highlight before rebuilding.
    /// </summary>
    internal void SelectTask(SeasonTask task)
    {
        if (_rendering) return;
        _session.Leave();
        _task = task; _stage = task.Stage; _groupId = task.GroupId; _chat = false; _highlight = null;
        Render();
    }

    /// <summary>
    /// Does nothing when the session is unavailable; otherwise it joins the selected task's room,
    /// shows the chat view and notifies the host.
    /// </summary>
    internal void OpenChat()
    {
        if (!_session.Available) return;
        _session.Join(_task.Id);
        _chat = true;
        RenderHeader();
        RoomOpened?.Invoke(this, EventArgs.Empty);
    }

    internal void LeaveRoom()
    {
        // Also closes the mention popup so it does not stay over the task browser.
        _session.Leave(); _chat = false; MentionPopup.IsOpen = false; RenderHeader();
    }

    private void Chat_Click(object sender, RoutedEventArgs e) => OpenChat();

    private void Details_Click(object sender, RoutedEventArgs e) => LeaveRoom();

    private void Leave_Click(object sender, RoutedEventArgs e) => LeaveRoom();

    /// <summary>
    /// Saves the text as the draft of the current task and defers the mention lookup to Input
    /// priority, by which time CaretIndex reflects this edit.
    /// </summary>
    private void MessageInputChanged(object sender, TextChangedEventArgs e)
    {
        if (_rendering || _disposed) return;
        _drafts[_task.Id] = MessageInput.Text;
        SendButton.IsEnabled = _chat && _session.Available && !_sending &&
                               !string.IsNullOrWhiteSpace(MessageInput.Text);
        Dispatcher.BeginInvoke(UpdateMentionSuggestions,
                               System.Windows.Threading.DispatcherPriority.Input);
    }

    private void UpdateMentionSuggestions()
    {
        if (_disposed || !_chat || !MessageInput.IsKeyboardFocused) return;
        var text = MessageInput.Text[..MessageInput.CaretIndex];
        var at = text.LastIndexOf('@');
        if (at < 0 || text[(at + 1)..].Any(char.IsWhiteSpace))
        {
            MentionPopup.IsOpen = false;
            return;
        }

        ShowMentions(text[(at + 1)..]);
    }

    /// <summary>
    /// Suggests everyone the session lists as a participant of this room except the current user,
    /// matched case-insensitively on nickname, labelled as in the room or gone; the popup opens
    /// only if something matched.
    /// </summary>
    private void ShowMentions(string filter)
    {
        var participants = _session.Members(_task.Id).Select(x => x.UserId).ToHashSet();
        MentionList.Items.Clear();
        foreach (var person in _session.Participants(_task.Id).Where(m =>
                     m.UserId != _session.UserId &&
                     m.Profile.Nickname.Contains(filter, StringComparison.OrdinalIgnoreCase)))
        {
            MentionList.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Tag = person,
                Content = Text(person.Profile.Nickname +
                    (participants.Contains(person.UserId) ? " · 房间内" : " · 已离开"), 13),
                Padding = new Thickness(5)
            });
        }
        MentionPopup.IsOpen = MentionList.Items.Count > 0;
    }

    /// <summary>
    /// Appends "@" at the end, with a leading space when the text does not already end in
    /// whitespace, then lists every candidate.
    /// </summary>
    private void At_Click(object sender, RoutedEventArgs e)
    {
        MessageInput.Focus();
        MessageInput.CaretIndex = MessageInput.Text.Length;
        MessageInput.SelectedText = MessageInput.Text.Length == 0 ||
                                    char.IsWhiteSpace(MessageInput.Text[^1])
            ? "@" : " @";
        MessageInput.CaretIndex = MessageInput.Text.Length;
        ShowMentions("");
    }

    private void MentionSelected(object sender, SelectionChangedEventArgs e)
    {
        if (MentionList.SelectedItem is System.Windows.Controls.ListBoxItem
            { Tag: ChatMember member })
            InsertMention(member);
    }

    private void InsertMention(ChatMember member)
    {
        var caret = MessageInput.CaretIndex;
        var text = MessageInput.Text;
        var at = text[..caret].LastIndexOf('@');
        if (at < 0 || text[(at + 1)..caret].Any(char.IsWhiteSpace)) at = caret;
        var value = "@" + member.Profile.Nickname + " ";
        // Suppresses MessageInputChanged so the suggestion popup does not reopen; the draft is
        // saved by hand below.
        _rendering = true;
        MessageInput.Text = text[..at] + value + text[caret..];
        MessageInput.CaretIndex = at + value.Length;
        _rendering = false;
        // Remembers the user id for this room, so SendMessage can attach it if the name is still
        // in the text.
        if (!_mentions.TryGetValue(_task.Id, out var ids)) _mentions[_task.Id] = ids = new();
        ids.Add(member.UserId);
        _drafts[_task.Id] = MessageInput.Text;
        MentionPopup.IsOpen = false;
        SendButton.IsEnabled = true;
        MessageInput.Focus();
    }

    /// <summary>
    /// Keys sent while the IME is composing are ignored. Escape closes the popup and Down moves
    /// focus into the list. Enter without Shift inserts the first suggestion if the popup is open,
    /// and sends otherwise. Shift+Enter is left unhandled.
    /// </summary>
    private void MessageKeyDown(object sender, KeyEventArgs e)
    {
        if (e.ImeProcessedKey != Key.None) return;
        if (e.Key == Key.Escape) { MentionPopup.IsOpen = false; return; }
        if (e.Key == Key.Down && MentionPopup.IsOpen && MentionList.Items.Count > 0)
        {
            ((System.Windows.Controls.ListBoxItem)MentionList.Items[0]).Focus();
            e.Handled = true;
        }
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        if (MentionPopup.IsOpen && MentionList.Items.Count > 0 &&
            MentionList.Items[0] is System.Windows.Controls.ListBoxItem
            { Tag: ChatMember member })
            InsertMention(member);
        else
            SendMessage();
    }

    private void Send_Click(object sender, RoutedEventArgs e) => SendMessage();

    /// <summary>
    /// Captures the room and text before awaiting, so switching tasks or typing during the send
    /// does not affect what is sent or what is cleared.
    /// </summary>
    private async void SendMessage()
    {
        if (_sending || _disposed) return;
        var room = _task.Id;
        var text = MessageInput.Text;
        _sending = true; SendButton.IsEnabled = false;
        try
        {
            // Keeps only the picked ids whose "@nickname" still appears in the text, by ordinal
            // comparison; a name deleted from the text is not sent as a mention.
            var mentions = _mentions.GetValueOrDefault(room)?
                .Where(id => _session.Profile(id)?.Profile.Nickname is { } nickname
                             && text.Contains("@" + nickname, StringComparison.Ordinal)).ToArray() ?? Array.Empty<string>();
            await _session.SendAsync(text, mentions);
            // The view may have been disposed while the send was awaited.
            if (_disposed) return;
            // The draft and picked mentions are dropped only if the draft still equals the sent
            // text; anything typed meanwhile is kept.
            if (_drafts.GetValueOrDefault(room) == text)
            {
                _drafts.Remove(room); _mentions.Remove(room);
            }
            // The box is cleared only if the same task is selected and the text is unchanged.
            if (_task.Id == room && MessageInput.Text == text) MessageInput.Clear();
            SendStatus.Text = ""; MessageScroll.ScrollToEnd(); MessageInput.Focus();
        }
        catch (Exception exception)
        {
            // Errors stay in the view as a status line, in the text produced by
            // OnlineSeasonChatSession.Friendly.
            if (!_disposed) SendStatus.Text = OnlineSeasonChatSession.Friendly(exception);
        }
        finally
        {
            // Always reset, so that a failure does not leave sending blocked; RenderHeader then
            // re-evaluates the send button.
            _sending = false;
            if (!_disposed) RenderHeader();
        }
    }

    /// <summary>
    /// Builds a fixed-size dialog owned by the window that contains this view, centred on it and
    /// growing in height up to 650.
    /// </summary>
    private Window Dialog(string title, FrameworkElement content, double width = 360) => new()
    {
        Title = title, Content = content, Width = width,
        SizeToContent = SizeToContent.Height, MaxHeight = 650,
        ResizeMode = ResizeMode.NoResize, Background = FindBrush("CardBrush"),
        Foreground = FindBrush("TextBrush"),
        Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner
    };

    /// <summary>
    /// Loads the member's current profile, cancellable through _lifetime, and then shows it in a
    /// modal dialog. If the load returns null, or the view is disposed meanwhile, no dialog is
    /// shown; a failed load is reported in JoinStatus.
    /// </summary>
    private async void ShowProfile(ChatMember member)
    {
        try
        {
            var loadedMember = await _session.LoadProfileAsync(member.UserId, _lifetime.Token);
            if (_disposed || loadedMember is null) return;
            member = loadedMember;
        }
        catch (Exception exception)
        {
            if (!_disposed)
                JoinStatus.Text = "资料加载失败：" + OnlineSeasonChatSession.Friendly(exception);
            return;
        }
        var profile = member.Profile;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new ProfileAvatarView { AvatarId = profile.AvatarId,
            Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(14) });
        panel.Children.Add(new TextBlock { Text = profile.Nickname, FontSize = 24,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
        // Presence is checked against the current room's member list, not the room where the
        // avatar was clicked.
        panel.Children.Add(Text(_session.Members(_task.Id).Any(m =>
            m.UserId == member.UserId) ? "● 在当前聊天室" : "当前不在本聊天室",
            12, "MutedTextBrush"));
        var tags = new WrapPanel { Margin = new Thickness(0, 14, 0, 18) };
        foreach (var tag in profile.IdentityTags)
            tags.Children.Add(new Border { Child = Text(tag, 12, "PrimaryBrush"),
                Background = FindBrush("PrimarySoftBrush"), Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(5) });
        panel.Children.Add(tags);
        panel.Children.Add(Text("游戏 ID", 12, "MutedTextBrush"));
        var status = Text("", 12, "MutedTextBrush");
        if (!string.IsNullOrEmpty(profile.GameId))
        {
            var copy = Button(profile.GameId + "  ⧉", (_, _) =>
            {
                // The clipboard can be held by another process, and WPF then throws COMException;
                // the dialog reports it instead of crashing.
                try { Clipboard.SetText(profile.GameId); status.Text = "已复制游戏 ID"; }
                catch (COMException) { status.Text = "剪贴板正忙，请重试。"; }
            });
            copy.Margin = new Thickness(0, 8, 0, 8); panel.Children.Add(copy);
        }
        else panel.Children.Add(Text("该用户未公开游戏 ID", 14, "MutedTextBrush"));
        panel.Children.Add(status);
        var dialog = Dialog("用户资料", panel);
        // No self-mention button is shown on the user's own profile.
        if (member.UserId != _session.UserId)
        {
            var mention = Button("@ 他，继续聊", (_, _) => { dialog.Close(); InsertMention(member); },
                                 "DialogPrimaryButton");
            // Mentioning needs the chat input, so the button works only in chat mode.
            mention.IsEnabled = _chat;
            mention.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(mention);
        }

        dialog.ShowDialog();
    }

    /// <summary>
    /// Lists every mention, newest first, in a modal dialog; picking one closes the dialog and
    /// opens that message.
    /// </summary>
    private void Inbox_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Margin = new Thickness(18) };
        var dialog = Dialog("提到我", new ScrollViewer { Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 440);
        if (!HasUnread) panel.Children.Add(Text("暂时没有未读的 @ 提醒。", 14,
                                               "MutedTextBrush"));
        foreach (var mention in _session.Mentions.Reverse())
        {
            var button = Button("", (_, _) => { dialog.Close(); OpenMention(mention); });
            button.Height = double.NaN; button.MinHeight = 48;
            button.Padding = new Thickness(12);
            button.Content = Text(SeasonTaskCatalog.Tasks.First(t => t.Id == mention.Message.RoomId)
                .DisplayName + " · " + mention.AuthorName + "\n" + mention.Message.Text, 13);
            button.Margin = new Thickness(0, 0, 0, 10);
            panel.Children.Add(button);
        }
        dialog.ShowDialog();
    }

    private void OpenLatest_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Mentions.LastOrDefault() is { } mention) OpenMention(mention);
    }

    /// <summary>
    /// Jumps to the room of a mention. It leaves the current room, selects the task with filters
    /// reset, highlights the message, joins the room, marks the mention read and re-renders.
    /// </summary>
    internal void OpenMention(ChatMention mention)
    {
        _session.Leave();
        _task = SeasonTaskCatalog.Tasks.First(t => t.Id == mention.Message.RoomId);
        _stage = _task.Stage; _groupId = _task.GroupId;
        _rendering = true; TaskSearch.Clear(); StatusFilter.SelectedIndex = 0; _rendering = false;
        _highlight = mention.Message.Id;
        // Joins and sets _chat before Render, so the rebuild shows the chat view and the room's
        // messages.
        _session.Join(_task.Id); _chat = true; _session.ReadMention(mention.Message.Id);
        Render();
        RoomOpened?.Invoke(this, EventArgs.Empty);
        // Waits for ContextIdle, after Render's layout, so the element registered in
        // _messageElements exists and has a position to scroll to.
        Dispatcher.BeginInvoke(() =>
        {
            if (_messageElements.TryGetValue(mention.Message.Id, out var element))
                element.BringIntoView();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Safe to call more than once. It cancels profile loads, closes the popup, unsubscribes from
    /// the session and disposes it; pending callbacks check _disposed before touching the UI.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel(); _lifetime.Dispose();
        MentionPopup.IsOpen = false;
        _session.Changed -= SessionChanged; _session.Dispose();
    }
}
