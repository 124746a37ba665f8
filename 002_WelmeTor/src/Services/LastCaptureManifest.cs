using System;
using System.Collections.Generic;

namespace WelmeTor.Services;

// "가장 최근 완료된 캡처"를 독립 JSON 매니페스트로 기록하기 위한 데이터 형식.

/// <summary>최근 캡처 매니페스트의 비디오 파일 항목.</summary>
public sealed class LastCaptureVideoItem
{
    public string Label { get; set; } = "";
    public string FileName { get; set; } = "";
    public string SourceType { get; set; } = "screen";
    public bool ShareByDefault { get; set; } = true;
}

/// <summary>최근 캡처 매니페스트의 스크린샷 항목.</summary>
public sealed class LastCaptureScreenshotItem
{
    public string Label { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Format { get; set; } = "png";
    public string ContentType { get; set; } = "image/png";
    public int OutputQuality { get; set; } = 90;
    public bool ShareByDefault { get; set; } = true;
}

/// <summary>"가장 최근 완료된 캡처"의 메타데이터와 첨부 파일 목록을 담는 매니페스트.</summary>
public sealed class LastCaptureRecord
{
    public DateTime CapturedAtUtc { get; set; }
    public bool IsVideoMode { get; set; }
    public string GameType { get; set; }
    public string CourseName { get; set; }
    public string PlayerNames { get; set; }
    public string TriggerReason { get; set; }
    public int? HoleNumber { get; set; }
    public int? ShotNumber { get; set; }

    /// <summary>캡처 당시 타석의 선수 이름.</summary>
    public string ActivePlayerName { get; set; }
    public int? ActivePlayerSlot { get; set; }

    /// <summary>이번 캡처가 귀속된 샷의 식별자.</summary>
    public string ShotId { get; set; }
    public int? RoundId { get; set; }
    public string SourceRoundId { get; set; }
    public int? PrimaryMediaId { get; set; }
    public bool ShotAttached { get; set; }

    /// <summary>캡처 종류. 기본값은 "manual"이다.</summary>
    public string Kind { get; set; } = "manual";

    public List<LastCaptureVideoItem> Videos { get; set; } = new();
    public List<LastCaptureScreenshotItem> Screenshots { get; set; } = new();

    /// <summary>업로드 상태. 기본값은 "none"이다.</summary>
    public string UploadState { get; set; } = "none";
}
