/*
 * Shows the git state of one chosen repository as three lists (unstaged changes, staged files,
 * conflicts), with pickers for the project and the branch and buttons for pull, push and commit.
 * Each git call goes through NativeCore, which returns a JSON string that is parsed with
 * JsonDocument, and each failure is shown in the status caption rather than thrown. A full refresh
 * can first fetch the remote, then reads the repositories, status and branches in one background
 * task and applies them in that order. Actions go through RunAction and end in a refresh without
 * fetch. The _loading flag stops the picker handlers from reacting while their items are rebuilt,
 * and a five-minute timer runs a throttled fetch while the pane is visible.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace Rallano;

internal sealed class SourceControlPane : UserControl {
    /// <summary>
    /// Path of one listed file, set as the Tag of both the ListViewItem and its TextBlock so a
    /// click or a right-tap can recover it.
    /// </summary>
    private sealed record ScmRow(string Path);

    private readonly ListView _changes = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly ListView _staged = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly ListView _conflicts = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBlock _changesLabel = Design.Caption("Changes (0)");
    private readonly TextBlock _stagedLabel = Design.Caption("Staged (0)");
    private readonly TextBlock _conflictsLabel = Design.Caption("Conflicts (0)");
    private readonly TextBox _message = Design.Field("Commit message");
    private readonly TextBlock _status = Design.Caption("Refresh for git status.");
    private readonly ComboBox _repos = new();
    private readonly ComboBox _branches = new();
    /// <summary>
    /// Set by RefreshStatus from the status JSON and cleared to empty when git reports a failure;
    /// LoadBranches and OnBranchSelected compare branch names against it without regard to case.
    /// </summary>
    private string _branchName = "";
    /// <summary>
    /// ToString returns the label, so the ComboBox shows the formatted label while the path stays
    /// available for selection.
    /// </summary>
    private sealed record RepoChoice(string Path, string Label) { public override string ToString() => Label; }
    /// <summary>
    /// CurrentLabel carries a "✓ " prefix for the checked-out branch, and that prefix is how
    /// LoadBranches and OnBranchSelected tell which branch is current.
    /// </summary>
    private sealed record BranchChoice(string Name, bool Remote, string CurrentLabel) { public override string ToString() => CurrentLabel; }
    private readonly Button _pull;
    private readonly Button _push;
    /// <summary>
    /// The five minutes match the wait CheckRemoteAsync applies after a successful fetch, so a tick
    /// normally passes the throttle.
    /// </summary>
    private readonly DispatcherTimer _remoteTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly SourceControlSelection _selection = new("");
    /// <summary>
    /// _loading is true while picker items are replaced, _fetching blocks a second fetch while one
    /// is running, and _fetchFailed stretches the wait before the next timed fetch.
    /// </summary>
    private bool _loading, _fetching, _fetchFailed;
    /// <summary>
    /// Either empty or "Remote check failed."; RefreshStatus puts it in front of the count summary.
    /// </summary>
    private string _remoteNote = "";
    /// <summary>
    /// Starts at MinValue so the first timed check always passes the age test.
    /// </summary>
    private DateTime _lastFetch = DateTime.MinValue;

    public event Action<string>? OpenFileRequested;
    /// <summary>
    /// The bool is true for a row from the staged list and false for one from the changes list.
    /// </summary>
    public event Action<string, bool>? DiffRequested;
    public event Action<string>? BranchChanged;
    public event Action? BackRequested;
    public event Action? StatusChanged;
    public string BranchName => _branchName;
    public string SelectedRepository => _selection.SelectedRepository;

    public SourceControlPane() {
        Background = ThemeColors.Brush(ThemeColors.Panel);

        var root = new Grid {
            Padding = Design.PanePad,
            RowSpacing = 8
        };
        // Rows 4 to 6 hold the three lists and share the leftover height equally; the other rows
        // take only the height they need.
        for (var i = 0; i < 8; i++) root.RowDefinitions.Add(new RowDefinition { Height = i is 4 or 5 or 6 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        // 0 返回
        var back = Design.GhostButton("← SOURCE CONTROL", () => BackRequested?.Invoke());
        back.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(back, 0);
        root.Children.Add(back);

        // 1 项目
        var projectBox = new StackPanel { Spacing = 4 };
        projectBox.Children.Add(Design.Caption("Project"));
        _repos.HorizontalAlignment = HorizontalAlignment.Stretch;
        _repos.SelectionChanged += (_, _) => OnRepositorySelected();
        projectBox.Children.Add(_repos);
        Grid.SetRow(projectBox, 1);
        root.Children.Add(projectBox);

        _pull = Design.GhostButton("Pull", () => RunAction("pull"));
        var leftActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // RefreshAsync is started here without being awaited, so the click returns at once.
        leftActions.Children.Add(Design.GhostButton("Refresh", () => RefreshAsync()));
        leftActions.Children.Add(_pull);
        Grid.SetRow(leftActions, 2);
        root.Children.Add(leftActions);

        // 3 分支
        var branchBox = new StackPanel { Spacing = 4 };
        branchBox.Children.Add(Design.Caption("Branch"));
        _branches.HorizontalAlignment = HorizontalAlignment.Stretch;
        _branches.SelectionChanged += (_, _) => OnBranchSelected();
        branchBox.Children.Add(_branches);
        Grid.SetRow(branchBox, 3);
        root.Children.Add(branchBox);
 
        // Only the changes section is marked unstaged, and only the conflicts section is marked
        // conflict; those two flags pick the click action and the menu contents.
        AddSection(root, 4, _changesLabel, _changes, unstaged: true);
        AddSection(root, 5, _stagedLabel, _staged);
        AddSection(root, 6, _conflictsLabel, _conflicts, conflict: true);

        // 7 提交区
        _push = Design.GhostButton("Push", () => RunAction("push"));
        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actionRow.Children.Add(Design.GhostButton("Commit", () => CommitAsync()));
        actionRow.Children.Add(_push);

        var commitBox = new StackPanel { Spacing = 4 };
        commitBox.Children.Add(_message);
        commitBox.Children.Add(_status);
        commitBox.Children.Add(actionRow);
        Grid.SetRow(commitBox, 7);
        root.Children.Add(commitBox);

        // The tick does nothing while the pane is hidden, and it passes force false so the age
        // throttle in CheckRemoteAsync decides whether a fetch runs.
        _remoteTimer.Tick += (_, _) => { if (Visibility == Visibility.Visible) CheckRemoteAsync(force: false); };
        _remoteTimer.Start();

        Content = root;
    }

    /// <summary>
    /// Builds one labelled list in the given root row and wires its click and right-tap behaviour
    /// from the unstaged and conflict flags.
    /// </summary>
    private void AddSection(Grid root, int row, TextBlock label, ListView list, bool unstaged = false, bool conflict = false) {
        var box = new Grid { RowSpacing = 4 };
        box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        box.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(label, 0);
        box.Children.Add(label);
        list.IsItemClickEnabled = true;
        list.ItemClick += (_, e) =>
        {
            // A click reports the row's Content, so FillList tags it as well as the row. Conflict
            // rows open the file; other rows request a diff, with true meaning the staged list.
            if (e.ClickedItem is not FrameworkElement { Tag: ScmRow row }) return;
            if (conflict) OpenFileRequested?.Invoke(row.Path);
            else DiffRequested?.Invoke(row.Path, !unstaged);
        };
        list.RightTapped += (_, e) => {
            // The menu acts on the list's selected item; when nothing is selected, no menu opens.
            if (list.SelectedItem is not ListViewItem { Tag: ScmRow item }) return;
            var menu = new MenuFlyout();
            // Unstaged rows can be staged, discarded or opened, staged rows can be unstaged or
            // opened, and conflict rows can only be opened.
            if (!conflict && unstaged) {
                menu.Items.Add(Item("Stage", () => RunAction("add", item.Path)));
                menu.Items.Add(Item("Discard", () => RunAction("discard", item.Path)));
                menu.Items.Add(Item("Open File", () => OpenFileRequested?.Invoke(item.Path)));
            } else if (!conflict && !unstaged) {
                menu.Items.Add(Item("Unstage", () => RunAction("unstage", item.Path)));
                menu.Items.Add(Item("Open File", () => OpenFileRequested?.Invoke(item.Path)));
            } else {
                menu.Items.Add(Item("Open File", () => OpenFileRequested?.Invoke(item.Path)));
            }
            menu.ShowAt(list, e.GetPosition(list));
        };
        Grid.SetRow(list, 1);
        box.Children.Add(list);
        Grid.SetRow(box, row);
        root.Children.Add(box);
    }

    /// <summary>
    /// Wraps a menu entry so that its Click runs the given action.
    /// </summary>
    private static MenuFlyoutItem Item(string text, Action action) {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => action();
        return item;
    }

    public void Refresh() => RefreshAsync();
    /// <summary>
    /// Stores the choice, tells the native side, then starts a full refresh that includes a fetch.
    /// </summary>
    public void SelectRepository(string path) {
        _selection.SelectRepository(path);
        NativeCore.GitSelectRepo(path);
        Refresh();
    }
    public void CheckRemote() => CheckRemoteAsync();

    /// <summary>
    /// With fetch true it waits for a forced remote check first, so the reads below already see the
    /// fetched state.
    /// </summary>
    private async Task RefreshAsync(bool fetch = true) {
        if (fetch) await CheckRemoteAsync();
        string? repos = null;
        string? status = null;
        string? branches = null;
        try {
            // The three reads run together off the UI thread; if any of them throws, none of the
            // results is applied and only the message is shown.
            await Task.Run(() => {
                repos = NativeCore.GitReposJson();
                status = NativeCore.GitStatusJson();
                branches = NativeCore.GitActionJson("branch");
            });
        } catch (Exception exc) {
            _status.Text = exc.Message;
            return;
        }
        // Status is applied before branches because LoadBranches falls back on the _branchName
        // that RefreshStatus has just set.
        LoadRepositories(repos);
        RefreshStatus(status);
        LoadBranches(branches);
    }

    private async Task CheckRemoteAsync(bool force = true) {
        // A call that arrives while a fetch is still running returns at once, even when force is
        // true.
        if (_fetching) return;
        // After a failed fetch the wait grows to fifteen minutes: a failure at minute 0 makes the
        // ticks at minutes 5 and 10 skip, and the tick at minute 15 passes because 15 minutes is
        // more than 14 minutes 59 seconds.
        var age = _fetchFailed ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(5);
        // The time is stamped when the fetch starts, so a tick one interval later is not skipped
        // for the time the fetch took; a second of slack covers the timer firing a little early.
        if (!force && DateTime.UtcNow - _lastFetch < age - TimeSpan.FromSeconds(1)) return;
        // The flag is set before the first await, so the timer or a button cannot start a second
        // fetch while this one is running.
        _fetching = true;
        _lastFetch = DateTime.UtcNow;
        try {
            var fetched = await Task.Run(() => NativeCore.GitActionJson("fetch"));
            var fetchFailed = false;
            // An empty result counts as success.
            if (!string.IsNullOrWhiteSpace(fetched)) {
                using var doc = JsonDocument.Parse(fetched);
                // Only an explicit false in "ok" counts as failure; a missing "ok" property is
                // taken as success.
                fetchFailed = doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False;
                if (fetchFailed) _status.Text = doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() ?? "Remote check failed." : "Remote check failed.";
            }
            _fetchFailed = fetchFailed;
            _remoteNote = fetchFailed ? "Remote check failed." : "";
            // On failure the status lists are not reloaded, so the caption keeps the error text.
            if (fetchFailed) return;
            var status = await Task.Run(() => NativeCore.GitStatusJson());
            RefreshStatus(status);
        } catch (Exception exc) {
            _fetchFailed = true;
            _status.Text = exc.Message;
        } finally {
            _fetching = false;
        }
    }

    /// <summary>
    /// With no JSON given, it reads the repository list itself on the calling thread; entries
    /// without a path are skipped.
    /// </summary>
    private void LoadRepositories(string? json = null) {
        try {
            json ??= NativeCore.GitReposJson();
            var choices = new List<RepoChoice>();
            if (!string.IsNullOrWhiteSpace(json)) {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("repos", out var repos) && repos.ValueKind == JsonValueKind.Array) {
                    foreach (var repo in repos.EnumerateArray()) {
                        var path = repo.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        var name = repo.TryGetProperty("name", out var n) ? n.GetString() ?? path : path;
                        // A missing or non-integer count becomes 0 before the label is built.
                        var local = repo.TryGetProperty("local", out var l) && l.TryGetInt32(out var li) ? li : 0;
                        var ahead = repo.TryGetProperty("ahead", out var a) && a.TryGetInt32(out var ai) ? ai : 0;
                        var behind = repo.TryGetProperty("behind", out var b) && b.TryGetInt32(out var bi) ? bi : 0;
                        choices.Add(new RepoChoice(path, SourceControlLabels.Repository(name, local, ahead, behind)));
                    }
                }
            }
            // Clearing the items and setting SelectedItem both raise SelectionChanged, which
            // OnRepositorySelected ignores while this flag is set.
            _loading = true;
            _repos.Items.Clear();
            foreach (var choice in choices) _repos.Items.Add(choice);
            // Keeps the earlier repository if it is still listed, comparing paths with Same, and
            // otherwise takes the first one; with an empty list nothing is selected and the stored
            // choice stays as it was.
            var selected = choices.Find(item => Same(item.Path, _selection.SelectedRepository)) ?? choices.FirstOrDefault();
            if (selected != null) {
                _repos.SelectedItem = selected;
                // The native side is only told when the choice really changed, for example on
                // first load or when the earlier repository has dropped out of the list.
                if (!Same(_selection.SelectedRepository, selected.Path)) {
                    _selection.SelectRepository(selected.Path);
                    NativeCore.GitSelectRepo(selected.Path);
                }
            }
        } catch (Exception exc) {
            _status.Text = exc.Message;
        } finally {
            _loading = false;
        }
    }

    /// <summary>
    /// Reloads status and branches on the UI thread, then starts a forced fetch without waiting for
    /// it.
    /// </summary>
    private void OnRepositorySelected() {
        if (_loading || _repos.SelectedItem is not RepoChoice choice) return;
        if (Same(_selection.SelectedRepository, choice.Path)) return;
        _selection.SelectRepository(choice.Path);
        NativeCore.GitSelectRepo(choice.Path);
        RefreshStatus();
        LoadBranches();
        CheckRemoteAsync();
    }

    private void RefreshStatus(string? json = null) {
        try {
            json ??= NativeCore.GitStatusJson();
            // The lists are cleared before the JSON is checked, so an empty or failed result
            // leaves them empty.
            _changes.Items.Clear();
            _staged.Items.Clear();
            _conflicts.Items.Clear();
            if (string.IsNullOrWhiteSpace(json)) {
                _status.Text = "No status.";
                return;
            }
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A failure clears the branch name and reports an empty name to listeners before
            // returning.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) {
                _status.Text = root.TryGetProperty("error", out var err) ? err.GetString() ?? "git failed" : "git failed";
                _branchName = "";
                BranchChanged?.Invoke("");
                return;
            }
            _branchName = root.TryGetProperty("branch", out var branch) ? branch.GetString() ?? "" : "";
            var ahead = root.TryGetProperty("ahead", out var aheadValue) && aheadValue.TryGetInt32(out var aheadCount) ? aheadCount : 0;
            var behind = root.TryGetProperty("behind", out var behindValue) && behindValue.TryGetInt32(out var behindCount) ? behindCount : 0;
            // A non-empty repo value in the status replaces the stored selection, so
            // SelectedRepository follows what the status reports.
            if (root.TryGetProperty("repo", out var repoProp)) {
                var repoVal = repoProp.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(repoVal)) _selection.SelectRepository(repoVal);
            }
            // The pull and push buttons show labels built from the behind and ahead counts, each 0
            // when missing.
            _pull.Content = SourceControlLabels.Pull(behind);
            _push.Content = SourceControlLabels.Push(ahead);
            BranchChanged?.Invoke(_branchName);
            FillList(_changes, root, "changes");
            FillList(_staged, root, "staged");
            FillList(_conflicts, root, "conflicts");
            _changesLabel.Text = SourceControlLabels.Section("Changes", _changes.Items.Count);
            _stagedLabel.Text = SourceControlLabels.Section("Staged", _staged.Items.Count);
            _conflictsLabel.Text = SourceControlLabels.Section("Conflicts", _conflicts.Items.Count);
            // For 3 changes, 1 staged and 0 conflicts this reads "3 changes · 1 staged · 0
            // conflicts", with "Remote check failed. " in front after a failed fetch.
            var summary = $"{_changes.Items.Count} changes · {_staged.Items.Count} staged · {_conflicts.Items.Count} conflicts";
            _status.Text = string.IsNullOrEmpty(_remoteNote) ? summary : _remoteNote + " " + summary;
            StatusChanged?.Invoke();
        } catch (Exception exc) {
            _status.Text = exc.Message;
        }
    }

    /// <summary>
    /// Rebuilds the branch picker; with no JSON given, it asks the native side for the branch list
    /// on the calling thread.
    /// </summary>
    private void LoadBranches(string? json = null) {
        try {
            json ??= NativeCore.GitActionJson("branch");
            var choices = new List<BranchChoice>();
            if (!string.IsNullOrWhiteSpace(json)) {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("branches", out var branches) && branches.ValueKind == JsonValueKind.Array) {
                    foreach (var branch in branches.EnumerateArray()) {
                        var name = branch.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        var current = branch.TryGetProperty("current", out var cur) && cur.ValueKind == JsonValueKind.True;
                        var remote = branch.TryGetProperty("remote", out var rem) && rem.ValueKind == JsonValueKind.True;
                        // A current branch named main is listed as "✓ main"; other branches are
                        // listed under their plain name.
                        choices.Add(new BranchChoice(name, remote, current ? "✓ " + name : name));
                    }
                }
            }
             _loading = true;
            _branches.Items.Clear();
            foreach (var choice in choices) _branches.Items.Add(choice);
            // Prefers the marked branch, then the one whose name matches _branchName; if neither
            // is found, the picker is left with no selection.
            var selected = choices.Find(item => item.CurrentLabel.StartsWith("✓ ", StringComparison.Ordinal)) ??
                           choices.Find(item => string.Equals(item.Name, _branchName, StringComparison.OrdinalIgnoreCase));
            if (selected != null) _branches.SelectedItem = selected;
        } catch (Exception exc) {
            _status.Text = exc.Message;
        } finally {
            _loading = false;
        }
    }

    /// <summary>
    /// Runs when the user picks a branch and turns that pick into a switch, asking first when the
    /// branch is remote.
    /// </summary>
    private async void OnBranchSelected() {
        if (_loading || _branches.SelectedItem is not BranchChoice choice) return;
        if (choice.CurrentLabel.StartsWith("✓ ", StringComparison.Ordinal)) return;
        // A local branch with the name of the current branch is ignored, but a remote branch with
        // that name still goes on to the confirmation.
        if (string.Equals(choice.Name, _branchName, StringComparison.OrdinalIgnoreCase) && !choice.Remote) return;
        if (choice.Remote) {
            var slash = choice.Name.IndexOf('/');
            // The local name is everything after the first slash, so "origin/feature/x" becomes
            // "feature/x".
            var local = slash >= 0 ? choice.Name[(slash + 1)..] : choice.Name;
            var confirm = new ContentDialog {
                XamlRoot = XamlRoot,
                Title = "Create local branch?",
                Content = $"Create local branch \"{local}\" tracking \"{choice.Name}\"?",
                PrimaryButtonText = "Create",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            // On cancel the branch list is rebuilt under _loading, which puts the selection back
            // on the current branch without starting a switch.
            if ((await AppDialog.ShowAsync(confirm)) != ContentDialogResult.Primary) {
                LoadBranches();
                return;
            }
        }
        // The full name, including any remote prefix, is passed as the switch argument.
        RunAction("switch", choice.Name);
    }

    /// <summary>
    /// Adds one row per entry with a non-empty path; a status of "S" and a path of "a.txt" give the
    /// text "S  a.txt".
    /// </summary>
    private static void FillList(ListView list, JsonElement root, string key) {
        if (!root.TryGetProperty(key, out var values) || values.ValueKind != JsonValueKind.Array) return;
        foreach (var entry in values.EnumerateArray()) {
            var path = entry.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
            var status = entry.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(path)) continue;
            var row = new ScmRow(path);
            list.Items.Add(new ListViewItem {
                Content = new TextBlock { Text = status + "  " + path, Tag = row },
                Tag = row,
                Foreground = ThemeColors.Brush(ThemeColors.Text)
            });
        }
    }

    /// <summary>
    /// As async void it cannot be awaited by callers, so every error is caught here and shown in
    /// the status caption.
    /// </summary>
    private async void RunAction(string action, string arg1 = "") {
        try {
            // The git call runs off the UI thread, so a slow pull or push does not freeze the window.
            var json = await Task.Run(() => NativeCore.GitActionJson(action, arg1));
            // An empty result is treated as success and goes straight to the refresh.
            if (!string.IsNullOrWhiteSpace(json)) {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) {
                    // When policy demands approval, the same action is sent once more with the
                    // approval marker as an extra argument, but only after the user confirms.
                    // Cancelling ends the action without changing anything but the branch list,
                    // which is reloaded as after a failure.
                    if (doc.RootElement.TryGetProperty("approval_required", out var req) && req.ValueKind == JsonValueKind.True) {
                        var approve = new ContentDialog {
                            XamlRoot = XamlRoot,
                            Title = "Approve Git action?",
                            Content = $"Global Policy requires approval for git {action}.",
                            PrimaryButtonText = "Approve once",
                            CloseButtonText = "Cancel",
                            DefaultButton = ContentDialogButton.Close
                        };
                        if ((await AppDialog.ShowAsync(approve)) == ContentDialogResult.Primary) {
                            // The approved retry passes the marker as a third argument and gets no
                            // second approval prompt; a second failure is shown and ends the
                            // action.
                            var approved = await Task.Run(() => NativeCore.GitActionJson(action, arg1, "__rallano_user_approved__"));
                            string msg;
                            if (!string.IsNullOrWhiteSpace(approved)) {
                                using var approvedDoc = JsonDocument.Parse(approved);
                                if (approvedDoc.RootElement.TryGetProperty("ok", out var approvedOk) && approvedOk.ValueKind == JsonValueKind.False) {
                                    msg = approvedDoc.RootElement.TryGetProperty("error", out var approvedError) ? approvedError.GetString() ?? "failed" : "failed";
                                    _status.Text = msg;
                                    LoadBranches();
                                    return;
                                }
                            }
                            // The commit message is only cleared once the commit has gone through.
                            if (action == "commit") _message.Text = "";
                            // The refresh skips the fetch, so the remote is not contacted again
                            // right after the action.
                            await RefreshAsync(false);
                        } else LoadBranches();
                        return;
                    }
                    string err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "failed" : "failed";
                    // A failed switch gets the git error wrapped in advice, because the usual
                    // cause is local changes in the way.
                    if (action == "switch") {
                        _status.Text = $"Cannot switch to {arg1}.\n\n{err}\n\nCommit, stash, or discard those changes first.";
                    } else {
                        _status.Text = err;
                    }
                    LoadBranches();
                    return;
                }
            }
            if (action == "commit") _message.Text = "";
            await RefreshAsync(false);
        } catch (Exception exc) {
            _status.Text = exc.Message;
        }
    }

    /// <summary>
    /// A message that is empty after trimming stops here; otherwise RunAction starts without being
    /// awaited, so the returned task is complete before the commit ends.
    /// </summary>
    private Task CommitAsync() {
        var message = _message.Text?.Trim() ?? "";
        if (message.Length == 0) {
            _status.Text = "Enter a commit message.";
            return Task.CompletedTask;
        }
        RunAction("commit", message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Treats backslashes as forward slashes and ignores case, so "C:\Repo" and "c:/repo" are the
    /// same path.
    /// </summary>
    private static bool Same(string left, string right)
        => string.Equals(left?.Replace('\\', '/'), right?.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
