using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Models;

/// <summary>
/// 대회(리그) 정보 — 해당 라운드의 대회/골프장 규격에서 온 값이며 홀별로 바뀌지 않는다.
/// 수동 입력 리그의 라운드는 <c>null</c> 로 내려온다.
/// </summary>
public sealed record StrokeLeague(
    string Name,
    string EventName,
    string Format,
    string FormatDisplay,
    string DeclaredBy);

/// <summary>
/// 한 페어(개인) 의 정규화된 핸디캡 우선타 픽처.
/// <para>
/// <c>PlayerId</c> 는 이름이 아니라 <c>team_slots.slot_index + 1</c>(1..4) 이다.
/// </para>
/// <para>
/// 홀→점수 매핑은 <see cref="StrokesByHole"/> 로 받는다.
/// </para>
/// </summary>
public sealed record PlayerHandicapStrokes(
    int PlayerId,
    string Shape,
    int Strokes,
    int Received,
    bool HasFigures,
    IReadOnlyList<int> Holes,
    IReadOnlyDictionary<int, int> StrokesByHole,
    string? HandicapIndexDisplay,
    StrokeAllowance? Allowance,
    StrokeLeague? League,
    string? Tee,
    IReadOnlyList<string> Missing,
    string? Notice)
{
    /// <summary>해당 홀에서 주는 점수(없으면 0).</summary>
    public int StrokesOnHole(int hole) => StrokesByHole.TryGetValue(hole, out var v) ? v : 0;

    /// <summary>
    /// 동반자 핸디캡 미등록(<c>Missing</c> 에 "index" 가 있다).
    /// </summary>
    public bool HasNoIndex => Missing.Contains("index");

    /// <summary>
    /// 규격 핸디 그림을 그려도 되는가. figures 가 있어도 지수(index)가 비면 그림 없음.
    /// </summary>
    public bool CanRenderFigures => HasFigures && !HasNoIndex;

    public bool IsTeamShape => string.Equals(Shape, "team", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// 라운드(팀) 단위 핸디캡 처치 전체 — 슬롯별 페어 픽처 목록을 들고 있다.
/// </summary>
public sealed record RoundHandicapStrokes(
    int RoundId,
    IReadOnlyList<PlayerHandicapStrokes> Players)
{
    public static readonly RoundHandicapStrokes Empty = new(0, Array.Empty<PlayerHandicapStrokes>());

    public bool HasPlayers => Players.Count > 0;

    /// <summary>슬롯(slot_index+1)에 해당하는 페어 픽처. 없으면 <c>null</c>.</summary>
    public PlayerHandicapStrokes? ForSlot(int slot) =>
        Players.FirstOrDefault(p => p.PlayerId == slot);

    /// <summary>공지 줄 — 첫 페어의 값을 그대로 쓴다.</summary>
    public string? Notice => Players.Count > 0 ? Players[0].Notice : null;

    /// <summary>대회/골프장 규격. 수동 입력 리그는 <c>null</c>.</summary>
    public StrokeLeague? League => Players.Count > 0 ? Players[0].League : null;
}

/// <summary>
/// 핸디캡 우선타 3종 설정. 스코어카드·오버레이는 기본 켬, 홀 진입 토스트는 기본 끔.
/// <para>
/// <c>Enabled</c> 는 키가 없으면 <c>true</c>(기본 켬) — <c>appsettings.json</c> 에
/// 원하는 키만 적으면 된다.
/// </para>
/// </summary>
public class HandicapStrokesOptions
{
    /// <summary>기본 표시 시간(초).</summary>
    public const int DefaultToastSeconds = 10;
    public const int MinToastSeconds = 3;
    public const int MaxToastSeconds = 15;

    public bool? Enabled { get; set; }

    /// <summary>스코어카드 핸디캡 표시 — 연필·핸디 셀·줄 배경·범례(기본 켬).</summary>
    public bool? ShowOnScorecard { get; set; }

    /// <summary>홀 진입 토스트(기본 끔).</summary>
    public bool? ShowHoleToast { get; set; }

    /// <summary>스코어보드 타입 오버레이(기본 켬).</summary>
    public bool? ShowOnOverlay { get; set; }

    /// <summary>토스트 표시 시간(초, 기본 10 · 3~15 로 묶는다).</summary>
    public int? ToastSeconds { get; set; }

    public bool IsEnabled => Enabled ?? true;

    public bool ScorecardEnabled => IsEnabled && (ShowOnScorecard ?? true);

    public bool HoleToastEnabled => IsEnabled && (ShowHoleToast ?? false);

    public bool OverlayEnabled => IsEnabled && (ShowOnOverlay ?? true);

    public TimeSpan ToastDuration => TimeSpan.FromSeconds(
        Math.Clamp(ToastSeconds ?? DefaultToastSeconds, MinToastSeconds, MaxToastSeconds));
}

/// <summary>
/// 홀 진입 토스트의 한 줄 — 이름 + 이 홀 보정(+1/+2/0). 팀은 <c>IsTeam = true</c>.
/// </summary>
public sealed record HoleStrokesLine(string PlayerName, int Adjust, bool IsTeam = false);
