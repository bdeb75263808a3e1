/*
 * Shows a workspace's projects as a table that can be filtered to those needing attention and
 * scoped to a project group. It also has a collapsible editor for groups, archetype assignment,
 * cross-project skills and release sets. The control does no work itself: each button turns the
 * current selections into an event carrying action names, ids and hand-built or serialized JSON.
 * Data comes back in through Bind, BindGroups, BindReleaseSets and BindArchetypes. These rebuild
 * the combo boxes and checkbox lists, keep the previous selection by id where it still exists, and
 * then repaint the rows. A skill run is only raised after MarkSkillPreview has been given the
 * exact marker string that SendSkill builds for the current selections.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Rallano;

sealed class EstateView : UserControl
{
    readonly ComboBox _skill = new() { Height = 28 };
    readonly ComboBox _skillScope = new() { Height = 28 };
    readonly StackPanel _skillMembers = new() { Spacing = 2 };
    /// <summary>
    /// Last marker passed to MarkSkillPreview. Every marker SendSkill builds contains pipe
    /// separators, so this empty start value never matches and no confirmed run can be sent until a
    /// preview has been marked.
    /// </summary>
    string _markedSkillPreview = "";
    readonly ComboBox _groups = new() { Width = 168, Height = 28 };
    readonly TextBlock _count = new() { FontSize = 12, Foreground = ThemeColors.Brush(ThemeColors.Muted), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _status = new() { FontSize = 12, Foreground = ThemeColors.Brush(ThemeColors.Muted), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    readonly TextBlock _updated = new() { FontSize = 12, Foreground = ThemeColors.Brush(ThemeColors.Muted), VerticalAlignment = VerticalAlignment.Center };
    readonly Button _cancel;
    readonly ComboBox _filter = new() { Width = 148, Height = 28 };
    readonly StackPanel _editor = new() { Visibility = Visibility.Collapsed, Spacing = 4 };
    readonly TextBox _groupName = new() { Height = 28, PlaceholderText = "Group name" };
    readonly TextBox _groupDescription = new() { Height = 28, PlaceholderText = "Description" };
    readonly ComboBox _archetypeProject = new() { Height = 28 };
    readonly ComboBox _archetype = new() { Height = 28 };
    readonly StackPanel _members = new() { Spacing = 2 };
    readonly TextBlock _groupError = new() { FontSize = 12, Foreground = ThemeColors.Brush(ThemeColors.Amber), TextWrapping = TextWrapping.Wrap };
    readonly TextBox _releaseName = new() { Height = 28, PlaceholderText = "Release set name" };
    readonly ComboBox _releases = new() { Height = 28 };
    readonly TextBlock _releaseStatus = new() { FontSize = 12, Foreground = ThemeColors.Brush(ThemeColors.Muted), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Replaced on every BindReleaseSets call and read by SendSkill to resolve the selected release
    /// set's projects.
    /// </summary>
    ReleaseSetList _releaseSets = new();
    /// <summary>
    /// Empty means the "No release set" entry is selected; DeleteRelease does nothing in that
    /// state.
    /// </summary>
    string _selectedReleaseId = "";
    /// <summary>
    /// Last group set given to BindGroups; its Scope result drives both row filtering in Paint and
    /// the member checkboxes.
    /// </summary>
    ProjectGroupSet _groupSet = new();
    /// <summary>
    /// Empty means "All Projects". The value is kept across rebuilds so BindGroups can restore the
    /// same group by id.
    /// </summary>
    string _selectedGroupId = "";
    readonly StackPanel _rows = new();
    readonly TextBlock _empty = new()
    {
        Text = "No projects in this workspace.",
        Foreground = ThemeColors.Brush(ThemeColors.Muted),
        Margin = new Thickness(12, 16, 12, 0),
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// A default instance, so that the BindGroups call at the end of the constructor can paint
    /// before any Bind has happened.
    /// </summary>
    EstateViewModel _model = new();
    /// <summary>
    /// Compared with each row's ProjectId in DataRow to decide which row is highlighted.
    /// </summary>
    string _activeProjectId = "";
    public event EventHandler<string>? ProjectActivated;
    public event EventHandler? RefreshRequested;
    public event EventHandler? CancelRequested;
    /// <summary>
    /// Action is one of "create", "rename", "set_members" or "delete", with the group's id, name,
    /// description and checked project ids as JSON.
    /// </summary>
    public event EventHandler<(string action, string dataJson)>? GroupCommand;
    public event EventHandler<(string action, string dataJson)>? ReleaseCommand;
    public event EventHandler<(string projectId, string archetypeId)>? ArchetypeAssignRequested;
    public event EventHandler<string>? InspectRequested;
    /// <summary>
    /// Raised for both preview (confirm false) and run (confirm true) with the same marker, so the
    /// handler can match a run to its preview.
    /// </summary>
    public event EventHandler<(string action, string scope, string groupId, string dataJson, string marker, bool confirm)>? CrossProjectRequested;

    public EstateView()
    {
        // Eight-column header bar. Column 2 holds the refresh status and is the only star column,
        // so it takes up the slack and pushes the controls to the right; the title stays in column
        // 0 by default.
        var grid = new Grid { ColumnSpacing = 8, Margin = new Thickness(12, 8, 12, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { Text = "Estate", FontSize = 14, Foreground = ThemeColors.Brush(ThemeColors.Text), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_count, 1); Grid.SetColumn(_status, 2); Grid.SetColumn(_groups, 3);
        // Index 1 is read by Paint as the needs-attention filter. Changing it only repaints from
        // the current model without asking for new data.
        _filter.Items.Add("All"); _filter.Items.Add("Needs Attention"); _filter.SelectedIndex = 0; _filter.SelectionChanged += (_, _) => Paint(); Grid.SetColumn(_filter, 4);
        // Besides toggling the editor, this rebuilds the member checkboxes so they show the
        // selected group's current members when the panel opens.
        var groupButton = Design.GhostButton(text: "Groups", action: () => { _editor.Visibility = _editor.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; FillMemberChecks(); }, height: 28);
        Grid.SetColumn(groupButton, 5);
        // Hidden until SetRefreshing(true) shows it alongside the status text.
        _cancel = Design.GhostButton(text: "Cancel", action: () => CancelRequested?.Invoke(this, EventArgs.Empty), height: 28);
        _cancel.Visibility = Visibility.Collapsed;
        Grid.SetColumn(_cancel, 6);
        var refresh = Design.PrimaryButton(text: "Refresh", action: () => RefreshRequested?.Invoke(this, EventArgs.Empty), height: 28);
        Grid.SetColumn(refresh, 7);
        grid.Children.Add(title); grid.Children.Add(_count); grid.Children.Add(_status); grid.Children.Add(_groups); grid.Children.Add(_filter); grid.Children.Add(groupButton); grid.Children.Add(_cancel); grid.Children.Add(refresh);

        _editor.Margin = new Thickness(12, 0, 12, 8);
        _editor.Children.Add(Design.Caption(text: "Shared metadata. Paths and Git stay on this machine."));
        _editor.Children.Add(_groupName); _editor.Children.Add(_groupDescription); _editor.Children.Add(_members); _editor.Children.Add(_groupError);
        var groupActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        groupActions.Children.Add(Design.GhostButton(text: "Create", action: () => SendGroup(action: "create"), height: 28));
        groupActions.Children.Add(Design.GhostButton(text: "Rename", action: () => SendGroup(action: "rename"), height: 28));
        groupActions.Children.Add(Design.GhostButton(text: "Save members", action: () => SendGroup(action: "set_members"), height: 28));
        groupActions.Children.Add(Design.GhostButton(text: "Delete group", action: () => SendGroup(action: "delete"), height: 28));
        _editor.Children.Add(groupActions);
        _editor.Children.Add(_archetypeProject); _editor.Children.Add(_archetype);
        _editor.Children.Add(Design.GhostButton(text: "Assign archetype", action: AssignArchetype, height: 28));
        _editor.Children.Add(Design.GhostButton(text: "Inspect project", action: InspectProject, height: 28));
        // Each Tag is the action name sent by SendSkill. Tags ending in "-release-set" take their
        // projects from the selected release set instead of the checkboxes.
        _skill.Items.Add(new ComboBoxItem { Content = "Git status", Tag = "git-status-all" });
        _skill.Items.Add(new ComboBoxItem { Content = "Test", Tag = "test-selected-projects" });
        _skill.Items.Add(new ComboBoxItem { Content = "Build", Tag = "build-selected-projects" });
        _skill.Items.Add(new ComboBoxItem { Content = "Dependency check", Tag = "dependency-check-selected" });
        _skill.Items.Add(new ComboBoxItem { Content = "Runtime check", Tag = "runtime-check-selected" });
        _skill.Items.Add(new ComboBoxItem { Content = "Release git status", Tag = "git-status-release-set" });
        _skill.Items.Add(new ComboBoxItem { Content = "Release build", Tag = "build-release-set" });
        _skill.Items.Add(new ComboBoxItem { Content = "Release test", Tag = "test-release-set" });
        _skill.SelectedIndex = 0;
        // Scope tag sent with the skill; release-set skills ignore this and always send
        // "selected".
        _skillScope.Items.Add(new ComboBoxItem { Content = "Selected projects", Tag = "selected" });
        _skillScope.Items.Add(new ComboBoxItem { Content = "This group", Tag = "group" });
        _skillScope.Items.Add(new ComboBoxItem { Content = "Workspace", Tag = "workspace" });
        _skillScope.SelectedIndex = 0;
        _editor.Children.Add(_skill);
        _editor.Children.Add(_skillScope);
        _editor.Children.Add(_skillMembers);
        var skillActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        skillActions.Children.Add(Design.GhostButton(text: "Preview skill", action: () => SendSkill(confirmed: false), height: 28));
        skillActions.Children.Add(Design.GhostButton(text: "Run skill", action: () => SendSkill(confirmed: true), height: 28));
        _editor.Children.Add(skillActions);
        _editor.Children.Add(_releaseName);
        _editor.Children.Add(_releases);
        var releaseActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        releaseActions.Children.Add(Design.GhostButton(text: "Create release set", action: CreateRelease, height: 28));
        releaseActions.Children.Add(Design.GhostButton(text: "Delete release set", action: DeleteRelease, height: 28));
        _editor.Children.Add(releaseActions);
        _editor.Children.Add(_releaseStatus);

        var body = new StackPanel();
        body.Children.Add(HeaderRow());
        body.Children.Add(_rows);
        body.Children.Add(_empty);
        var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // Rows are the header bar, the editor panel, the updated-at line, and the scrolling table,
        // which fills the remaining height.
        var root = new Grid { Background = ThemeColors.Brush(ThemeColors.Surface) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(grid);
        Grid.SetRow(_editor, 1); root.Children.Add(_editor);
        Grid.SetRow(_updated, 2);
        _updated.Margin = new Thickness(12, 0, 12, 4);
        root.Children.Add(_updated);
        Grid.SetRow(scroll, 3); root.Children.Add(scroll);
        Content = root;
        // Fills the group combo with just "All Projects", attaches OnGroupChanged and paints the
        // empty-state message before any data arrives.
        BindGroups(groups: new ProjectGroupSet());
    }

    /// <summary>
    /// The group error line also serves as the general notice area, for example for attention
    /// details clicked in a row.
    /// </summary>
    public void SetNotice(string text) => _groupError.Text = text ?? "";
    public void SetRefreshing(bool refreshing)
    {
        // The status text and the Cancel button are shown and hidden together, so Cancel is only
        // reachable while a refresh is in progress.
        _status.Text = refreshing ? "Refreshing…" : "";
        _status.Visibility = refreshing ? Visibility.Visible : Visibility.Collapsed;
        _cancel.Visibility = refreshing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces the model and rebuilds the archetype project list and the skill checkboxes before
    /// painting, so all of them reflect the same rows. The group member checkboxes are not rebuilt
    /// here.
    /// </summary>
    public void Bind(EstateViewModel model, string activeProjectId)
    {
        _model = model;
        _activeProjectId = activeProjectId ?? "";
        _count.Text = model.HeaderCount;
        // An empty Updated value leaves the line blank instead of showing a bare "Updated ".
        _updated.Text = model.Updated.Length == 0 ? "" : "Updated " + model.Updated;
        FillArchetypeProjects();
        FillSkillMembers();
        Paint();
    }

    /// <summary>
    /// Rebuilds the archetype list and keeps the previous choice by id. For example, with "b"
    /// selected and new choices a, b, c, index 1 is reselected; if "b" is gone, index 0 is used. An
    /// empty list leaves nothing selected, so AssignArchetype then sends an empty archetype id.
    /// </summary>
    public void BindArchetypes(System.Collections.Generic.IReadOnlyList<ArchetypeChoice> choices)
    {
        var current = (_archetype.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _archetype.Items.Clear();
        var selected = 0;
        for (var index = 0; index < choices.Count; index++)
        {
            _archetype.Items.Add(new ComboBoxItem { Content = choices[index].Name, Tag = choices[index].Id });
            if (choices[index].Id == current) selected = index;
        }
        if (_archetype.Items.Count > 0) _archetype.SelectedIndex = selected;
    }

    /// <summary>
    /// Rebuilds one checkbox per model row while keeping ticks by project id. Projects that
    /// disappeared lose their ticks, and new projects start unticked.
    /// </summary>
    void FillSkillMembers()
    {
        var checkedIds = new System.Collections.Generic.List<string>();
        foreach (var child in _skillMembers.Children)
            if (child is CheckBox check && check.IsChecked == true && check.Tag as string is { } id) checkedIds.Add(id);
        _skillMembers.Children.Clear();
        foreach (var row in _model.Rows)
            _skillMembers.Children.Add(new CheckBox { Content = row.DisplayName, Tag = row.ProjectId, IsChecked = checkedIds.Contains(row.ProjectId) });
    }
    /// <summary>
    /// Same keep-by-id rebuild as BindArchetypes, using model rows. It falls back to the first
    /// project when the previous one is gone.
    /// </summary>
    void FillArchetypeProjects()
    {
        var current = (_archetypeProject.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _archetypeProject.Items.Clear();
        var selected = 0;
        for (var index = 0; index < _model.Rows.Count; index++)
        {
            var row = _model.Rows[index];
            _archetypeProject.Items.Add(new ComboBoxItem { Content = row.DisplayName, Tag = row.ProjectId });
            if (row.ProjectId == current) selected = index;
        }
        if (_archetypeProject.Items.Count > 0) _archetypeProject.SelectedIndex = selected;
    }

    /// <summary>
    /// A project is required, but the archetype may be empty when no choices were bound.
    /// </summary>
    void AssignArchetype()
    {
        var project = (_archetypeProject.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var archetype = (_archetype.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        if (project.Length == 0) { _groupError.Text = "Select a project"; return; }
        ArchetypeAssignRequested?.Invoke(this, (project, archetype));
    }

    /// <summary>
    /// Uses the same project picker as archetype assignment.
    /// </summary>
    void InspectProject()
    {
        var project = (_archetypeProject.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        if (project.Length == 0) { _groupError.Text = "Select a project"; return; }
        InspectRequested?.Invoke(this, project);
    }

    public void MarkSkillPreview(string key) => _markedSkillPreview = key ?? "";

    /// <summary>
    /// Builds the project list, JSON payload and marker for a skill. For example,
    /// "build-selected-projects" with scope "selected", no group and ticked ids a and b gives data
    /// {"projectIds":["a","b"]} and marker
    /// build-selected-projects|selected||{"projectIds":["a","b"]}. Changing the skill, scope, group
    /// or ticks changes the marker, so a run needs a new preview.
    /// </summary>
    void SendSkill(bool confirmed)
    {
        var action = (_skill.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var scope = (_skillScope.SelectedItem as ComboBoxItem)?.Tag as string ?? "selected";
        var ids = new System.Collections.Generic.List<string>();
        // Release-set skills use the selected set's project ids and force the scope to "selected".
        // With no set selected, the id list is empty.
        if (action.EndsWith("-release-set", StringComparison.Ordinal))
        {
            var selected = _releaseSets.Sets.FirstOrDefault(set => set.Id == _selectedReleaseId);
            if (selected is not null) ids.AddRange(selected.ProjectIds);
            scope = "selected";
        }
        else
        {
            foreach (var child in _skillMembers.Children)
                if (child is CheckBox check && check.IsChecked == true && check.Tag as string is { Length: > 0 } id) ids.Add(id);
        }
        var quoted = new System.Collections.Generic.List<string>();
        // Backslashes are escaped before quotes; in the other order, the backslashes added for
        // quotes would be doubled again.
        foreach (var id in ids) quoted.Add("\"" + id.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        var data = "{\"projectIds\":[" + string.Join(",", quoted) + "]}";
        var marker = action + "|" + scope + "|" + _selectedGroupId + "|" + data;
        // Only confirmed runs are checked. A preview always goes out, and its marker is what
        // MarkSkillPreview is expected to be given.
        if (confirmed && _markedSkillPreview != marker) { _groupError.Text = "Preview the project list first"; return; }
        CrossProjectRequested?.Invoke(this, (action, scope, _selectedGroupId, data, marker, confirmed));
    }

    public string SelectedReleaseId => _selectedReleaseId;

    /// <summary>
    /// Rebuilds the release-set combo with a leading "No release set" entry (empty tag) and
    /// restores the previous selection by id, or index 0 if it is gone. An error is only shown when
    /// the list is not Ok and actually carries a message.
    /// </summary>
    public void BindReleaseSets(ReleaseSetList sets, string readinessText)
    {
        _releaseSets = sets ?? new ReleaseSetList();
        if (!_releaseSets.Ok && _releaseSets.Error.Length > 0) _groupError.Text = _releaseSets.Error;
        var selectedId = _selectedReleaseId;
        _releases.Items.Clear();
        _releases.Items.Add(new ComboBoxItem { Content = "No release set", Tag = "" });
        foreach (var set in _releaseSets.Sets)
            _releases.Items.Add(new ComboBoxItem { Content = set.Name, Tag = set.Id });
        var selected = 0;
        for (var index = 0; index < _releases.Items.Count; index++)
            if ((_releases.Items[index] as ComboBoxItem)?.Tag as string == selectedId) selected = index;
        _releases.SelectedIndex = selected;
        // Read back from the combo so the field matches what is shown, including the fallback to
        // the empty entry.
        _selectedReleaseId = (_releases.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // Removing before adding keeps exactly one handler attached, however many times this
        // method is called.
        _releases.SelectionChanged -= OnReleaseChanged;
        _releases.SelectionChanged += OnReleaseChanged;
        _releaseStatus.Text = readinessText ?? "";
    }

    void OnReleaseChanged(object sender, SelectionChangedEventArgs e)
        => _selectedReleaseId = (_releases.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// The set is built from every project in the model, not from the visible rows or ticked boxes.
    /// Empty ids are skipped and duplicates removed, and the required checks are always git, build
    /// and test. An empty name is still sent.
    /// </summary>
    void CreateRelease()
    {
        var name = _releaseName.Text ?? "";
        var unique = new System.Collections.Generic.List<string>();
        foreach (var row in _model.Rows)
            if (row.ProjectId.Length > 0 && !unique.Contains(row.ProjectId)) unique.Add(row.ProjectId);
        var ids = new System.Collections.Generic.List<string>();
        foreach (var id in unique) ids.Add("\"" + id.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        // The name gets the same backslash-then-quote escaping as the ids.
        var data = "{\"name\":\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"projectIds\":[" + string.Join(",", ids) + "],\"requiredChecks\":[\"git\",\"build\",\"test\"]}";
        ReleaseCommand?.Invoke(this, ("create", data));
    }

    void DeleteRelease()
    {
        if (_selectedReleaseId.Length == 0) return;
        ReleaseCommand?.Invoke(this, ("delete", "{\"id\":\"" + _selectedReleaseId + "\"}"));
    }

    /// <summary>
    /// Rebuilds the group combo and restores the selected group by id, falling back to "All
    /// Projects". The group error line is cleared whenever the set is Ok, which also removes any
    /// other notice shown there.
    /// </summary>
    public void BindGroups(ProjectGroupSet groups)
    {
        _groupSet = groups ?? new ProjectGroupSet();
        _groupError.Text = _groupSet.Ok ? "" : _groupSet.Error;
        var selectedId = _selectedGroupId;
        // Detached while the items are cleared and reselected, so the rebuild does not fire
        // OnGroupChanged halfway through; it is reattached once the selection is settled.
        _groups.SelectionChanged -= OnGroupChanged;
        _groups.Items.Clear();
        _groups.Items.Add(new ComboBoxItem { Content = "All Projects", Tag = "" });
        foreach (var group in _groupSet.Groups)
            _groups.Items.Add(new ComboBoxItem { Content = group.Name, Tag = group.Id });
        var selected = 0;
        for (var index = 0; index < _groups.Items.Count; index++)
            if ((_groups.Items[index] as ComboBoxItem)?.Tag as string == selectedId) selected = index;
        _groups.SelectedIndex = selected;
        _selectedGroupId = (_groups.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // Publishes the selected group to a static shared with other code, so it is updated here
        // as well as on every combo change.
        MemorySearchScope.SelectedGroupId = _selectedGroupId;
        _groups.SelectionChanged += OnGroupChanged;
        var selectedGroup = _groupSet.Groups.FirstOrDefault(group => group.Id == _selectedGroupId);
        // Name and description are only overwritten when a real group is selected. Choosing "All
        // Projects" keeps the typed text, so Create can use it.
        if (selectedGroup is not null) { _groupName.Text = selectedGroup.Name; _groupDescription.Text = selectedGroup.Description; }
        FillMemberChecks();
        Paint();
    }
    /// <summary>
    /// Same follow-up steps as the end of BindGroups, for a user-driven selection change.
    /// </summary>
    void OnGroupChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedGroupId = (_groups.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        MemorySearchScope.SelectedGroupId = _selectedGroupId;
        var group = _groupSet.Groups.FirstOrDefault(group => group.Id == _selectedGroupId);
        if (group is not null) { _groupName.Text = group.Name; _groupDescription.Text = group.Description; }
        FillMemberChecks();
        Paint();
    }

    /// <summary>
    /// Redraws the table from the model using the filter and the selected group's scope. The empty
    /// message depends on the case: no projects at all gives the workspace message; a selected
    /// group with the All filter gives the group message; every other empty result reports that
    /// nothing needs attention.
    /// </summary>
    void Paint()
    {
        var filter = _filter.SelectedIndex == 1 ? EstateListFilter.NeedsAttention : EstateListFilter.All;
        var rows = _model.Visible(filter, scopeProjectIds: _groupSet.Scope(groupId: _selectedGroupId));
        _rows.Children.Clear();
        _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Text = _model.Rows.Count == 0
            ? "No projects in this workspace."
            : _selectedGroupId.Length > 0 && filter == EstateListFilter.All
                ? "No projects in this group."
                : "No projects need attention.";
        foreach (var row in rows)
            _rows.Children.Add(DataRow(row));
    }

    /// <summary>
    /// Lists every model row, not just the visible ones, and ticks those whose id is in the
    /// selected group's scope. A null scope leaves every box unticked.
    /// </summary>
    void FillMemberChecks()
    {
        var members = _groupSet.Scope(groupId: _selectedGroupId);
        _members.Children.Clear();
        foreach (var row in _model.Rows)
            _members.Children.Add(new CheckBox
            {
                Content = row.DisplayName,
                Tag = row.ProjectId,
                IsChecked = members is not null && members.Any(id => id == row.ProjectId),
                Foreground = ThemeColors.Brush(ThemeColors.Text),
            });
    }
    /// <summary>
    /// Only "create" may run without a selected group; it then sends an empty id. Unlike the skill
    /// and release payloads, this JSON is produced by the serializer, so escaping is handled there.
    /// </summary>
    void SendGroup(string action)
    {
        if (action != "create" && _selectedGroupId.Length == 0) { _groupError.Text = "Select a group"; return; }
        var ids = new System.Collections.Generic.List<string>();
        foreach (var child in _members.Children)
            if (child is CheckBox check && check.IsChecked == true && check.Tag is string id && id.Length > 0) ids.Add(id);
        var data = System.Text.Json.JsonSerializer.Serialize(
            new
            {
                id = _selectedGroupId,
                name = _groupName.Text ?? "",
                description = _groupDescription.Text ?? "",
                projectIds = ids,
            });
        GroupCommand?.Invoke(this, (action, data));
    }
    /// <summary>
    /// Shared by the header and every data row so the columns line up. Five fixed widths are
    /// followed by a star column for Attention.
    /// </summary>
    static Grid Columns()
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }
    static Grid HeaderRow()
    {
        var grid = Columns();
        grid.Height = 28;
        grid.Padding = new Thickness(12, 0, 12, 0);
        // The order must match the values array in DataRow.
        var labels = new[] { "Project", "Git", "Build", "Memory", "Environment", "Attention" };
        for (var index = 0; index < labels.Length; index++)
        {
            var cell = Cell(labels[index], ThemeColors.Muted);
            Grid.SetColumn(cell, index);
            grid.Children.Add(cell);
        }
        return grid;
    }
    /// <summary>
    /// Builds one table row. The project cell may get a muted second line from archetype and
    /// maintenance. For example, Archetype "svc", Maintenance "ok" and an empty observed time give
    /// "svc · ok".
    /// </summary>
    Border DataRow(EstateRow row)
    {
        var grid = Columns();
        grid.Padding = new Thickness(8, 0, 12, 0);
        var values = new[] { row.DisplayName, row.Git, row.Build, row.Memory, row.Environment, row.Attention };
        var maintenance = row.MaintenanceObservedAt.Length == 0 ? row.Maintenance : row.Maintenance + " · " + row.MaintenanceObservedAt;
        var secondLine = row.Archetype.Length == 0 ? maintenance : row.Archetype + " · " + maintenance;
        // NaN lets a two-line row size to its content. A single-line row is fixed at 32, and
        // MinHeight keeps two-line rows at least as tall.
        grid.Height = secondLine.Length > 0 ? double.NaN : 32;
        grid.MinHeight = 32;
        for (var index = 0; index < values.Length; index++)
        {
            if (index == 0 && secondLine.Length > 0)
            {
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(Cell(row.DisplayName, ThemeColors.Text));
                var detail = Cell(secondLine, ThemeColors.Muted);
                detail.FontSize = 11;
                stack.Children.Add(detail);
                Grid.SetColumn(stack, 0);
                grid.Children.Add(stack);
                continue;
            }
            var cell = Cell(values[index], index == 0 ? ThemeColors.Text : ThemeColors.Secondary);
            // Clicking an attention cell with details shows them as a notice. Marking the event
            // handled stops it from reaching the border's handler, so the click does not also
            // activate the project.
            if (index == 5 && row.AttentionDetail.Length > 0)
                cell.PointerPressed += (_, args) => { SetNotice(EstateActionReviewText.Notice(row.AttentionDetail)); args.Handled = true; };
            Grid.SetColumn(cell, index);
            grid.Children.Add(cell);
        }
        // The active project is marked by a background and a 2-pixel amber left edge; other rows
        // keep the same edge width but transparent, so text does not shift.
        var selected = row.ProjectId == _activeProjectId;
        var border = new Border
        {
            Child = grid,
            Background = ThemeColors.Brush(selected ? ThemeColors.Elevated : ThemeColors.Transparent),
            BorderBrush = ThemeColors.Brush(selected ? ThemeColors.Amber : ThemeColors.Transparent),
            BorderThickness = new Thickness(2, 0, 0, 0),
            Tag = row.ProjectId,
        };
        // Only a left-button press activates the project; other buttons are ignored.
        border.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(relativeTo: border).Properties.IsLeftButtonPressed) ProjectActivated?.Invoke(this, row.ProjectId);
        };
        return border;
    }
    /// <summary>
    /// Cells are single-line and trimmed with an ellipsis so long values stay inside their
    /// fixed-width columns.
    /// </summary>
    static TextBlock Cell(string text, Color color) => new()
    {
        Text = text, FontSize = 12, Foreground = ThemeColors.Brush(color), VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
}
