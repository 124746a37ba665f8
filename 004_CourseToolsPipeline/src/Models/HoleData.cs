namespace CourseTools.Pipeline.Models;
/// <summary>
/// Hole data built for on-screen tooltips.
/// </summary>
public sealed class HoleData
{
	/// <summary>
	/// The text containing the hole number.
	/// </summary>
	public required string Number { get; init; }
	/// <summary>
	/// The text containing the par.
	/// </summary>
	public required string Par { get; init; }
	/// <summary>
	/// The X and Z co-ordinates of the longest tee.
	/// </summary>
	public (float X, float Z)? LongestTee { get; init; }
	/// <summary>
	/// The position of each tee: X co-ordinate, Z co-ordinate.
	/// </summary>
	public Dictionary<string, (float X, float Z)> Tees { get; init; } = [];
	/// <summary>
	/// The distance of each tee.
	/// </summary>
	public Dictionary<string, float> TeeDistances { get; init; } = [];
	/// <summary>
	/// A list of fairway aiming points: X, Z.
	/// </summary>
	public List<(float X, float Z)> AimPoints { get; init; } = [];
	/// <summary>
	/// The position of each hole location: X co-ordinate, Z co-ordinate.
	/// </summary>
	public Dictionary<string, (float X, float Z)> Pins { get; init; } = [];
}
