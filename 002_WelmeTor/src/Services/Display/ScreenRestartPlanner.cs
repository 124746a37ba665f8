/*
 * Picks what to do with the capture binding after a restart. While the topology is settling it
 * defers; otherwise it resolves the saved identity against the current topology. It then reports
 * the target as missing, keeps the binding or rebinds, using the first resolved candidate as the
 * next binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services.Display;

/// <summary>保存した ID とドライバ状態から、撮影に使うバインド戦略を決める（回帰テスト対象）。</summary>
/// <param name="MonitorStableIds">主キー: MonitorDevicePath 等（明示済みならこれだけで解決）</param>
/// <param name="DeviceName">フォールバック用: DISPLAY デバイス名（設定の scope_id は含めない）</param>
/// <param name="FriendlyName">任意の補助名</param>
public sealed record SavedDisplayIdentity(IReadOnlyList<string> MonitorStableIds, string? DeviceName, string? FriendlyName);

/// <summary>混乱防止用: アクション + 次バインド + 照合ルール。</summary>
public sealed record RestartPlan(RestartAction Action, DisplayTopologyBinding? NewBinding, DisplayMatchRule Rule);

public static class ScreenRestartPlanner
{
    /// <summary>OS enumeration が落ち着いていないときは自動では再解決しない（Defer）。</summary>
    public static RestartPlan Plan(
        SavedDisplayIdentity saved,
        DisplayTopologyBinding? current,
        IReadOnlyList<LogicalDisplayInfo> topology,
        bool topologySettling)
    {
        // This runs before resolving, so a settling topology yields Defer with no binding and rule
        // None, even when the saved IDs would match.
        if (topologySettling)
            return new RestartPlan(RestartAction.Defer, null, DisplayMatchRule.None);

        // MonitorStableIds と DeviceName は別々に渡す（同じ配列へ混ぜると Device Name 照合が効かない）。
        var resolution = DisplaySourceResolver.Resolve(
            saved.MonitorStableIds,
            saved.DeviceName,
            null,
            topology);

        // Only the first candidate is used, in the order the resolver returns them.
        var target = resolution.Candidates.FirstOrDefault();
        if (target is null)
            return new RestartPlan(RestartAction.TargetMissing, null, resolution.Rule);

        // Monitors whose StableId is null or empty are dropped, so this list can be empty even
        // when the target has monitors.
        var stableIds = target.Monitors
            .Select(m => m.StableId)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();

        var nextBinding = new DisplayTopologyBinding(
            target.OutputIndex,
            target.Bounds,
            target.DeviceName,
            stableIds);

        if (nextBinding.SameCaptureTarget(current))
        {
            // StableId が一時的に取れないときは、現在のバインドの StableId を引き継ぐ
            if (stableIds.Count == 0 && current?.StableIds is { Count: > 0 })
                nextBinding = nextBinding with { StableIds = current.StableIds };
            // The freshly built binding is returned rather than current, so its index, bounds and
            // name come from the topology just resolved.
            return new RestartPlan(RestartAction.KeepBinding, nextBinding, resolution.Rule);
        }

        return new RestartPlan(RestartAction.Rebind, nextBinding, resolution.Rule);
    }
}
