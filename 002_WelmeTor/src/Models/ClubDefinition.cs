/*
 * Immutable record describing one club entry listed by ClubCatalog.
 */
using GspTools.Core.Models;

namespace WelmeTor.Models;

public sealed record ClubDefinition(
    string Key,
    string Label,
    string ShortLabel,
    ClubCategory Category,
    GSProClubIndex GsProClubIndex);
