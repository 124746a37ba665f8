namespace Zaltaria.Common;

using global::Google.Protobuf;
using global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Enums
public enum Advertiser {
  [pbr::OriginalName("ADVERTISER_NONE")] None = 0,
  [pbr::OriginalName("ADVERTISER_DEFAULT")] Default = 1,
  [pbr::OriginalName("ADVERTISER_CUSTOM")] Custom = 2,
}

public enum AutoBallFeed {
  [pbr::OriginalName("AUTO_BALL_FEED_OFF")] Off = 0,
  [pbr::OriginalName("AUTO_BALL_FEED_ON")] On = 1,
}

public enum AutoFlyBy {
  [pbr::OriginalName("AUTO_FLY_BY_OFF")] Off = 0,
  [pbr::OriginalName("AUTO_FLY_BY_ON")] On = 1,
}

/// <summary>
/// Names and numbers 0 through 14 match RenriVex.Core.Models.BallLandingTerrain, apart from the
/// spelling Ob versus OB. That enum also has PracticeGreen at 15, so a cast value of 15 has no
/// named member here.
/// </summary>
public enum BallLandingTerrain {
  [pbr::OriginalName("BALL_LANDING_TERRAIN_GREEN")] Green = 0,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_GREEN_RIGHT")] GreenRight = 1,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_FAIRWAY")] Fairway = 2,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_ROUGH")] Rough = 3,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_OB")] Ob = 4,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_HAZARD")] Hazard = 5,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_BUNKER")] Bunker = 6,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_ROAD")] Road = 7,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_WATER")] Water = 8,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_TEEING_GROUND")] TeeingGround = 9,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_FRINGE")] Fringe = 10,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_FRINGE_RIGHT")] FringeRight = 11,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_HOLE_CUP")] HoleCup = 12,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_WATER_HAZARD")] WaterHazard = 13,
  [pbr::OriginalName("BALL_LANDING_TERRAIN_NONE")] None = 14,
}

/// <summary>
/// Numbers sit one below the suffix in each name: Height3 is 2. CameraPuttingView follows the same
/// pattern.
/// </summary>
public enum CameraHeight {
  [pbr::OriginalName("CAMERA_HEIGHT_HEIGHT1")] Height1 = 0,
  [pbr::OriginalName("CAMERA_HEIGHT_HEIGHT2")] Height2 = 1,
  [pbr::OriginalName("CAMERA_HEIGHT_HEIGHT3")] Height3 = 2,
  [pbr::OriginalName("CAMERA_HEIGHT_HEIGHT4")] Height4 = 3,
  [pbr::OriginalName("CAMERA_HEIGHT_HEIGHT5")] Height5 = 4,
}

public enum CameraPuttingView {
  [pbr::OriginalName("CAMERA_PUTTING_VIEW_PUTTING1")] Putting1 = 0,
  [pbr::OriginalName("CAMERA_PUTTING_VIEW_PUTTING2")] Putting2 = 1,
  [pbr::OriginalName("CAMERA_PUTTING_VIEW_PUTTING3")] Putting3 = 2,
  [pbr::OriginalName("CAMERA_PUTTING_VIEW_PUTTING4")] Putting4 = 3,
  [pbr::OriginalName("CAMERA_PUTTING_VIEW_PUTTING5")] Putting5 = 4,
}

/// <summary>
/// Basic and Dynamic take 0 and 1, so each HitN member has the value N plus one: Hit4 is 5.
/// </summary>
public enum CameraSwingView {
  [pbr::OriginalName("CAMERA_SWING_VIEW_BASIC")] Basic = 0,
  [pbr::OriginalName("CAMERA_SWING_VIEW_DYNAMIC")] Dynamic = 1,
  [pbr::OriginalName("CAMERA_SWING_VIEW_HIT1")] Hit1 = 2,
  [pbr::OriginalName("CAMERA_SWING_VIEW_HIT2")] Hit2 = 3,
  [pbr::OriginalName("CAMERA_SWING_VIEW_HIT3")] Hit3 = 4,
  [pbr::OriginalName("CAMERA_SWING_VIEW_HIT4")] Hit4 = 5,
  [pbr::OriginalName("CAMERA_SWING_VIEW_HIT5")] Hit5 = 6,
}

#endregion

#pragma warning restore 1591, 0612, 3021, 8981
