/*
 * Stores a track's size in metres, its start and finish points, and two point arrays for track and
 * world positions, all fixed at construction.
 */
using System.Windows;
namespace CircuitToolsV3.Implementations.Classes;

internal class TrackGeometry
{
	public Point TrackSizeMetres { get; }
	public Point StartPosition { get; }
	public Point FinishPosition { get; }
	public Point[] TrackPosition { get; }
	public Point[] WorldPosition { get; }

	/// <summary>
	/// Sets everything except FinishPosition. The public constructor chains here and then assigns
	/// the finish point.
	/// </summary>
	private TrackGeometry(
		Point trackSizeMetres,
		Point startPosition,
		Point[] trackPosition,
		Point[] worldPosition)
	{
		TrackSizeMetres = trackSizeMetres;
		StartPosition = startPosition;
		TrackPosition = trackPosition;
		WorldPosition = worldPosition;
	}

	public TrackGeometry(
		Point trackSizeMetres,
		Point startPosition,
		Point finishPosition,
		Point[] trackPosition,
		Point[] worldPosition) : this(
			trackSizeMetres,
			startPosition,
			trackPosition,
			worldPosition)
	{
		FinishPosition = finishPosition;
	}
}
