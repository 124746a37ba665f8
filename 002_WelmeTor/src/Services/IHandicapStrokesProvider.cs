/*
 * Exposes a Current RoundHandicapStrokes value and a parameterless Changed event.
 */
using WelmeTor.Models;

namespace WelmeTor.Services;

public interface IHandicapStrokesProvider
{
    RoundHandicapStrokes Current { get; }
    event EventHandler? Changed;
}
