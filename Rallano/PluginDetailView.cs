/*
 * Builds the plugin detail page as a tree of WinUI elements from a PluginDetailModel. Apart from
 * clipboard copies, every button and menu item hands its work to a member of
 * PluginDetailCallbacks. Build stacks the sections top to bottom, and each section helper reads
 * the model and returns newly created controls. The view keeps no state between calls, so
 * reflecting a changed model means calling Build again. Shared helpers (Section, KeyValueRow,
 * JoinNonEmpty, None, LocalInfo) give headers, label rows and blank values the same treatment in
 * every section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Rallano;

/// <summary>
/// Every method here creates new elements; click lambdas close over the model and callbacks objects
/// passed to Build, so they read those objects when clicked.
/// </summary>
internal static class PluginDetailView {
    /// <summary>
    /// showLogs only affects the diagnostics section: true lists log lines inline, false offers a
    /// View Logs button instead. Sections keep a fixed order, and Diagnostics can return null, in
    /// which case the page simply has one child fewer.
    /// </summary>
    public static FrameworkElement Build(PluginDetailModel model, PluginDetailCallbacks callbacks, bool showLogs) {
        var page = new StackPanel { Spacing = 16, MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Stretch };
        var back = Design.GhostButton("Back", callbacks.Back, 28);
        // Gives screen readers a fuller name than the visible "Back" caption.
        AutomationProperties.SetName(back, "Back to plugins");
        back.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(back);
        page.Children.Add(Hero(model, callbacks));
        page.Children.Add(Connections(model, callbacks));
        page.Children.Add(Capabilities(model));
        page.Children.Add(Permissions(model));
        page.Children.Add(Security(model, callbacks));
        var diagnostics = Diagnostics(model, callbacks, showLogs);
        if (diagnostics != null) page.Children.Add(diagnostics);
        page.Children.Add(Advanced(model, callbacks));
        return page;
    }

    /// <summary>
    /// The fixed 44x44 icon sits in the Auto column and the title stack in the star column, so a
    /// long plugin name wraps instead of pushing the icon aside.
    /// </summary>
    private static FrameworkElement Hero(PluginDetailModel model, PluginDetailCallbacks callbacks) {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new Border {
            Width = 44,
            Height = 44,
            CornerRadius = Design.Radius,
            Background = ThemeColors.Brush(ThemeColors.Elevated),
            Child = new FontIcon {
                Glyph = "\uECAA",
                FontFamily = Design.IconFont,
                FontSize = 22,
                Foreground = ThemeColors.Brush(ThemeColors.Secondary)
            }
        });
        var titleStack = new StackPanel { Spacing = 2 };
        titleStack.Children.Add(new TextBlock { Text = model.Name, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text), TextWrapping = TextWrapping.Wrap });
        // Blank parts are dropped, so a missing VerificationLabel leaves just the publisher with
        // no dangling separator.
        titleStack.Children.Add(Design.Caption(JoinNonEmpty(" · ", model.Publisher, model.VerificationLabel)));
        Grid.SetColumn(titleStack, 1);
        grid.Children.Add(titleStack);

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(grid);
        if (!string.IsNullOrWhiteSpace(model.Description)) stack.Children.Add(Design.Body(model.Description));
        stack.Children.Add(MetadataLine(model));
        stack.Children.Add(StatusPanel(model));
        // The pattern both skips a null result and binds the button; when present it is
        // right-aligned under the status panel.
        if (HeroAction(model, callbacks) is { } hero) {
            hero.HorizontalAlignment = HorizontalAlignment.Right;
            stack.Children.Add(hero);
        }
        // The security event is shown as a non-closable warning below the action, and only when
        // the text is not blank.
        if (!string.IsNullOrWhiteSpace(model.SecurityEvent)) stack.Children.Add(LocalInfo(model.SecurityEvent, InfoBarSeverity.Warning));
        return Design.Card(stack, new Thickness(24));
    }

    /// <summary>
    /// Builds one caption line from install state, version, compatibility and API, with blank parts
    /// removed.
    /// </summary>
    private static FrameworkElement MetadataLine(PluginDetailModel model) {
        // Example: Version "" gives "Version unavailable", and Version "2.1" gives "Version 2.1".
        var version = string.IsNullOrWhiteSpace(model.Version) ? "Version unavailable" : $"Version {model.Version}";
        // Example: installed, no version, compatible, blank Api gives "Installed  ·  Version
        // unavailable  ·  Compatible", because the empty Api string is filtered out.
        return Design.Caption(JoinNonEmpty("  ·  ",
            model.Installed ? "Installed" : "Not installed",
            version,
            model.Compatible ? "Compatible" : "Compatibility issue",
            string.IsNullOrWhiteSpace(model.Api) ? "" : "Plugin API " + model.Api));
    }

    private static FrameworkElement StatusPanel(PluginDetailModel model) {
        // Each state maps to a label, a one-line summary and a theme colour; any value not listed
        // falls to the default arm and is shown as Ready.
        var (state, summary, color) = model.OperationalState switch {
            PluginOperationalState.Ready => ("Ready", "This plugin is ready to use.", ThemeColors.Ok),
            PluginOperationalState.NeedsSetup => ("Needs Setup", "Connect an account to activate this plugin.", ThemeColors.Attention),
            PluginOperationalState.Degraded => ("Degraded", "A connection or plugin health check needs attention.", ThemeColors.Attention),
            PluginOperationalState.Disabled => ("Disabled", "This plugin and its capabilities are disabled.", ThemeColors.Paused),
            PluginOperationalState.UpdateAvailable => ("Ready · Update Available", "The plugin is ready. A newer version is available.", ThemeColors.Ok),
            PluginOperationalState.Error => ("Error", "The plugin could not load or report a healthy state.", ThemeColors.Danger),
            _ => ("Ready", "This plugin is ready to use.", ThemeColors.Ok)
        };
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only Ready gets the first glyph; every other state, UpdateAvailable included, gets the
        // second, while the colour still comes from the tuple above.
        grid.Children.Add(new FontIcon {
            Glyph = model.OperationalState == PluginOperationalState.Ready ? "\uE73E" : "\uE7BA",
            FontFamily = Design.IconFont,
            Foreground = ThemeColors.Brush(color),
            FontSize = 16
        });
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = state, FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text) });
        text.Children.Add(Design.Caption(summary));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // Screen readers hear label and summary together, e.g. "Disabled. This plugin and its
        // capabilities are disabled."
        AutomationProperties.SetName(grid, state + ". " + summary);
        return grid;
    }

    /// <summary>
    /// Returns null when no action fits. NeedsSetup with no connection types and Degraded with no
    /// connections both give null, as do Ready and unknown states. Fix Connection always targets
    /// the first connection in the list.
    /// </summary>
    private static Button? HeroAction(PluginDetailModel model, PluginDetailCallbacks callbacks) => model.OperationalState switch {
        PluginOperationalState.NeedsSetup when model.ConnectionTypes.Count > 0 => Primary("Add Connection", callbacks.AddConnection),
        PluginOperationalState.Degraded when model.Connections.Count > 0 => Primary("Fix Connection", () => callbacks.RepairConnection(model.Connections[0].Id)),
        PluginOperationalState.Disabled => Primary("Enable Plugin", () => callbacks.RunAction("Enable")),
        PluginOperationalState.UpdateAvailable => Primary("Update Plugin", () => callbacks.RunAction("Update")),
        PluginOperationalState.Error => Primary("Repair Plugin", () => callbacks.RunAction("Repair")),
        _ => null
    };

    /// <summary>
    /// With no connections it shows an empty-state card; otherwise one card per connection. In both
    /// cases the add button appears only if the model lists connection types to create.
    /// </summary>
    private static FrameworkElement Connections(PluginDetailModel model, PluginDetailCallbacks callbacks) {
        var section = Section("Connections");
        if (model.Connections.Count == 0) {
            var none = new StackPanel { Spacing = 8 };
            none.Children.Add(new TextBlock { Text = "No accounts connected", FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text) });
            none.Children.Add(Design.Caption("Connecting an account enables this plugin's capabilities."));
            if (model.ConnectionTypes.Count > 0) {
                var add = Design.PrimaryButton("Add Connection", callbacks.AddConnection, 28);
                add.HorizontalAlignment = HorizontalAlignment.Left;
                // The automation name includes the plugin name so the button is distinguishable
                // from other Add buttons read aloud.
                AutomationProperties.SetName(add, "Add connection for " + model.Name);
                none.Children.Add(add);
            }
            section.Children.Add(Design.Card(none));
        } else {
            foreach (var connection in model.Connections) section.Children.Add(ConnectionCard(connection, callbacks));
            if (model.ConnectionTypes.Count > 0) {
                var addAnother = Design.GhostButton("Add another connection", callbacks.AddConnection, 28);
                addAnother.HorizontalAlignment = HorizontalAlignment.Left;
                section.Children.Add(addAnother);
            }
        }
        return section;
    }

    /// <summary>
    /// Card for one connection: name, readable state, environment and capability count, optional
    /// health, credential lines, an optional inline field form and an action row.
    /// </summary>
    private static FrameworkElement ConnectionCard(PluginConnectionModel connection, PluginDetailCallbacks callbacks) {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = connection.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(Design.Body(StateLabel(connection.State)));
        // Example: blank Environment and CapabilityCount 3 gives just "3 capabilities".
        stack.Children.Add(Design.Caption(JoinNonEmpty(" · ",
            string.IsNullOrWhiteSpace(connection.Environment) ? "" : "Environment: " + connection.Environment,
            connection.CapabilityCount + " capabilities")));
        // Health is green only when the state is ready or connected (any case); every other state
        // shows the health text as a warning.
        if (!string.IsNullOrWhiteSpace(connection.Health)) stack.Children.Add(LocalInfo(connection.Health, IsConnectionReady(connection.State) ? InfoBarSeverity.Success : InfoBarSeverity.Warning));
        foreach (var credential in connection.Credentials) stack.Children.Add(Design.Caption(JoinNonEmpty(" · ", credential.Reference, credential.Label)));
        // The inline form appears only while the connection is marked Open and has fields to fill.
        if (connection.Open && connection.Fields.Count > 0) {
            // Boxes are keyed by field Id; if two fields share an Id, both boxes are shown but
            // only the later one is read by Test.
            var fieldBoxes = new Dictionary<string, TextBox>();
            foreach (var field in connection.Fields) {
                var box = Design.Field(field.Label + (field.Required ? " (required)" : ""));
                // Secret fields get " reference" appended to their spoken name, matching the
                // credential references listed above.
                AutomationProperties.SetName(box, field.Label + (field.Secret ? " reference" : ""));
                fieldBoxes[field.Id] = box;
                stack.Children.Add(box);
            }
            var form = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Field values are read at click time, not at build time, and a null Text becomes "",
            // so TestConnection always receives one entry per distinct field Id.
            form.Children.Add(Design.GhostButton("Test", () => callbacks.TestConnection(connection, fieldBoxes.ToDictionary(item => item.Key, item => item.Value.Text ?? "")), 28));
            // Apply passes only the connection Id; the field values typed here are sent only
            // through Test.
            form.Children.Add(Design.PrimaryButton("Apply", () => callbacks.ApplyConnection(connection.Id), 28));
            stack.Children.Add(form);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(Design.GhostButton("Manage", () => callbacks.ConfigureConnection(connection.Id), 28));
        // The button's own click action does nothing; its attached flyout supplies the menu of
        // connection actions.
        var overflow = Design.IconButton("more", "", "More connection actions for " + connection.Name, () => { });
        var flyout = new MenuFlyout();
        flyout.Items.Add(MenuItem("Test / repair", () => callbacks.RepairConnection(connection.Id)));
        flyout.Items.Add(MenuItem("Disable", () => callbacks.DisableConnection(connection.Id)));
        flyout.Items.Add(new MenuFlyoutSeparator());
        // Disconnect also passes the display name, unlike the other menu items, which send only
        // the Id.
        flyout.Items.Add(MenuItem("Disconnect", () => callbacks.RemoveConnection(connection.Id, connection.Name)));
        overflow.Flyout = flyout;
        actions.Children.Add(overflow);
        stack.Children.Add(actions);
        return Design.Card(stack);
    }

    /// <summary>
    /// One collapsed expander card per capability group, under a header showing the model's total
    /// capability count.
    /// </summary>
    private static FrameworkElement Capabilities(PluginDetailModel model) {
        var section = Section("Capabilities", model.CapabilityCount + " available");
        // The note is shown only when the plugin can have connections but has none yet.
        if (model.ConnectionTypes.Count > 0 && model.Connections.Count == 0) section.Children.Add(Design.Caption("All capabilities require an active connection."));
        foreach (var group in model.CapabilityGroups) {
            var stack = new StackPanel();
            foreach (var capability in group.Capabilities) {
                // A divider is added before every row except the first, so dividers appear only
                // between rows.
                if (stack.Children.Count > 0) stack.Children.Add(Design.Divider(new Thickness(0)));
                stack.Children.Add(CapabilityRow(capability));
            }
            var expander = new Expander {
                Header = GroupHeader(group.Name, group.Capabilities.Count),
                Content = stack,
                IsExpanded = false,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The spoken name always says "capabilities", while the visible header switches to the
            // singular for one.
            AutomationProperties.SetName(expander, group.Name + ", " + group.Capabilities.Count + " capabilities");
            section.Children.Add(Design.Card(expander, new Thickness(8, 0, 8, 8)));
        }
        return section;
    }

    /// <summary>
    /// Title and Id on the left, with risk and state right-aligned in an Auto column.
    /// </summary>
    private static FrameworkElement CapabilityRow(PluginCapabilityModel capability) {
        var grid = new Grid { Padding = new Thickness(8), ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = capability.Title, Foreground = ThemeColors.Brush(ThemeColors.Text), TextWrapping = TextWrapping.Wrap });
        text.Children.Add(Design.Caption(capability.Id));
        grid.Children.Add(text);
        // Example: Risk "external-side-effect" and State "enabled" give "External Write ·
        // enabled".
        var state = Design.Caption(JoinNonEmpty(" · ", RiskLabel(capability.Risk), capability.State));
        state.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(state, 1);
        grid.Children.Add(state);
        // The spoken name uses the raw Risk value, not the RiskLabel text shown on screen.
        AutomationProperties.SetName(grid, capability.Title + ", " + capability.Risk + ", " + capability.State);
        return grid;
    }

    /// <summary>
    /// An empty Permissions list still renders the header with an empty card.
    /// </summary>
    private static FrameworkElement Permissions(PluginDetailModel model) {
        var section = Section("Permissions");
        var stack = new StackPanel();
        foreach (var permission in model.Permissions) {
            if (stack.Children.Count > 0) stack.Children.Add(Design.Divider(new Thickness(0)));
            // Blank values show as "None" through the string overload of KeyValueRow.
            stack.Children.Add(KeyValueRow(permission.Label, permission.Value));
        }
        section.Children.Add(Design.Card(stack, new Thickness(16, 8, 16, 8)));
        return section;
    }

    /// <summary>
    /// Shows the three broker policy counts from model.Policy and a link that hands off to
    /// OpenSecurity.
    /// </summary>
    private static FrameworkElement Security(PluginDetailModel model, PluginDetailCallbacks callbacks) {
        var section = Section("Rallano Security");
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Design.Caption("Broker policy is evaluated separately from the plugin's declared permissions."));
        stack.Children.Add(Design.Body($"{model.Policy.Allowed} Allowed     {model.Policy.Approval} Ask     {model.Policy.Blocked} Blocked"));
        var link = Design.GhostButton("Open Rallano Security", callbacks.OpenSecurity, 28);
        link.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(link, "Open Rallano Security for " + model.Name);
        stack.Children.Add(link);
        section.Children.Add(Design.Card(stack));
        return section;
    }

    private static FrameworkElement? Diagnostics(PluginDetailModel model, PluginDetailCallbacks callbacks, bool showLogs) {
        // Returns null only when diagnostics text, logs, jobs and runtime are all empty; any one
        // of them makes the whole section render.
        if (string.IsNullOrWhiteSpace(model.Diagnostics) && model.Logs.Count == 0 && model.Jobs.Count == 0 && string.IsNullOrWhiteSpace(model.Health.Runtime)) return null;
        var section = Section("Diagnostics");
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(KeyValueRow("Plugin runtime", string.IsNullOrWhiteSpace(model.Health.Runtime) ? "Unknown" : model.Health.Runtime));
        // Example: 2 ready and 1 other gives "2 ready · 1 other".
        stack.Children.Add(KeyValueRow("Connections", $"{model.Health.ConnectionsReady} ready · {model.Health.ConnectionsOther} other"));
        if (!string.IsNullOrWhiteSpace(model.Health.RuntimeMessage)) stack.Children.Add(LocalInfo(model.Health.RuntimeMessage, InfoBarSeverity.Warning));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Copies model.Diagnostics even if it is blank; Copy turns null into an empty clipboard
        // text.
        actions.Children.Add(Design.GhostButton("Copy Diagnostics", () => Copy(model.Diagnostics), 28));
        // View Logs is offered only when logs exist and are not already displayed inline.
        if (!showLogs && model.Logs.Count > 0) actions.Children.Add(Design.GhostButton("View Logs", callbacks.ShowLogs, 28));
        stack.Children.Add(actions);
        if (showLogs) foreach (var entry in model.Logs) stack.Children.Add(Design.MonoValue(entry));
        if (model.Jobs.Count > 0) {
            stack.Children.Add(new TextBlock { Text = "Recent Jobs", FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text) });
            // Each job line joins time, capability and result with two spaces, skipping blank
            // parts.
            foreach (var job in model.Jobs) stack.Children.Add(Design.Caption(JoinNonEmpty("  ", job.When, job.Capability, job.Result)));
        }
        section.Children.Add(Design.Card(stack));
        return section;
    }

    /// <summary>
    /// Collapsed expander holding metadata rows, optional notices, management buttons, rollback and
    /// danger actions.
    /// </summary>
    private static FrameworkElement Advanced(PluginDetailModel model, PluginDetailCallbacks callbacks) {
        var stack = new StackPanel { Spacing = 8 };
        // None is applied here and again inside KeyValueRow; the second call has no further effect
        // on an already non-blank value.
        stack.Children.Add(KeyValueRow("Source", None(model.SourceLabel)));
        stack.Children.Add(CopyValueRow("Plugin ID", model.Id));
        stack.Children.Add(KeyValueRow("Installed version", None(model.Version)));
        stack.Children.Add(KeyValueRow("Latest version", None(model.Latest)));
        stack.Children.Add(KeyValueRow("Requires Rallano", None(model.MinimumRallano)));
        // Example: blank Api and Channel "beta" gives "None · beta", while both blank gives
        // "None".
        stack.Children.Add(KeyValueRow("Plugin API", JoinNonEmpty(" · ", None(model.Api), model.Channel)));
        if (model.Surfaces.Count > 0) stack.Children.Add(KeyValueRow("Contributes to", string.Join(", ", model.Surfaces)));
        if (!string.IsNullOrWhiteSpace(model.SupportUrl)) stack.Children.Add(CopyValueRow("Homepage", model.SupportUrl));
        if (!string.IsNullOrWhiteSpace(model.LocalPath)) stack.Children.Add(CopyValueRow("Install path", model.LocalPath));
        stack.Children.Add(SignatureRow(model.Signature));
        if (!string.IsNullOrWhiteSpace(model.ManagedBy)) stack.Children.Add(KeyValueRow("Managed by", model.ManagedBy));
        // Review entries are joined with spaces after a lead-in naming the plugin and its Latest
        // version.
        if (model.Review.Count > 0) stack.Children.Add(LocalInfo(model.Name + " " + model.Latest + " requests new access. " + string.Join(" ", model.Review), InfoBarSeverity.Warning));
        if (!string.IsNullOrWhiteSpace(model.Changelog)) stack.Children.Add(KeyValueRow("Changelog", model.Changelog));
        if (!string.IsNullOrWhiteSpace(model.Diagnostics)) {
            stack.Children.Add(new Expander { Header = "Raw diagnostics", Content = Design.MonoValue(model.Diagnostics), IsExpanded = false });
        }
        // Blank actions and the Primary action are removed first; Primary is appended at the end
        // only in the Ready state. Example: Actions ["Update","Disable",""], Primary "Update":
        // Ready gives [Disable, Update], any other state gives [Disable].
        var managementActions = model.Actions.Where(action => !string.IsNullOrWhiteSpace(action) && action != model.Primary).ToArray();
        if (!string.IsNullOrWhiteSpace(model.Primary) && model.OperationalState == PluginOperationalState.Ready)
            managementActions = managementActions.Append(model.Primary).ToArray();
        if (managementActions.Length > 0) {
            stack.Children.Add(new TextBlock { Text = "Plugin management", FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text) });
            foreach (var action in managementActions) {
                // Each foreach iteration gets its own action variable, so every button sends its
                // own label to RunAction.
                var button = Design.GhostButton(action, () => callbacks.RunAction(action), 28);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                stack.Children.Add(button);
            }
        }
        // Rollback is shown for any installed plugin, whatever the state or actions list.
        if (model.Installed) {
            var rollback = Design.GhostButton("Rollback", () => callbacks.RunAction("Rollback"), 28);
            rollback.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(rollback);
        }
        // Danger actions are listed as given, with no filtering of blank entries.
        if (model.DangerActions.Count > 0) {
            stack.Children.Add(new TextBlock { Text = "Danger zone", FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Danger) });
            foreach (var action in model.DangerActions) {
                var button = Design.GhostButton(action, () => callbacks.RunAction(action), 28);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                stack.Children.Add(button);
            }
        }
        var expander = new Expander { Header = "Advanced", Content = stack, IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(expander, "Advanced plugin metadata");
        return Design.Card(expander, new Thickness(8, 0, 8, 8));
    }

    /// <summary>
    /// Blank signatures show as "Unknown". The value "unsigned", in any case, gets a warning line
    /// with a tooltip and help text; any other value is shown as is.
    /// </summary>
    private static FrameworkElement SignatureRow(string? signature) {
        var value = string.IsNullOrWhiteSpace(signature) ? "Unknown" : signature;
        if (!value.Equals("unsigned", StringComparison.OrdinalIgnoreCase)) return KeyValueRow("Package signature", value);
        var text = new TextBlock {
            Text = "⚠  Unsigned package",
            Foreground = ThemeColors.Brush(ThemeColors.Secondary),
            TextWrapping = TextWrapping.Wrap
        };
        ToolTipService.SetToolTip(text, "This plugin package does not contain a verified publisher signature.");
        AutomationProperties.SetHelpText(text, "This plugin package does not contain a verified publisher signature.");
        return KeyValueRow("Package signature", text);
    }

    /// <summary>
    /// Returns the StackPanel so callers can append cards below the header; the summary column is
    /// filled only for a non-blank summary.
    /// </summary>
    private static StackPanel Section(string title, string? summary = null) {
        var stack = new StackPanel { Spacing = 8 };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text) });
        if (!string.IsNullOrWhiteSpace(summary)) {
            var text = Design.Caption(summary);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
        }
        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Title on the left, count on the right, with the count in the singular for exactly one.
    /// </summary>
    private static FrameworkElement GroupHeader(string title, int count) {
        var grid = new Grid { MinHeight = 42 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeColors.Brush(ThemeColors.Text),
            VerticalAlignment = VerticalAlignment.Center
        });
        var summary = Design.Caption(count + (count == 1 ? " capability" : " capabilities"));
        summary.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(summary, 1);
        grid.Children.Add(summary);
        return grid;
    }

    /// <summary>
    /// The string overload wraps the value in Body text and turns a blank value into "None"; the
    /// element overload places any control in the value column.
    /// </summary>
    private static FrameworkElement KeyValueRow(string label, string value) => KeyValueRow(label, Design.Body(None(value)));
    private static FrameworkElement KeyValueRow(string label, FrameworkElement value) {
        var grid = new Grid { Padding = new Thickness(0, 8, 0, 8), ColumnSpacing = 12 };
        // The fixed 132-unit label column keeps values lined up across rows in the same section.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Design.Caption(label));
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>
    /// The display shows "None" for a blank value, but the copy button copies the raw value.
    /// </summary>
    private static FrameworkElement CopyValueRow(string label, string value) {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Design.MonoValue(None(value)));
        var button = Design.IconButton("copy", "", "Copy " + label, () => Copy(value));
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return KeyValueRow(label, grid);
    }

    /// <summary>
    /// Non-closable and already open, so the message stays visible for as long as the element
    /// exists.
    /// </summary>
    private static InfoBar LocalInfo(string message, InfoBarSeverity severity) => new() {
        Message = message,
        Severity = severity,
        IsOpen = true,
        IsClosable = false
    };

    /// <summary>
    /// Adapts a parameterless Action to the Click event, ignoring sender and event arguments.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, Action action) {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Hero actions use height 32, while other buttons on this page use 28; the automation name
    /// repeats the label.
    /// </summary>
    private static Button Primary(string label, Action action) {
        var button = Design.PrimaryButton(label, action, 32);
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Uppercases only the first character and turns hyphens into spaces, e.g. "needs-auth" becomes
    /// "Needs auth"; blank gives "Unknown".
    /// </summary>
    private static string StateLabel(string state) => string.IsNullOrWhiteSpace(state)
        ? "Unknown"
        : char.ToUpperInvariant(state[0]) + state[1..].Replace('-', ' ');

    /// <summary>
    /// Only "ready" and "connected", compared without regard to case, count as ready.
    /// </summary>
    private static bool IsConnectionReady(string state) => state.Equals("ready", StringComparison.OrdinalIgnoreCase)
        || state.Equals("connected", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Substring replacements applied in order, ignoring case; text that matches none passes
    /// through unchanged, e.g. "read-write" becomes "Read-Write".
    /// </summary>
    private static string RiskLabel(string risk) => risk
        .Replace("external-side-effect", "External Write", StringComparison.OrdinalIgnoreCase)
        .Replace("write", "Write", StringComparison.OrdinalIgnoreCase)
        .Replace("read", "Read", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty or whitespace-only values display as "None".
    /// </summary>
    private static string None(string? value) => string.IsNullOrWhiteSpace(value) ? "None" : value;
    /// <summary>
    /// Skips null and whitespace-only parts before joining, e.g. ("X", "", null) gives "X".
    /// </summary>
    private static string JoinNonEmpty(string separator, params string[] values) => string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Places the text on the system clipboard through a DataPackage, with null copied as empty
    /// text.
    /// </summary>
    private static void Copy(string value) { var data = new DataPackage(); data.SetText(value ?? ""); Clipboard.SetContent(data); }
}
