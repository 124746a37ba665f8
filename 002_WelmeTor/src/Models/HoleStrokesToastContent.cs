using System.Windows;
using WelmeTor.Services;

namespace WelmeTor.Models;

/// <summary>Structured content for the in-hole score-teaser toast — rendered
/// by <see cref="HoleStrokesToast"/> as the title, a per-player table of
/// (name · score), an optional league summary, and an optional notice.</summary>
public sealed record HoleStrokesToastContent(
    int HoleNumber,
    string LeagueLine,
    IReadOnlyList<HoleStrokesLine> Lines,
    string Notice);
