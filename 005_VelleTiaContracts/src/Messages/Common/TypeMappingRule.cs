namespace VelleTia.Contracts.Messages.Common;

/// <summary>One source-type → target-type rule.</summary>
public sealed record TypeMappingRule(string SourceType, string TargetType);
