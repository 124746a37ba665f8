using System;
using System.Collections.Generic;

namespace WelmeTor.Services;

public sealed record ShotTriggerContext(
    string ShotId,
    DateTime EventTimeUtc,
    double TimeToRest,
    IReadOnlyList<string> MatchedRules,
    string Player,
    int Hole,
    int HoleShot,
    int GlobalShot,
    string Title,
    string TriggerCode,
    string TriggerReason,
    int? PlayerSlot = null,
    DateTime? DetectedAtUtc = null,
    float? BallSpeedMps = null,
    float? ClubSpeedMps = null,
    // 실제 플레이어와 묶이지 않은(unbound) 샷을 구분하는 플래그.
    bool ShotUnbound = false,
    // 라운드 진행 순서. 설정되지 않으면 null이다.
    int? RoundOrder = null)
{
    /// <summary>
    /// unbound 샷의 캡처 키 — `PlayerSlot` + `Hole` + `HoleShot` 조합으로 만든다.
    /// `PlayerSlot`이 null이면 "?" 마커로 표시한다.
    /// </summary>
    public string UnboundCaptureKey => $"unbound:{PlayerSlot?.ToString() ?? "?"}:{Hole}:{HoleShot}";

    /// <summary>
    /// 캡처 아티팩트의 기준 시각. `DetectedAtUtc`가 null이면 `EventTimeUtc`로 폴백한다.
    /// </summary>
    public DateTime ArtifactAnchorUtc => DetectedAtUtc ?? EventTimeUtc;
}
