namespace VelleTia.Contracts.Messages.Common;

/// <summary>What a step writes: an output by id, of an <see cref="Outputs.OutputKinds"/> kind, under a name.</summary>
public sealed record ExtractOutput(long OutputId, string Kind, string Name);
