/*
 * Immutable data shapes for a plugin detail page: plugin identity and version data, connections
 * with their fields and credentials, capabilities in named groups, permissions, policy counts,
 * health, logs, jobs and action names, plus a bundle of handlers the page calls on user actions.
 * Every property is init-only, so a model is filled once by an object initializer. Strings default
 * to empty, lists to empty and nested objects to new instances, so readers can skip null checks
 * unless null is set explicitly.
 */
using System;
using System.Collections.Generic;

namespace Rallano;

internal sealed record PluginConnectionTypeModel(string Id, string Title);

internal sealed record PluginCredentialModel(string Reference, string Label);

internal sealed record PluginConnectionFieldModel(string Id, string Label, bool Secret, bool Required);

internal sealed record PluginCapabilityModel(string Id, string Title, string Group, string Risk, string State);

/// <summary>
/// The detail model's CapabilityCount is the sum of these list lengths across all groups.
/// </summary>
internal sealed record PluginCapabilityGroupModel(string Name, IReadOnlyList<PluginCapabilityModel> Capabilities);

internal sealed record PluginPermissionModel(string Label, string Value);

internal sealed record PluginJobModel(string When, string Capability, string Result);

/// <summary>
/// Counts of capabilities per policy outcome; all three default to zero.
/// </summary>
internal sealed class PluginPolicyModel
{
    public int Allowed { get; init; }
    public int Approval { get; init; }
    public int Blocked { get; init; }
}

internal sealed class PluginHealthModel
{
    public string Runtime { get; init; } = "";
    public string RuntimeMessage { get; init; } = "";
    public int ConnectionsReady { get; init; }
    public int ConnectionsOther { get; init; }
}

/// <summary>
/// All eleven handlers are required, so an initializer that leaves any of them unset does not
/// compile.
/// </summary>
internal sealed class PluginDetailCallbacks
{
    public required Action Back { get; init; }
    public required Action AddConnection { get; init; }
    public required Action<string> RunAction { get; init; }
    public required Action<string> ConfigureConnection { get; init; }
    public required Action<string> RepairConnection { get; init; }
    public required Action<string> DisableConnection { get; init; }
    /// <summary>
    /// The only handler taking two strings; the rest take one string id or nothing.
    /// </summary>
    public required Action<string, string> RemoveConnection { get; init; }
    /// <summary>
    /// Receives the whole connection model rather than an id, with a string-keyed map of string
    /// values.
    /// </summary>
    public required Action<PluginConnectionModel, IReadOnlyDictionary<string, string>> TestConnection { get; init; }
    public required Action<string> ApplyConnection { get; init; }
    public required Action OpenSecurity { get; init; }
    public required Action ShowLogs { get; init; }
}

/// <summary>
/// Ready is the first member and so the default, so a detail model built without OperationalState
/// reads as Ready.
/// </summary>
internal enum PluginOperationalState { Ready, NeedsSetup, Degraded, Disabled, UpdateAvailable, Error }

/// <summary>
/// Carries its own CapabilityCount, set independently of the grouped capabilities on the detail
/// model.
/// </summary>
internal sealed class PluginConnectionModel
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string State { get; init; } = "";
    public string Health { get; init; } = "";
    public string Environment { get; init; } = "";
    public int CapabilityCount { get; init; }
    public IReadOnlyList<PluginCredentialModel> Credentials { get; init; } = [];
    /// <summary>
    /// True while the connection's setup form is shown.
    /// </summary>
    public bool Open { get; init; }
    public IReadOnlyList<PluginConnectionFieldModel> Fields { get; init; } = [];
}

internal sealed class PluginDetailModel
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string VerificationLabel { get; init; } = "";
    public string Description { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string Version { get; init; } = "";
    public string Latest { get; init; } = "";
    public string MinimumRallano { get; init; } = "";
    public string Api { get; init; } = "";
    public string Channel { get; init; } = "";
    public bool Installed { get; init; }
    public bool Compatible { get; init; }
    public PluginOperationalState OperationalState { get; init; }
    public string SecurityEvent { get; init; } = "";
    public IReadOnlyList<PluginConnectionTypeModel> ConnectionTypes { get; init; } = [];
    public IReadOnlyList<PluginConnectionModel> Connections { get; init; } = [];
    public IReadOnlyList<PluginCapabilityGroupModel> CapabilityGroups { get; init; } = [];
    /// <summary>
    /// Computed on every read rather than stored. For example, groups holding 3 and 2 capabilities
    /// give 5, and an empty group list gives 0.
    /// </summary>
    public int CapabilityCount => CapabilityGroups.Sum(group => group.Capabilities.Count);
    public IReadOnlyList<PluginPermissionModel> Permissions { get; init; } = [];
    /// <summary>
    /// Defaults to a fresh instance, so an unset Policy reads as zero allowed, zero approval and
    /// zero blocked.
    /// </summary>
    public PluginPolicyModel Policy { get; init; } = new();
    /// <summary>
    /// Defaults to a fresh instance with empty runtime strings and zero connection counts.
    /// </summary>
    public PluginHealthModel Health { get; init; } = new();
    public string Diagnostics { get; init; } = "";
    public IReadOnlyList<string> Logs { get; init; } = [];
    public IReadOnlyList<PluginJobModel> Jobs { get; init; } = [];
    public IReadOnlyList<string> Surfaces { get; init; } = [];
    public string SupportUrl { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public string Signature { get; init; } = "";
    public string ManagedBy { get; init; } = "";
    /// <summary>
    /// Access the latest release requests beyond the installed one.
    /// </summary>
    public IReadOnlyList<string> Review { get; init; } = [];
    public string Changelog { get; init; } = "";
    /// <summary>
    /// The main management action; the page lists it with Actions only in the Ready state.
    /// </summary>
    public string Primary { get; init; } = "";
    /// <summary>
    /// Plain strings, likely passed on to the RunAction handler, which takes a string.
    /// </summary>
    public IReadOnlyList<string> Actions { get; init; } = [];
    public IReadOnlyList<string> DangerActions { get; init; } = [];
}
