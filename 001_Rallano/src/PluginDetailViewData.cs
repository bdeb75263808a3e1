using System;
using System.Collections.Generic;

namespace Rallano;

internal sealed record PluginConnectionTypeModel(string Id, string Title);

internal sealed record PluginCredentialModel(string Reference, string Label);

internal sealed record PluginConnectionFieldModel(string Id, string Label, bool Secret, bool Required);

internal sealed record PluginCapabilityModel(string Id, string Title, string Group, string Risk, string State);

internal sealed record PluginCapabilityGroupModel(string Name, IReadOnlyList<PluginCapabilityModel> Capabilities);

internal sealed record PluginPermissionModel(string Label, string Value);

internal sealed record PluginJobModel(string When, string Capability, string Result);

internal sealed class PluginPolicyModel
{
    public int Allowed { get; init; }
    public int Approval { get; init; }
    public int Blocked { get; init; }
}

internal sealed class PluginHealthModel
{
    /// <summary>
    /// Empty defaults keep these strings non-null when an initializer omits them.
    /// </summary>
    public string Runtime { get; init; } = "";
    public string RuntimeMessage { get; init; } = "";
    public int ConnectionsReady { get; init; }
    public int ConnectionsOther { get; init; }
}

internal sealed class PluginDetailCallbacks
{
    /// <summary>
    /// Every callback is required, so an initializer that leaves any of them out fails to compile;
    /// a screen built from this object never needs a null check before invoking one.
    /// </summary>
    public required Action Back { get; init; }
    public required Action AddConnection { get; init; }
    public required Action<string> RunAction { get; init; }
    public required Action<string> ConfigureConnection { get; init; }
    public required Action<string> RepairConnection { get; init; }
    public required Action<string> DisableConnection { get; init; }
    /// <summary>
    /// Unlike the other connection callbacks, this one takes two strings, so callers must supply
    /// both values in the order the handler expects.
    /// </summary>
    public required Action<string, string> RemoveConnection { get; init; }
    /// <summary>
    /// Testing receives the whole connection model plus a string map rather than an identifier
    /// alone.
    /// </summary>
    public required Action<PluginConnectionModel, IReadOnlyDictionary<string, string>> TestConnection { get; init; }
    public required Action<string> ApplyConnection { get; init; }
    public required Action OpenSecurity { get; init; }
    public required Action ShowLogs { get; init; }
}
