/*
 * The result of StructuralSiblingClassifier.Classify. Real is also returned for rows with no
 * player index, since they can't be checked against earlier rows.
 */
namespace GspTools.Host;

/// <summary>
/// The structural read of a shot row: one non-real class — <b>Sibling</b>, a member of a
/// shot-duplicating pair.
/// </summary>
public enum SiblingKind
{
    Real,     // an ordinary shot row — the overwhelming case
    Sibling,  // member of a shot-duplicating pair (not a record, not a wire error), or a
              // computer-played no-op putt; supplementary insights (critic, repeated-miss)
              // read it as a consolidation artifact.
}
