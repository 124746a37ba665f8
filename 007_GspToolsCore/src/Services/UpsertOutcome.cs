/*
 * Declares the three outcomes an upsert operation can report.
 */
namespace GspTools.Core.Services;

public enum UpsertOutcome
{
    Added,
    Updated,
    Unchanged,
}
