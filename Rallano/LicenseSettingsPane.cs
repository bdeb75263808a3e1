/*
 * Shows the license state reported by NativeCore and offers buttons that send license actions back
 * to it. Refresh reads the license JSON on a worker thread, rebuilds every child of _body from it
 * and clears the status line. BeginSignIn, RefreshTeam and Run each call a NativeCore action and
 * then Refresh, so the view follows whatever state the native side now holds. BeginSignIn and Run
 * return at once while _busy is set; RefreshTeam checks the flag first but sets it only after
 * confirming a team account. An hourly timer, started on Loaded and stopped on Unloaded, drives
 * silent team refreshes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace Rallano;

/// <summary>
/// Settings → Rallano Account — trial/license UI.
/// </summary>
internal sealed class LicenseSettingsPane : StackPanel
{
    /// <summary>
    /// Overridden by the RALLANO_ACCOUNT_BASE_URL environment variable (see AccountBaseUrl).
    /// </summary>
    private const string DefaultAccountBaseUrl = "https://license-portal.example";
    /// <summary>
    /// True while a native license action is in flight; BeginSignIn, RefreshTeam and Run skip their
    /// work while it is set and clear it in their finally blocks.
    /// </summary>
    private bool _busy;
    private readonly TextBlock _status = Design.Caption("");
    private readonly StackPanel _body = new() { Spacing = 12 };
    /// <summary>
    /// Limits the extra silent team refresh to the first Loaded event, even if the pane is unloaded
    /// and loaded again.
    /// </summary>
    private bool _startupRefreshAttempted;
    /// <summary>
    /// Ticks hourly while the pane is loaded; each tick runs a silent RefreshTeam, which returns
    /// early for accounts whose state does not start with "TEAM_".
    /// </summary>
    private readonly DispatcherTimer _teamRefreshTimer = new() { Interval = TimeSpan.FromHours(1) };

    /// <summary>Base URL for signup / app links (staging or production).</summary>
    private static string AccountBaseUrl()
    {
        return (Environment.GetEnvironmentVariable("RALLANO_ACCOUNT_BASE_URL") ?? DefaultAccountBaseUrl)
            .TrimEnd('/');
    }

    public LicenseSettingsPane()
    {
        Spacing = 12;
        Children.Add(_status);
        Children.Add(_body);
        _teamRefreshTimer.Tick += async (_, _) => await RefreshTeam(silent: true);
        // Every load restarts the timer and rebuilds the view, but the immediate team refresh
        // happens only once per pane instance.
        Loaded += async (_, _) =>
        {
            _teamRefreshTimer.Start();
            await Refresh();
            if (!_startupRefreshAttempted)
            {
                _startupRefreshAttempted = true;
                await RefreshTeam(silent: true);
            }
        };
        Unloaded += (_, _) => _teamRefreshTimer.Stop();
    }

    private async Task Refresh()
    {
        try
        {
            // A null result is parsed as an empty object, so every field falls back to its
            // default: state "Community" and account state "SOLO_COMMUNITY".
            var json = await Task.Run(NativeCore.LicenseJson);
            var obj = JsonNode.Parse(json ?? "{}")?.AsObject() ?? new JsonObject();
            // Cleared before rebuilding so repeated refreshes do not stack controls; _status sits
            // outside _body and keeps its text.
            _body.Children.Clear();
            var state = obj["state"]?.GetValue<string>() ?? "Community";
            var accountState = obj["account_state"]?.GetValue<string>() ?? "SOLO_COMMUNITY";
            // Team buttons and labels follow the account_state prefix, while the badge and the
            // sign-in lock follow state, so the two are read independently.
            var teamAccount = accountState.StartsWith("TEAM_", StringComparison.Ordinal);
            var signingLocked = state is "Team" or "TeamOfflineGrace";
            // Prefers organization_name and falls back to organization.
            var organization = obj["organization_name"]?.GetValue<string>() ?? obj["organization"]?.GetValue<string>();
            var badge = state switch
            {
                "Team" or "TeamOfflineGrace" => "RALLANO TEAM",
                "Professional" or "ProfessionalGrace" => "RALLANO PROFESSIONAL",
                "Evaluation" => "RALLANO PROFESSIONAL EVALUATION",
                "Expired" => "RALLANO LICENSE EXPIRED",
                "Revoked" => "RALLANO LICENSE DEACTIVATED",
                "Invalid" => "RALLANO LICENSE INVALID",
                _ => "RALLANO COMMUNITY",
            };
            _body.Children.Add(Design.PaneTitle(badge));
            _body.Children.Add(Design.Caption(obj["message"]?.GetValue<string>() ?? ""));
            // A team account with organization "Example Org" shows "Example Org License", one with
            // no organization shows "Team License", and any other account shows its raw state,
            // e.g. "SOLO_COMMUNITY".
            var planLabel = teamAccount
                ? (string.IsNullOrEmpty(organization) ? "Team License" : $"{organization} License")
                : accountState;
            _body.Children.Add(Design.Caption($"Account state  {planLabel}"));
            if (!string.IsNullOrEmpty(organization))
                _body.Children.Add(Design.Caption($"Organization  {organization}"));
            if (!string.IsNullOrEmpty(obj["licensed_to"]?.GetValue<string>()))
                _body.Children.Add(Design.Caption($"Licensed to  {obj["licensed_to"]!.GetValue<string>()}"));
            if (!string.IsNullOrEmpty(obj["user_id"]?.GetValue<string>()))
                _body.Children.Add(Design.Caption($"User  {obj["user_id"]!.GetValue<string>()}"));
            if (!string.IsNullOrEmpty(obj["expires_at"]?.GetValue<string>()))
                _body.Children.Add(Design.Caption($"Valid through  {obj["expires_at"]!.GetValue<string>()}"));
            // Shown only when the value is present and above zero; zero or missing grace days add
            // no line.
            if (obj["grace_days_remaining"]?.GetValue<int>() is { } grace && grace > 0)
                _body.Children.Add(Design.Caption($"Grace remaining  {grace} days"));
            // Always added; a missing short id leaves just the ellipsis.
            _body.Children.Add(Design.Caption($"Installation  …{obj["installation_id_short"]?.GetValue<string>()}"));
            var assignment = obj["policy_assignment"]?.AsObject();
            var policyId = assignment?["policy_id"]?.GetValue<string>();
            // A missing or zero version drops the suffix: policy "p1" at version 3 reads "Policy
            // p1 v3", at version 0 "Policy  p1".
            var policyVersion = assignment?["version"]?.GetValue<int>() ?? 0;
            if (!string.IsNullOrEmpty(policyId))
                _body.Children.Add(Design.Caption($"Policy  {policyId}{(policyVersion > 0 ? $" v{policyVersion}" : "")}"));
            else if (teamAccount)
                _body.Children.Add(Design.Caption("Policy  Not assigned yet"));
            _body.Children.Add(Design.Caption(
                teamAccount ? "Rallano Team Memory  Enabled" : "Rallano Team Memory  Requires Rallano Team"));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var signIn = Design.PrimaryButton("Sign in with Rallano", () => _ = BeginSignIn());
            // Sign-in is disabled in the Team and TeamOfflineGrace states.
            signIn.IsEnabled = !signingLocked;
            actions.Children.Add(signIn);
            // The button callbacks discard the returned tasks, so outcomes reach the user only
            // through _status.
            actions.Children.Add(Design.GhostButton("Sign Out", () => _ = Run("sign_out", "")));
            if (teamAccount)
            {
                actions.Children.Add(Design.GhostButton("Manage Account", () =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = $"{AccountBaseUrl()}/app/account",
                            UseShellExecute = true,
                        });
                    }
                    catch (Exception ex)
                    {
                        _status.Text = ex.Message;
                    }
                }));
                actions.Children.Add(Design.GhostButton("Refresh Team", () => _ = RefreshTeam(silent: false)));
                actions.Children.Add(Design.GhostButton("Return to Solo", () => _ = Run("return_to_solo", "")));
            }
            // Every state the badge names other than Community gets a way back, which sends the
            // "clear" action.
            if (state is "Professional" or "ProfessionalGrace" or "Evaluation" or "Expired" or "Revoked" or "Invalid"
                or "Team" or "TeamOfflineGrace")
                actions.Children.Add(Design.GhostButton("Continue as Community", () => _ = Run("clear", "")));
            actions.Children.Add(Design.GhostButton("Copy Diagnostics", () => _ = CopyDiagnostics()));
            _body.Children.Add(actions);
            _body.Children.Add(Design.Caption("Rallano Team license is separate from ChatGPT / Cursor sign-in shown in the status bar."));

            var paste = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 96,
                PlaceholderText = "Signed entitlement JSON (local fixture / OAuth completion)",
            };
            var pasteRow = new StackPanel { Spacing = 8 };
            pasteRow.Children.Add(Design.Caption("Advanced: paste a signed Team entitlement or token JSON (local fixture / recovery)."));
            pasteRow.Children.Add(paste);
            pasteRow.Children.Add(
                Design.PrimaryButton("Complete sign-in / load entitlement", () => _ =
                    Run("complete_signin", paste.Text ?? "")));
            // Expanded by default only in the Community state.
            _body.Children.Add(new Expander
            {
                Header = "Developer fixture / auth completion",
                Content = pasteRow,
                IsExpanded = state == "Community",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });
            // A successful rebuild clears the status, which is why callers set their result
            // message after awaiting Refresh.
            _status.Text = "";
        }
        catch (Exception ex)
        {
            // _body was already cleared, so a failure after that point leaves a partly built view
            // above this message.
            _status.Text = ex.Message;
        }
    }

    private async Task BeginSignIn()
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            _status.Text = "Waiting for browser sign-in…";
            var payload = "";
            // payload receives the native output; on failure an empty or whitespace payload is
            // reported as a cancel, otherwise it is shown as the error.
            var ok = await Task.Run(() =>
                NativeCore.LicenseAction("begin_signin", "{}", "", out payload));
            if (!ok)
            {
                _status.Text = string.IsNullOrWhiteSpace(payload)
                    ? "Login canceled."
                    : payload;
                return;
            }
            _status.Text = "Signed in.";
            await Refresh();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task CopyDiagnostics()
    {
        try
        {
            var payload = "";
            var ok = await Task.Run(() =>
                NativeCore.LicenseAction("diagnostics", "{}", "", out payload));
            // On failure the native text is kept but prefixed, so the clipboard always receives
            // something.
            var text = ok ? payload : "diagnostics failed: " + payload;
            var pkg = new DataPackage();
            pkg.SetText(text ?? "");
            Clipboard.SetContent(pkg);
            _status.Text = "Diagnostics copied (no secrets).";
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    private async Task RefreshTeam(bool silent)
    {
        if (_busy)
            return;
        // The account check happens before _busy is set, so non-team accounts return without
        // changing the flag or the status line.
        var json = await Task.Run(NativeCore.LicenseJson);
        var accountState = JsonNode.Parse(json ?? "{}")?["account_state"]?.GetValue<string>() ?? "";
        if (!accountState.StartsWith("TEAM_", StringComparison.Ordinal))
            return;
        _busy = true;
        try
        {
            if (!silent)
                _status.Text = "Refreshing Team entitlement, Policy, and Rallano Memory…";
            var error = "";
            var ok = await Task.Run(() => NativeCore.LicenseAction("refresh", "{}", "", out error));
            // Refresh runs before the message because it clears _status; a failed silent refresh
            // still shows the error with a "Using cached Team state" prefix, while a successful
            // silent one leaves the status empty.
            await Refresh();
            if (!ok)
                _status.Text = silent
                    ? "Using cached Team state · " + error
                    : error;
            else if (!silent)
                _status.Text = "Team state refreshed.";
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task Run(string action, string value)
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            var error = "";
            // The value carries the pasted text for "complete_signin" and is empty for the other
            // actions.
            var ok = await Task.Run(() => NativeCore.LicenseAction(action, "{}", value, out error));
            // The pane is redrawn even after a failed action so it reflects whatever state the
            // native side now holds. Refresh runs before the result message because a successful
            // Refresh clears _status.
            await Refresh();
            if (!ok)
                _status.Text = error;
            else
            {
                // Only sign_out and return_to_solo get a success message; other successful actions
                // leave the status that Refresh cleared.
                if (action == "sign_out")
                    _status.Text = "Signed out.";
                else if (action == "return_to_solo")
                    _status.Text = "Returned to Solo / Community.";
            }
        }
        finally
        {
            _busy = false;
        }
    }
}
