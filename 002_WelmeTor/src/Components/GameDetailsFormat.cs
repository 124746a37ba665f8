/*
 * Two layouts for the Format parameter of GameDetails: fields or table.
 */
namespace WelmeTor.Components;

public enum GameDetailsFormat
{
    Fields,
    Table
}
