using SelraVik.Core;

namespace WelmeTor.Services.Jallelia;

/// <summary>What the decision did, with an optional reason.</summary>
public sealed record JalleliaWindowDecision(string Status, JalleliaWindowValues Write,
    string? Reason = null);
