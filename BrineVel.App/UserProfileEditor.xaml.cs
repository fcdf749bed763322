/*
 * Hosts an account profile editor that keeps a local draft of nickname, avatar, game ID and
 * identity tags, and shows a live preview of what others will see. BindAccount selects the user
 * and starts LoadAsync; Save_Click loads first if needed, validates, saves, and replaces the draft
 * with the server's answer. Each async step captures _generation and the user ID and checks them
 * with IsCurrent after awaiting, so results from an older account or a closed editor are dropped.
 * The _applying, _busy, _saving, _loaded and _draftEdited flags together decide which controls are
 * enabled and which status text is shown.
 */
using BrineVel.Auth;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using System.Net.Http;

namespace BrineVel.App;

public partial class UserProfileEditor
{
    /// <summary>
    /// Replaced on every BindAccount call, even when the user is unchanged.
    /// </summary>
    private ProductAccountSession? _session;
    private string? _userId;
    /// <summary>
    /// Supplies the cancellation token for load and save requests; cancelled and replaced when the
    /// account changes, and cancelled when the editor closes.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Bumped on account change and on close; async work compares its captured copy against this to
    /// detect that it has gone stale.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Last profile confirmed by the server (normalized); Reset restores it and LoadAsync uses it
    /// to tell which draft fields the user changed.
    /// </summary>
    private UserPresentationProfile _saved = UserPresentationProfile.Empty;
    /// <summary>
    /// Tags offered as buttons: the presets first, then custom tags; the selection order of
    /// IdentityTags follows this list.
    /// </summary>
    private readonly List<string> _choices = UserPresentationRules.PresetTags.ToList();
    /// <summary>
    /// Case-insensitive, so "Tag" and "tag" count as one selection.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    private string _avatar = "scout";
    /// <summary>
    /// True while ApplyDraft writes controls, so their change events do not mark the draft as
    /// edited.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// _busy blocks new loads and saves; _saving is set only during a save and is what disables the
    /// edit fields.
    /// </summary>
    private bool _busy;
    private bool _saving;
    private bool _loaded;
    private bool _closed;
    /// <summary>
    /// Set by any user change and cleared by ApplyDraft; LoadAsync reads it to decide whether to
    /// merge.
    /// </summary>
    private bool _draftEdited;

    public UserProfileEditor()
    {
        InitializeComponent();
        RenderAvatars();
        ApplyDraft(_saved);
        UpdateEnabled();
    }

    internal void BindAccount(ProductAccountSession session, ProductSessionSnapshot snapshot)
    {
        if (_closed) return;
        _session = session;
        var incomingId = snapshot.IsAuthenticated ? snapshot.Profile?.UserId : null;
        // Same user (including signed-out to signed-out): keep the draft and any request in
        // flight.
        if (_userId == incomingId) return;

        _generation++;
        // Cancel the old token before replacing it so the previous user's request stops; IsCurrent
        // also discards its result because _generation changed.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = new();
        _userId = incomingId;
        _saved = UserPresentationProfile.Empty;
        _loaded = false;
        _busy = _saving = false;
        ProfileServiceNotice.Visibility = Visibility.Collapsed;
        ApplyDraft(_saved);
        UpdateEnabled();
        // Fire-and-forget; LoadAsync reports its own errors through the status text.
        if (incomingId != null) _ = LoadAsync();
    }

    internal void CloseEditor()
    {
        _closed = true;
        _generation++;
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        UpdateEnabled();
    }

    private async Task LoadAsync()
    {
        // Returning while _busy means a Save that calls this during another load gets no new load
        // and then stops, because _loaded is still false.
        if (_closed || _busy || _userId is null || _session is null) return;
        var generation = _generation;
        var id = _userId;
        _busy = true;
        UpdateEnabled();
        ProfileStatus.Text = "正在加载个人资料…";
        if (!_loaded) ShowServiceNotice("正在加载账号资料。修改后点击保存，其他用户才能看到。未保存的修改不会对外展示。");
        try
        {
            var remote = await _session.GetUserPresentationAsync(id, _lifetime!.Token);
            if (!IsCurrent(generation, id)) return;
            ValidateResponse(remote);
            // Captured before ApplyDraft, which clears _draftEdited; restored just below.
            var editedBeforeLoad = _draftEdited;
            var currentDraft = Draft;
            var previousSaved = _saved;
            _saved = UserPresentationRules.Normalize(remote);
            _loaded = true;
            // Per field, the draft wins only if it differs from the previous saved value. Example:
            // previous nickname "A", remote "C": a draft of "B" keeps "B", a draft still "A" takes
            // "C". Tag arrays are compared in order with SequenceEqual.
            ApplyDraft(editedBeforeLoad ? _saved with
            {
                Nickname = currentDraft.Nickname == previousSaved.Nickname ? _saved.Nickname : currentDraft.Nickname,
                AvatarId = currentDraft.AvatarId == previousSaved.AvatarId ? _saved.AvatarId : currentDraft.AvatarId,
                GameId = currentDraft.GameId == previousSaved.GameId ? _saved.GameId : currentDraft.GameId,
                ShowGameId = currentDraft.ShowGameId == previousSaved.ShowGameId ? _saved.ShowGameId : currentDraft.ShowGameId,
                IdentityTags = currentDraft.IdentityTags.SequenceEqual(previousSaved.IdentityTags) ? _saved.IdentityTags : currentDraft.IdentityTags,
                CustomIdentityTags = currentDraft.CustomIdentityTags.SequenceEqual(previousSaved.CustomIdentityTags)
                    ? _saved.CustomIdentityTags
                    : currentDraft.CustomIdentityTags
            } : _saved);
            _draftEdited = editedBeforeLoad;
            ProfileServiceNotice.Visibility = Visibility.Collapsed;
            ProfileStatus.Text = _draftEdited ? "资料已加载，已保留你的修改；点击保存后生效。" : "资料已加载";
        }
        catch (Exception error)
        {
            // Keep the user's local edits untouched and let Save attempt the
            // authoritative synchronization again.
            if (!IsCurrent(generation, id)) return;
            ProfileStatus.Text = FriendlyError(error);
            if (!_loaded) ShowServiceNotice(ProfileStatus.Text + " 修改尚未保存，也未对外展示。点击“保存修改”会自动重试。");
        }
        finally
        {
            // Only the current load may clear the flags; a stale one must not unlock a newer
            // request.
            if (IsCurrent(generation, id))
            {
                _busy = _saving = false;
                UpdateEnabled();
            }
        }
    }

    /// <summary>
    /// Also requires the session's own snapshot to still report this user, so a sign-out not yet
    /// passed to BindAccount also invalidates the result.
    /// </summary>
    private bool IsCurrent(int generation, string userId)
        => !_closed && _generation == generation && _userId == userId &&
            _session?.Snapshot.Profile?.UserId == userId;

    /// <summary>
    /// Throws so a malformed response goes through the same catch path as a network error; the
    /// limit of 8 tags matches the selection cap in SelectIdentity.
    /// </summary>
    private static void ValidateResponse(UserPresentationProfile profile)
    {
        if (profile.Nickname is null || profile.GameId is null || profile.IdentityTags is null ||
            profile.IdentityTags.Any(tag => tag is null) || profile.CustomIdentityTags is null ||
            profile.CustomIdentityTags.Any(tag => tag is null) || profile.IdentityTags.Length > 8 ||
            !UserPresentationRules.Avatars.Any(avatar => avatar.Id == profile.AvatarId))
        {
            throw new ProductAccountException("invalid_profile", "个人资料响应无效，请重新加载。");
        }
    }

    /// <summary>
    /// CustomIdentityTags lists every non-preset choice whether selected or not, so custom tags
    /// survive a save even when hidden.
    /// </summary>
    internal UserPresentationProfile Draft => new(NicknameInput.Text, _avatar, GameIdInput.Text, ShowGameId.IsChecked == true,
        _choices.Where(_selected.Contains).ToArray())
    {
        CustomIdentityTags = _choices.Where(tag => !UserPresentationRules.PresetTags.Contains(tag)).ToArray()
    };

    /// <summary>
    /// Rebuilds the choices as presets, then custom tags not already present (case-insensitively),
    /// then any selected tag still missing, so every selected tag has a button.
    /// </summary>
    internal void ApplyDraft(UserPresentationProfile profile)
    {
        _applying = true;
        NicknameInput.Text = profile.Nickname;
        GameIdInput.Text = profile.GameId;
        ShowGameId.IsChecked = profile.ShowGameId;
        _avatar = profile.AvatarId;
        _choices.Clear();
        _choices.AddRange(UserPresentationRules.PresetTags);
        _choices.AddRange(profile.CustomIdentityTags.Where(tag => !_choices.Contains(tag, StringComparer.OrdinalIgnoreCase)));
        _selected.Clear();
        foreach (var tag in profile.IdentityTags)
        {
            if (!_choices.Contains(tag, StringComparer.OrdinalIgnoreCase)) _choices.Add(tag);
            _selected.Add(tag);
        }
        // Any half-typed custom tag is discarded, so a load or reset never leaves text that would
        // block Save.
        CustomIdentityInput.Clear();
        CustomIdentityPanel.Visibility = Visibility.Collapsed;
        _applying = false;
        _draftEdited = false;
        RenderAvatars();
        RenderIdentities();
        RenderPreview();
        ValidationText.Text = "";
    }

    private Button ChoiceButton(string text)
    {
        return new Button { Content = text, Style = (Style)FindResource("ProfileChoice") };
    }

    /// <summary>
    /// Rebuilt on every avatar click so the highlight and the "selected" accessible name follow
    /// _avatar; avatars without an AssetName are not offered.
    /// </summary>
    private void RenderAvatars()
    {
        OperatorAvatarChoices.Children.Clear();
        foreach (var avatar in UserPresentationRules.Avatars.Where(item =>
            item.AssetName is not null))
        {
            var button = ChoiceButton(avatar.Name);
            var panel = new StackPanel();
            panel.Children.Add(new ProfileAvatarView
            {
                AvatarId = avatar.Id,
                Width = 56,
                Height = 56,
                Margin = new(0, 0, 0, 5)
            });
            panel.Children.Add(new TextBlock { Text = avatar.Name, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 });
            button.Content = panel;
            button.Tag = avatar.Id;
            button.Width = 72;
            button.Height = 94;
            button.Padding = new(6);
            AutomationProperties.SetName(button, avatar.Name + (_avatar == avatar.Id ? "，已选择" : ""));
            if (_avatar == avatar.Id) Highlight(button);
            // Captures the loop's avatar, so each button sets its own ID.
            button.Click += (_, _) => { _avatar = avatar.Id; RenderAvatars(); Changed(); };
            OperatorAvatarChoices.Children.Add(button);
        }
    }

    private void Highlight(Control control)
    {
        control.BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
        control.Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
        control.Background = (System.Windows.Media.Brush)FindResource("PrimarySoftBrush");
    }

    private void RenderIdentities()
    {
        IdentityChoices.Children.Clear();
        foreach (var tag in _choices)
        {
            var row = new Grid { Margin = new(0, 6, 5, 0) };
            var button = ChoiceButton(tag);
            // The accessible name says whether clicking will show the tag or whether it is already
            // shown.
            AutomationProperties.SetName(button, tag + (_selected.Contains(tag) ? "，已展示" : "，点击展示"));
            // Clicking an already selected tag goes through SelectIdentity, which only re-adds it
            // and re-renders.
            button.Click += (_, _) => SelectIdentity(tag);
            row.Children.Add(button);
            if (_selected.Contains(tag))
            {
                Highlight(button);
                var remove = new Button
                {
                    Content = "×",
                    Width = 23,
                    Height = 23,
                    Padding = new(0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new(0, -6, 0, 0),
                    Background = (System.Windows.Media.Brush)FindResource("CardBrush"),
                    Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
                    ToolTip = $"取消展示“{tag}”"
                };
                AutomationProperties.SetName(remove, "取消展示" + tag);
                remove.Click += (_, _) => { _selected.Remove(tag); RenderIdentities(); Changed(); };
                row.Children.Add(remove);
            }
            IdentityChoices.Children.Add(row);
        }
        // Appended after the tags and only opens the input panel; the tag itself is added by
        // AddIdentity_Click or Enter.
        var custom = ChoiceButton("＋ 自定义");
        custom.Margin = new(0, 6, 8, 8);
        custom.Click += (_, _) =>
        {
            CustomIdentityPanel.Visibility = Visibility.Visible;
            CustomIdentityInput.Focus();
        };
        IdentityChoices.Children.Add(custom);
    }

    internal bool SelectIdentity(string tag)
    {
        tag = UserPresentationRules.NormalizeText(tag);
        var error = UserPresentationRules.ValidateIdentity(tag);
        if (error != null) { ValidationText.Text = error; return false; }
        // Re-selecting a tag already shown is allowed even at the cap; a ninth new tag is
        // rejected.
        if (!_selected.Contains(tag) && _selected.Count >= 8)
        {
            ValidationText.Text = $"最多选择 {8} 个身份介绍。";
            return false;
        }
        // Custom count is the choice count minus the presets, so 24 custom tags blocks a 25th new
        // one while existing ones can still be selected.
        if (!_choices.Contains(tag, StringComparer.OrdinalIgnoreCase) &&
            _choices.Count - UserPresentationRules.PresetTags.Count >= 24)
        {
            ValidationText.Text = "最多保留 24 个自定义身份。";
            return false;
        }
        if (!_choices.Contains(tag, StringComparer.OrdinalIgnoreCase)) _choices.Add(tag);
        _selected.Add(tag);
        RenderIdentities();
        Changed();
        return true;
    }

    private void AddIdentity_Click(object sender, RoutedEventArgs e)
    {
        // On rejection the input and panel stay open so the user can correct the text shown with
        // the error.
        if (!SelectIdentity(CustomIdentityInput.Text)) return;
        CustomIdentityInput.Clear();
        CustomIdentityPanel.Visibility = Visibility.Collapsed;
    }

    private void CustomIdentity_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter is not also processed by other handlers once the tag is added.
        e.Handled = true;
        AddIdentity_Click(sender, e);
    }

    private void CustomIdentity_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_applying && ValidationText is not null) ValidationText.Text = "";
    }

    private void Draft_Changed(object sender, TextChangedEventArgs e)
    {
        // The null check covers TextChanged events raised during InitializeComponent, before the
        // preview elements are assigned.
        if (!_applying && PreviewNickname is not null) Changed();
    }
    private void Visibility_Click(object sender, RoutedEventArgs e) => Changed();

    private void Changed()
    {
        _draftEdited = true;
        RenderPreview();
        // Validation runs on each change so errors show live; Save validates again before sending.
        ValidationText.Text = UserPresentationRules.Validate(Draft) ?? "";
        ProfileStatus.Text = _loaded ? "有未保存的修改" : "预览已更新，尚未保存到账号。";
    }

    private void RenderPreview()
    {
        // The preview shows the normalized public form, so hidden fields and trimming appear
        // exactly as other users would see them.
        var normalized = UserPresentationRules.Normalize(Draft);
        var visible = normalized.ToPublic();
        PreviewNickname.Text = string.IsNullOrEmpty(visible.Nickname) ? "你的昵称" : visible.Nickname;
        // Counts Unicode scalar values, so a character stored as two UTF-16 units counts as 1
        // toward the limit of 16.
        NicknameCount.Text = $"{visible.Nickname.EnumerateRunes().Count()} / 16";
        PreviewAvatar.AvatarId = visible.AvatarId;
        PreviewIdentities.Children.Clear();
        foreach (var tag in visible.IdentityTags)
        {
            PreviewIdentities.Children.Add(new Border
            {
                CornerRadius = new(5), Padding = new(7, 4, 7, 4), Margin = new(0, 0, 6, 6),
                Background = (System.Windows.Media.Brush)FindResource("PrimarySoftBrush"),
                Child = new TextBlock { Text = tag, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush") }
            });
        }
        PreviewGameId.Text = visible.GameId is null ? "暂未填写游戏 ID" : "游戏 ID · " + visible.GameId;
        // Visible whenever showing is on, but enabled only when there is a public ID to copy.
        CopyGameIdButton.Visibility = normalized.ShowGameId ? Visibility.Visible : Visibility.Collapsed;
        CopyGameIdButton.IsEnabled = visible.GameId is not null;
        CopyStatus.Text = visible.GameId is null ? "" : "点击游戏 ID 复制";
        GameIdHelp.Text = normalized.ShowGameId ? "保存后，其他用户可以看到并复制你的游戏 ID。" : "保存后对外隐藏游戏 ID，已填写的内容仍会保留。";
    }

    private void CopyGameId_Click(object sender, RoutedEventArgs e)
    {
        // Copies the public value, matching what the preview displays.
        var gameId = UserPresentationRules.Normalize(Draft).ToPublic().GameId;
        if (string.IsNullOrEmpty(gameId)) return;
        try
        {
            Clipboard.SetText(gameId);
            CopyStatus.Text = "已复制";
        }
        catch (ExternalException)
        {
            // Clipboard access can be temporarily denied by the desktop. Keep the
            // primary profile workflow usable rather than surfacing a crash.
            CopyStatus.Text = "剪贴板暂不可用，请重试。";
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_closed || _busy) return;
        // Saving is not allowed before the server profile is known; the generation check stops the
        // save if the account changed or closed while loading.
        if (!_loaded)
        {
            var loadingGeneration = _generation;
            await LoadAsync();
            if (_closed || loadingGeneration != _generation || !_loaded) return;
        }

        var draft = UserPresentationRules.Normalize(Draft);
        var error = UserPresentationRules.Validate(draft);
        if (error != null) { ValidationText.Text = error; return; }
        // Text left in the custom input would be silently lost, so it must be added or cleared
        // first.
        if (!string.IsNullOrWhiteSpace(CustomIdentityInput.Text))
        {
            ValidationText.Text = "请先添加自定义身份，或清空尚未添加的文字。";
            return;
        }
        if (_userId is null || _session is null) return;
        var generation = _generation;
        var id = _userId;
        _busy = _saving = true;
        UpdateEnabled();
        ProfileStatus.Text = "正在保存…";
        try
        {
            var saved = await _session.SaveUserPresentationAsync(id, draft, _lifetime!.Token);
            if (!IsCurrent(generation, id)) return;
            ValidateResponse(saved);
            _saved = UserPresentationRules.Normalize(saved);
            // The server's answer becomes both the saved baseline and the draft, and the edited
            // flag is cleared.
            ApplyDraft(_saved);
            ProfileStatus.Text = "已保存，对外资料已更新。";
        }
        catch (Exception ex)
        {
            if (IsCurrent(generation, id))
            {
                ProfileStatus.Text = FriendlyError(ex);
            }
        }
        finally
        {
            // Like in LoadAsync, only a current save releases _busy and _saving.
            if (IsCurrent(generation, id))
            {
                _busy = _saving = false;
                UpdateEnabled();
            }
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Also discards unadded custom input and clears the edited flag.
        ApplyDraft(_saved);
        ProfileStatus.Text = _loaded ? "已还原为上次保存的资料。" : "已清空预览，尚未保存资料。";
    }

    private void UpdateEnabled()
    {
        // Fields stay editable during a load (_busy without _saving) so typing is possible while
        // LoadAsync merges; they lock only during a save.
        EditorFields.IsEnabled = !_closed && (_loaded || _userId != null) && !_saving;
        ResetProfileButton.IsEnabled = EditorFields.IsEnabled;
        SaveProfileButton.IsEnabled = !_closed && (_loaded || _userId != null) && !_busy;
        SaveProfileButton.ToolTip = "保存到账号，更新其他用户可见的资料。";
    }

    private void ShowServiceNotice(string message)
    {
        ProfileServiceNoticeText.Text = message;
        ProfileServiceNotice.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Arms are tried top to bottom, so the specific status and code cases must come before the
    /// general ProductAccountException arm; cancellation is reported as a network problem.
    /// </summary>
    private static string FriendlyError(Exception error) => error switch
    {
        ProductAccountException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed }
            => "账号资料暂时不可用，请稍后重试。",
        ProductAccountException { Code: "profile_content_rejected" or "content_rejected" }
            => "昵称或身份介绍包含不允许使用的内容，请修改后重试。",
        ProductAccountException account => account.Message,
        HttpRequestException or OperationCanceledException => "网络暂时不可用，修改尚未保存，请重试。",
        _ => "个人资料操作未完成，请稍后重试。"
    };

    private void Editor_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EditorLayout is null) return;
        // Below 650 wide the preview moves under the fields in column 0 and the second column
        // collapses to zero width.
        var narrow = e.NewSize.Width < 650;
        Grid.SetColumn(PreviewPanel, narrow ? 0 : 1);
        Grid.SetRow(PreviewPanel, narrow ? 1 : 0);
        EditorLayout.ColumnDefinitions[1].Width = new(narrow ? 0 : 220);
        EditorFields.Margin = new(0, 0, narrow ? 0 : 22, 0);
        PreviewPanel.Margin = new(0, narrow ? 20 : 0, 0, 0);
    }
}
