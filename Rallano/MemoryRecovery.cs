/*
 * Chooses the title, explanation, button label and action to show when Memory is unavailable,
 * based on a ProjectSurfaceModel. ForSurface first checks for a missing project, then maps the
 * exact MemoryReason code to fixed copy. Only for unknown or absent reasons does it fall back to
 * FromStatus, which maps the ServiceLabel text instead. ForLocalFallback is a separate two-way
 * choice between reauthentication and remote-unavailable copy, and both paths build their results
 * through Info.
 */
namespace Rallano;

using System;

/// <summary>
/// Defaults describe a generic offline state with a retry action; they apply only to instances
/// constructed directly, since Info sets every property.
/// </summary>
internal sealed class MemoryRecoveryInfo
{
    public string Title { get; init; } = "Memory is offline";

    public string Explanation { get; init; } =
        "Rallano Memory is not available right now.";

    public string ActionLabel { get; init; } = "Try again";

    public MemoryRecoveryAction Action { get; init; } = MemoryRecoveryAction.Retry;
}

internal static class MemoryRecovery
{
    /// <summary>
    /// Recovery copy for the local fallback adapter. Credential failures read
    /// as Rallano-account reauthentication; other remote service failures get
    /// the remote-unavailable copy.
    /// </summary>
    public static MemoryRecoveryInfo ForLocalFallback(
        ProjectSurfaceModel surface,
        bool teamAuthenticationRequired = false)
    {
        // A team-mode or team-source project reads as reauthentication only when team
        // authentication is what failed; an unreachable service gets the remote-unavailable copy.
        var authenticationRequired =
            teamAuthenticationRequired
            && (surface.MemoryMode == "Team"
            || surface.MemorySource == "TeamWorkbench")
            || (surface.MemoryReason is "not_signed_in" or "org_unresolved" or "team_unavailable");

        // Because && binds tighter than ||, a not_signed_in, org_unresolved or team_unavailable
        // reason alone selects reauthentication, even when teamAuthenticationRequired is false.
        // The Team mode or TeamWorkbench test matters only when that flag is true. Example: flag
        // false with reason not_signed_in gives Reauthenticate.
        if (authenticationRequired)
        {
            return Info(
                "Rallano account authentication unavailable",
                "Remote Memory cannot authenticate your Rallano account right now. "
                    + "Local files and the local Memory index remain available for browsing and search.",
                "Reconnect Rallano Memory",
                MemoryRecoveryAction.Reauthenticate);
        }

        // Everything else gets Retry copy, including a Team project whose flag is false and whose
        // reason is not one of the three codes.
        return Info(
            "Remote Memory unavailable",
            "The remote Memory service cannot be reached right now. "
                + "Local files and the local Memory index remain available for browsing and search.",
            "Try remote again",
            MemoryRecoveryAction.Retry);
    }

    /// <summary>
    /// An inactive surface or the project_unresolved reason wins over every other reason, so an
    /// inactive project with not_signed_in still asks for workspace scope.
    /// </summary>
    public static MemoryRecoveryInfo ForSurface(ProjectSurfaceModel surface)
    {
        if (!surface.Active || surface.MemoryReason == "project_unresolved")
        {
            return Info(
                "No active project",
                "Select a project in Workspace Scope so Rallano knows which Memory to open.",
                "Manage Workspace Scope",
                MemoryRecoveryAction.ManageScope);
        }

        // Reason codes match exactly and case-sensitively, and a null or unrecognised reason goes
        // to FromStatus. Several reasons share an action; for example, org_unresolved and
        // team_unavailable both lead to RefreshAuthentication.
        return surface.MemoryReason switch
        {
            "not_signed_in" => Info(
                "Sign-in required",
                "Your Rallano account session expired or is not signed in. Sign in again to reconnect remote Memory.",
                "Sign in to Rallano",
                MemoryRecoveryAction.SignIn),
            "org_unresolved" => Info(
                "Account Memory unavailable",
                "Rallano could not resolve Memory for your current account session.",
                "Refresh authentication",
                MemoryRecoveryAction.RefreshAuthentication),
            "team_unavailable" => Info(
                "Remote Memory unavailable",
                "Your account’s Memory service is disabled or temporarily unavailable.",
                "Refresh authentication",
                MemoryRecoveryAction.RefreshAuthentication),
            "vault_locked" => Info(
                "Keyring locked",
                "Direct Memory needs a credential stored in your locked Rallano Keyring.",
                "Unlock Keyring",
                MemoryRecoveryAction.UnlockKeyring),
            "binding_missing" => Info(
                "Memory connection missing",
                "This project does not have a STRATA Memory credential binding.",
                "Configure Memory",
                MemoryRecoveryAction.ConfigureMemory),
            "not_configured" => Info(
                "Memory not configured",
                "Rallano Memory is not enabled or configured for this project.",
                "Configure Memory",
                MemoryRecoveryAction.ConfigureMemory),
            "provisioning" => Info(
                "Memory is provisioning",
                "Your account is still preparing remote Memory. It may take a few minutes.",
                "Check again",
                MemoryRecoveryAction.Retry),
            "service_unreachable" => Info(
                "Memory service unreachable",
                "Rallano could not reach " + SourceName(surface) + ". Check your connection and try again.",
                "Try again",
                MemoryRecoveryAction.Retry),
            "request_failed" => Info(
                "Memory request failed",
                "The last Memory request failed. Your local project data is unchanged.",
                "Try again",
                MemoryRecoveryAction.Retry),
            _ => FromStatus(surface),
        };
    }

    /// <summary>
    /// Repeats the vault_locked, not_configured and provisioning copy for surfaces that report
    /// status only through ServiceLabel. Any label not listed, including Connected, ends in the
    /// generic offline copy.
    /// </summary>
    private static MemoryRecoveryInfo FromStatus(ProjectSurfaceModel surface) =>
        surface.ServiceLabel switch
        {
            "Needs vault unlock" => Info(
                "Keyring locked",
                "Direct Memory needs a credential stored in your locked Rallano Keyring.",
                "Unlock Keyring",
                MemoryRecoveryAction.UnlockKeyring),
            "Not configured" => Info(
                "Memory not configured",
                "Rallano Memory is not enabled or configured for this project.",
                "Configure Memory",
                MemoryRecoveryAction.ConfigureMemory),
            "Provisioning" => Info(
                "Memory is provisioning",
                "Your account is still preparing remote Memory. It may take a few minutes.",
                "Check again",
                MemoryRecoveryAction.Retry),
            "Degraded" or "Error" => Info(
                "Memory needs attention",
                "Rallano reached Memory, but the latest request did not complete successfully.",
                "Try again",
                MemoryRecoveryAction.Retry),
            _ => Info(
                "Memory is offline",
                "Rallano Memory is currently unavailable for this project.",
                "Try again",
                MemoryRecoveryAction.Retry),
        };

    /// <summary>
    /// Used only by the service_unreachable explanation; an unknown or null source yields generic
    /// wording.
    /// </summary>
    private static string SourceName(ProjectSurfaceModel surface) =>
        surface.MemorySource switch
        {
            "TeamWorkbench" => "your account’s remote Memory service",
            "DirectStrata" => "the configured STRATA service",
            "LocalMemory" => "the local Memory service",
            _ => "the Memory service",
        };

    private static MemoryRecoveryInfo Info(
        string title,
        string explanation,
        string label,
        MemoryRecoveryAction action) =>
        new()
        {
            Title = title,
            Explanation = explanation,
            ActionLabel = label,
            Action = action,
        };
}

/// <summary>
/// Tells the caller which recovery step the action button should start; nothing here attaches
/// behaviour to the values.
/// </summary>
internal enum MemoryRecoveryAction
{
    Retry,
    Reauthenticate,
    ManageScope,
    SignIn,
    RefreshAuthentication,
    UnlockKeyring,
    ConfigureMemory,
}
