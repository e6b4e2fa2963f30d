/*
 * Tracks a level-tool session and draws its overlay. Harmony hooks on the placement tool's Begin
 * and End start and clear the session, which begins only when the builder's template maps to a
 * level shape. LevelPlacement holds the tool, and TryRead supplies the footprint that the other
 * two classes read each frame. LevelSettings steps a height offset and a blend band by wheel
 * notches and keeps a cached readout. LevelOverlay redraws the target outline, posts and blend
 * band only when an input changes, and at most once per 0.1 s. Clear ends all three parts
 * together, so nothing stays shown after End or a failed Begin.
 */
using System;
using System.Collections.Generic;
using AskaShared;
using AskaShared.Game;
using AskaTotalTerrain.Core;
using HarmonyLib;
using BepInEx;
using SSSGame;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AskaTotalTerrain;

/// <summary>
/// Tracks the level tool's session from its begin to its end.
/// </summary>
internal static class LevelPlacement
{
	private const string Tag = "[TotalTerrain][level]";

	/// <summary>
	/// Non-null only between an AfterBegin that found a level shape and the next Clear; Active
	/// reads it, and every Tick returns early while it is null.
	/// </summary>
	private static DynamicDimensionsPlacementTool _tool;
	/// <summary>
	/// The placement and its first point are taken on the first TryRead that finds a placement, not
	/// at Begin, and are dropped again by Clear.
	/// </summary>
	private static DynamicDimensionsPlacement _placement;
	private static PointPlacement _firstPoint;

	internal static bool Active
	{
		get { return _tool != null; }
	}

	/// <summary>
	/// Begin gets a prefix and a postfix, End only a postfix; Hook looks the handlers up by name,
	/// so renaming a handler means changing its string here.
	/// </summary>
	internal static void Patch(Harmony harmony)
	{
		harmony.Patch(
			AccessTools.DeclaredMethod(typeof(DynamicDimensionsPlacementTool), "Begin", new System.Type[] { typeof(StructurePreviewData) }),
			Hook("BeforeBegin"), Hook("AfterBegin"), null);
		harmony.Patch(
			AccessTools.DeclaredMethod(typeof(DynamicDimensionsPlacementTool), "End", System.Type.EmptyTypes),
			null, Hook("AfterEnd"), null);
	}

	internal static void ResetForWorld()
	{
		Clear();
	}

	/// <summary>
	/// Where the footprint is and how it sits, for the overlay to
	/// follow. Read from the placement the tool itself is driving.
	/// </summary>
	internal static bool TryRead(
		out Vector2 centre, out Vector2 size, out float yaw, out Vector2 firstPost)
	{
		centre = new Vector2();
		size = new Vector2();
		yaw = 0f;
		firstPost = new Vector2();

		// Before the tool leaves its NotStarted stage, or outside a level session, every out value
		// stays zero and the caller gets false.
		if (_tool == null || _tool._currentStage ==
			DynamicDimensionsPlacementTool.DynamicPlacementToolStage.NotStarted)
		{
			return false;
		}
		if (_placement == null)
		{
			_placement = _tool._dynamicPlacement;
			if (_placement == null)
			{
				return false;
			}
			// The first of the placement's points is read once
			// per session.
			_firstPoint = _placement.points[0];
		}

		Vector3 pivot = _placement.GetPivotPosition();
		centre = new Vector2(pivot.x, pivot.z);
		// gridSize counts tiles and can be negative, hence the Abs: gridSize.x of -3 with a
		// tileSize of 2 gives a width of 6 m.
		size = new Vector2(
			Math.Abs(_placement.gridSize.x) * _placement.tileSize,
			Math.Abs(_placement.gridSize.z) * _placement.tileSize);
		// The yaw is in degrees and is passed on as it stands to RectangleShape and GroundOval.
		yaw = _placement.GetPivotRotation().eulerAngles.y;
		// The first point's position is read fresh on each call; BeginDraw hands it to
		// LevelLimits.Settings as a ground point.
		Vector3 post = _firstPoint.position;
		firstPost = new Vector2(post.x, post.z);
		return true;
	}

	/// <summary>
	/// Copies the tile limit before the level tool begins.
	/// </summary>
	public static void BeforeBegin(DynamicDimensionsPlacementTool __instance)
	{
		try
		{
			// As a prefix this runs before the game's Begin, and it copies the tile limit only for
			// templates that LevelEntry maps to a shape.
			if (SessionShape(__instance).HasValue)
			{
				LevelEntry.CopyTileLimit();
			}
		}
		catch (Exception exception)
		{
			LogError("tile limit threw=" + exception.GetType().Name + " msg=" + exception.Message);
		}
	}

	public static void AfterBegin(DynamicDimensionsPlacementTool __instance)
	{
		try
		{
			// Clearing first drops any earlier session's tool and overlay, so a session that isn't
			// a level leaves everything cleared.
			Clear();
			LevelShapeKind? shape = SessionShape(__instance);
			if (!shape.HasValue)
			{
				return;
			}

			_tool = __instance;
			LevelSettings.Begin(shape.Value);
			// The readout gets a delegate rather than a string, so each read picks up the current
			// size and settings.
			PlacementReadout.Begin(() => LevelSettings.Readout);
		}
		catch (Exception exception)
		{
			// A throw part-way through would leave _tool set with no settings begun, so the
			// session is cleared again.
			Clear();
			LogError("begin threw=" + exception.GetType().Name + " msg=" + exception.Message);
		}
	}

	public static void AfterEnd()
	{
		Clear();
	}

	private static LevelShapeKind? SessionShape(DynamicDimensionsPlacementTool tool)
	{
		PlayerBuilder builder = tool.Builder;
		return LevelEntry.ShapeOf(builder != null ? builder.StructureTemplate : null);
	}

	private static void Clear()
	{
		_tool = null;
		_placement = null;
		_firstPoint = null;
		LevelOverlay.Hide();
		PlacementReadout.End();
		LevelSettings.End();
	}

	private static HarmonyMethod Hook(string name)
	{
		return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LevelPlacement), name));
	}

	private static readonly HashSet<string> LoggedErrors = new HashSet<string>();

	private static void LogError(string message)
	{
		// Each distinct message is logged once per run; messages carrying a different exception
		// text count as different messages.
		if (LoggedErrors.Add(message))
		{
			Plugin.Log.LogError($"{Tag} {message}");
		}
	}
}

/// <summary>
/// The level tool's settings - a height offset and a blend band,
/// stepped with the mouse wheel - and the readout that shows them.
/// </summary>
internal static class LevelSettings
{
	/// <summary>
	/// These values are static and last from one session to the next; Begin only brings them back
	/// within their limits.
	/// </summary>
	internal static float HeightOffset { get; private set; }
	internal static float Blend { get; private set; } = LevelLimits.DefaultBlend;
	internal static LevelShapeKind Shape { get; private set; }

	private static readonly PlacementWheel Wheel = new PlacementWheel(Save);
	private static string _readout;
	private static string _settings;
	private static int _width;
	private static int _length;

	internal static string Readout
	{
		// Two caches: _settings is rebuilt only when _readout is null, and the size prefix is
		// rebuilt when the whole-metre width or length changes. A width of 0 (no footprint read)
		// shows the settings alone.
		get
		{
			int width = 0;
			int length = 0;
			if (LevelPlacement.TryRead(
				out _, out Vector2 size, out _, out _))
			{
				width = LevelLimits.WholeMetres(size.x);
				length = LevelLimits.WholeMetres(size.y);
			}
			if (_readout == null)
			{
				_settings = ModStrings.Get(
					"placement.height_offset", HeightOffset.ToString("+0.0;-0.0;0.0")) +
					PlacementReadout.Separator + ModStrings.Get("placement.blend_band", Blend.ToString("0.0"));
			}
			if (_readout == null || width != _width || length != _length)
			{
				_width = width;
				_length = length;
				_readout = width == 0
					? _settings
					: ModStrings.Get("placement.size", width, length) +
					  PlacementReadout.Separator + _settings;
			}
			return _readout;
		}
	}

	internal static void Begin(LevelShapeKind shape)
	{
		// Zero notches, so the offset carried over is only put through StepHeightOffset against
		// the current configured height limit.
		HeightOffset = LevelLimits.StepHeightOffset(
			HeightOffset, 0, Plugin.ConfigHeightLimit.Value);
		Blend = System.Math.Clamp(Blend, LevelLimits.MinBlend, LevelLimits.MaxBlend);
		Shape = shape;
		// A null readout forces both the settings text and the size prefix to be rebuilt on the
		// next read.
		_readout = null;
		Wheel.Begin();
	}

	internal static void End()
	{
		Wheel.End();
	}

	/// <summary>
	/// Steps the settings with the wheel while a level is being
	/// placed; with Alt held the wheel steps the blend.
	/// </summary>
	internal static void Tick()
	{
		if (!LevelPlacement.Active)
		{
			return;
		}
		int notches = Wheel.Tick();
		if (notches == 0)
		{
			return;
		}

		// With Alt held the wheel moves only the blend, and otherwise only the height offset; in
		// both cases the readout is invalidated and a save is scheduled only if the value actually
		// moved.
		if (PlacementWheel.AltHeld)
		{
			float moved = LevelLimits.StepBlend(Blend, notches);
			if (moved != Blend)
			{
				Blend = moved;
				_readout = null;
				Wheel.SaveWhenSettled();
			}
			return;
		}

		float level = LevelLimits.StepHeightOffset(
			HeightOffset, notches, Plugin.ConfigHeightLimit.Value);
		if (level != HeightOffset)
		{
			HeightOffset = level;
			_readout = null;
			Wheel.SaveWhenSettled();
		}
	}

	private static void Save()
	{
	}
}

/// <summary>
/// Drawing for a level: the footprint at its target height, plus a
/// ring outside it - the ring being the area the blend pulls the
/// ground into.
/// </summary>
internal static class LevelOverlay
{
	private const string Tag = "[TotalTerrain][level-overlay]";
	private const float MinRedrawSeconds = 0.1f;
	/// <summary>
	/// The oval gets a post at eight evenly spaced bearings, one every 45 degrees from its right
	/// axis.
	/// </summary>
	private const int PostBearings = 8;

	/// <summary>
	/// The capacity of 257 matches GroundOval's largest outline: 256 segments plus the closing
	/// point.
	/// </summary>
	private static readonly List<Vector3> Points = new List<Vector3>(257);

	/// <summary>
	/// Corners refills and returns this one array, so each loop over it must finish before the next
	/// call.
	/// </summary>
	private static readonly (float, float)[] CornerBuffer = new (float, float)[4];

	private static readonly List<(float x, float z)> Inner = new List<(float x, float z)>(257);
	private static readonly List<(float x, float z)> Outer = new List<(float x, float z)>(257);

	private static LinePool _lines;

	/// <summary>
	/// The last drawn inputs; _haveKey set to false forces the next Tick to redraw.
	/// </summary>
	private static bool _haveKey;
	private static Vector2 _centre;
	private static Vector2 _firstPost;
	private static Vector2 _size;
	private static float _yaw;
	private static float _offset;
	private static float _blend;
	private static float _nextDraw;
	private static bool _linesShown;

	internal static void Tick()
	{
		if (!LevelPlacement.Active)
		{
			return;
		}
		if (!LevelPlacement.TryRead(out Vector2 centre, out Vector2 size, out float yaw, out Vector2 firstPost))
		{
			Hide();
			return;
		}

		float offset = LevelSettings.HeightOffset;
		float blend = LevelSettings.Blend;
		if (_haveKey && centre == _centre && size == _size && yaw == _yaw &&
			offset == _offset && blend == _blend && firstPost == _firstPost)
		{
			return;
		}
		// The stored inputs are not updated while the redraw is held back, so the first Tick after
		// the 0.1 s interval draws the latest footprint.
		if (Time.unscaledTime < _nextDraw)
		{
			return;
		}
		_haveKey = true;
		_firstPost = firstPost;
		_centre = centre;
		_size = size;
		_yaw = yaw;
		_offset = offset;
		_blend = blend;
		_nextDraw = Time.unscaledTime + MinRedrawSeconds;

		try
		{
			RectangleShape footprint = new RectangleShape(
				new GroundPoint(centre.x, centre.y), size.x, size.y, yaw);
			if (LevelSettings.Shape == LevelShapeKind.Oval)
			{
				DrawOval(footprint, offset, blend);
			}
			else
			{
				Draw(footprint, offset, blend);
			}
		}
		catch (ArgumentOutOfRangeException)
		{
			Hide();
		}
		catch (InvalidOperationException exception)
		{
			Hide();
			LogError("no target to show: " + exception.Message);
		}
	}

	internal static void Hide()
	{
		_haveKey = false;
		HideLines();
	}

	internal static void ResetForWorld()
	{
		if (_lines != null)
		{
			_lines.Destroy();
		}
		_lines = null;
		_haveKey = false;
		_linesShown = false;
	}

	private static void HideLines()
	{
		// Only a pool that has drawn is asked to hide, which also keeps _lines from being touched
		// while it is still null.
		if (!_linesShown)
		{
			return;
		}
		_lines.BeginFrame();
		_linesShown = false;
	}

	private static float BeginDraw(
		EarthworkShape shape, float offset, float blend)
	{
		// The ground is refreshed before the target height is worked out, and the pool is created
		// once per world.
		TerrainGround.Instance.Refresh();
		float level = EarthworkPlanner.LevelTarget(
			shape,
			LevelLimits.Settings(offset, blend, new GroundPoint(_firstPost.x, _firstPost.y)),
			TerrainGround.Instance);
		if (_lines == null)
		{
			_lines = new LinePool("TotalTerrainLevelOverlay", TerrainGround.Height);
		}
		_lines.BeginFrame();
		_linesShown = true;
		return level;
	}

	private static void Draw(RectangleShape rectangle, float offset, float blend)
	{
		float level = BeginDraw(rectangle, offset, blend);

		float halfX = rectangle.SizeX / 2f;
		float halfZ = rectangle.SizeZ / 2f;

		Points.Clear();
		// The corners go round in order (-,-), (+,-), (+,+), (-,+); re-adding the first point
		// closes the outline at five points.
		foreach ((float, float) corner in Corners(halfX, halfZ))
		{
			(float localX, float localZ) = corner;
			GroundPoint world = rectangle.WorldPoint(localX, localZ);
			Points.Add(new Vector3(world.X, level, world.Z));
			_lines.AddPost(
				world.X, world.Z, level,
				PlacementLineStyle.TargetColor, 0.05f);
		}
		Points.Add(Points[0]);
		_lines.Add(Points, PlacementLineStyle.TargetColor, 0.05f);

		// The blend runs from the footprint's edge, not its corners,
		// so its boundary is the same rectangle pushed outward along
		// each side.
		CornerRing(rectangle, halfX, halfZ, Inner);
		// For a 4 by 2 footprint with a blend of 1, the halves 2 and 1 become 3 and 2, giving a 6
		// by 4 ring; both rings have five points, which the fill's equal-length rule needs.
		CornerRing(rectangle, halfX + blend, halfZ + blend, Outer);
		DrawBlend();
	}

	private static void CornerRing(
		RectangleShape rectangle, float halfX, float halfZ, List<(float x, float z)> ring)
	{
		ring.Clear();
		foreach ((float, float) corner in Corners(halfX, halfZ))
		{
			(float localX, float localZ) = corner;
			GroundPoint world = rectangle.WorldPoint(localX, localZ);
			ring.Add((world.X, world.Z));
		}
		ring.Add(ring[0]);
	}

	private static void DrawBlend()
	{
		// The fill and its edge are tried separately, so one can be drawn while the other is
		// skipped for lack of ground.
		if (!_lines.AddFillOnGround(Inner, Outer, PlacementLineStyle.BlendFillColor))
		{
			LogSkippedLine();
		}
		if (!_lines.AddPathOnGround(Outer, PlacementLineStyle.BlendEdgeColor, 0.02f))
		{
			LogSkippedLine();
		}
	}

	private static void DrawOval(
		RectangleShape rectangle, float offset, float blend)
	{
		float level = BeginDraw(rectangle, offset, blend);
		GroundOval footprint = new GroundOval(
			rectangle.Centre.X, rectangle.Centre.Z,
			rectangle.SizeX, rectangle.SizeZ, rectangle.YawDegrees);
		int segments = footprint.Segments(0f);

		Points.Clear();
		for (int i = 0; i <= segments; i++)
		{
			(float x, float z) = footprint.Point(i * 2f * Mathf.PI / segments, 0f);
			Points.Add(new Vector3(x, level, z));
		}
		_lines.Add(Points, PlacementLineStyle.TargetColor, 0.05f);
		for (int bearing = 0; bearing < PostBearings; bearing++)
		{
			(float x, float z) = footprint.Point(bearing * 2f * Mathf.PI / PostBearings, 0f);
			_lines.AddPost(x, z, level, PlacementLineStyle.TargetColor, 0.05f);
		}
		// This second outline lies on the ground itself, beneath the one drawn at the target
		// height.
		if (!_lines.AddOvalOnGround(footprint, 0f, PlacementLineStyle.OutlineColor, 0.05f))
		{
			LogSkippedLine();
		}

		// The segment count measured at the blend distance is used for both rings, so the inner
		// and outer paths always have equal lengths.
		int count = footprint.Segments(blend);
		Inner.Clear();
		Outer.Clear();
		for (int i = 0; i <= count; i++)
		{
			float t = i * 2f * Mathf.PI / count;
			Inner.Add(footprint.Point(t, 0f));
			Outer.Add(footprint.Point(t, blend));
		}
		DrawBlend();
	}

	private static void LogSkippedLine()
	{
		LogError("a line is skipped: no terrain tile is loaded under one of its points");
	}

	private static (float x, float z)[] Corners(float halfX, float halfZ)
	{
		CornerBuffer[0] = (-halfX, -halfZ);
		CornerBuffer[1] = (halfX, -halfZ);
		CornerBuffer[2] = (halfX, halfZ);
		CornerBuffer[3] = (-halfX, halfZ);
		return CornerBuffer;
	}

	private static readonly HashSet<string> LoggedErrors = new HashSet<string>();

	private static void LogError(string message)
	{
		if (LoggedErrors.Add(message))
		{
			Plugin.Log.LogError($"{Tag} {message}");
		}
	}
}
