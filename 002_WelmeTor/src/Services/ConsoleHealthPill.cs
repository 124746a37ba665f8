/*
 * Holds a piece of text and its ConsoleHealthLevel as one record, compared by value.
 */
namespace WelmeTor.Services;

public sealed record ConsoleHealthPill(string Text, ConsoleHealthLevel Level);
