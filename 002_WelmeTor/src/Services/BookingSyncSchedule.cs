using System.Security.Cryptography;
using System.Text;

namespace WelmeTor.Services;

/// <summary>
/// 예약방 폴링 시각(분) 정규화 + 매장별 지터. UI/DB 없이 테스트 가능하게 분리했습니다.
/// </summary>
public static class BookingSyncSchedule
{
    /// <summary>지터 상한(초).</summary>
    public const int MaxJitterSeconds = 45;

    public static IReadOnlyList<int> Normalize(IReadOnlyList<int>? minutes)
    {
        if (minutes == null || minutes.Count == 0)
            return Array.Empty<int>();
        var list = new List<int>();
        foreach (var m in minutes.Where(m => m is >= 0 and <= 59).Distinct().OrderBy(m => m))
            list.Add(m);
        return list.AsReadOnly();
    }

    public static int JitterSecondsFor(string? seed, int maxSeconds = MaxJitterSeconds)
    {
        if (maxSeconds <= 0 || string.IsNullOrEmpty(seed))
            return 0;
        var bytes = Encoding.UTF8.GetBytes(seed);
        var hash = SHA256.HashData(bytes);
        var span = (int)(BitConverter.ToUInt32(hash, 0) % (uint)maxSeconds);
        return span;
    }

    /// <summary>
    /// <paramref name="afterUtc"/> 보다 늦은 다음 슬롯(UTC). 목록이 비었으면 null.
    /// 매시각 <paramref name="minutes"/>·<paramref name="jitterSeconds"/>를 더한 뒤 현재보다 늦은 첫 시각.
    /// </summary>
    public static DateTime? NextPollUtc(IReadOnlyList<int>? minutes, int jitterSeconds, DateTime afterUtc)
    {
        var norm = Normalize(minutes);
        if (norm.Count == 0)
            return null;
        var baseUtc = new DateTime(afterUtc.Year, afterUtc.Month, afterUtc.Day, afterUtc.Hour, 0, 0, DateTimeKind.Utc);
        for (var h = 0; h <= 2; h++)
        {
            foreach (var m in norm)
            {
                var naive = baseUtc.AddHours(h).AddMinutes(m);
                var candidate = naive.AddSeconds(jitterSeconds);
                if (candidate > afterUtc)
                    return candidate;
            }
        }
        return null;
    }
}
