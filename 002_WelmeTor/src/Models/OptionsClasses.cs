/*
 * Plain settings classes and records that System.Text.Json binds from welmetor.json, with
 * AppConfiguration as the root. Most sections start as default instances, so an absent key keeps
 * those defaults; Policy, Jallelia and AppModes stay null when absent. Nullable value properties
 * such as bool? and int? let callers tell "not set" apart from an explicit false or 0.
 * GspBookingSyncPolicy is the only type with logic: it turns GsproBookingOptions into an immutable
 * record, with a fixed result for null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelmeTor.Models;

/// <summary>
/// 設定檔資料模型：WelmeTor 的設定鍵集中在這裡。
///
/// 欄位命名沿用 welmetor.json 的 PascalCase；不用 JsonNamingPolicy，避免讀舊檔時意外改名。
/// </summary>
public class AppConfiguration
{
    /// <summary>
    /// Version is 1 when the document omits it.
    /// </summary>
    public int Version { get; set; } = 1;

    // JALLELIA 安裝路徑與 policy；可選，不寫時為 null。
    public PolicyInfo? Policy { get; set; }
    public JalleliaOptions? Jallelia { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement with no typed binding, so readers must inspect its structure
    /// themselves; null when the key is absent.
    /// </summary>
    public JsonElement? AppModes { get; set; }
    public BrandingOptions Branding { get; set; } = new BrandingOptions();
    public GameSetupOptions GameSetup { get; set; } = new GameSetupOptions();
    public ScreenshotOptions Screenshot { get; set; } = new ScreenshotOptions();
    public VideoOptions Video { get; set; } = new VideoOptions();

    // 自動存檔觸發：擊球規則，純設定面外部化。
    public AutoTriggerOptions AutoTrigger { get; set; } = new AutoTriggerOptions();

    // 贊助球洞；預設空。
    public SponsoredHoleOptions SponsoredHoles { get; set; } = new SponsoredHoleOptions();

    // ── 模擬器預約鎖機 ──
    public BookingOptions Booking { get; set; } = new BookingOptions();

    public GsproOptions Gspro { get; set; } = new GsproOptions();

    /// <summary>GSPRO 活動覆蓋層設定。</summary>
    public GuestOverlayOptions GuestOverlay { get; set; } = new GuestOverlayOptions();

    // ── 桌面 kiosk 模式 ──
    public KioskOptions Kiosk { get; set; } = new KioskOptions();

    // ── 差點桿數 ──
    public HandicapStrokesOptions HandicapStrokes { get; set; } = new HandicapStrokesOptions();

    // ── 可改鍵 ──
    public HotkeyBindingOptions Hotkeys { get; set; } = new HotkeyBindingOptions();

    // welmetor.json 的頂層 Projector 鍵。
    public ProjectorOptions Projector { get; set; } = new ProjectorOptions();

    // 檔案落盤的 Artifacts 區塊開關。
    [JsonPropertyName("Artifacts")]
    public ArtifactOptions Artifacts { get; set; } = new ArtifactOptions();

    // 磁碟清理設定。
    public DiskCleanupOptions DiskCleanup { get; set; } = new DiskCleanupOptions();
}

/// <summary>welmetor.json 的 Artifacts 區塊。</summary>
public class ArtifactOptions
{
    /// <summary>
    /// Both explicit names match the default PascalCase name; Enabled is false unless set, so
    /// artifacts are off by default.
    /// </summary>
    [JsonPropertyName("Enabled")]
    public bool Enabled { get; set; }
}

/// <summary>
/// 自動存檔觸發：純設定面外部化。
/// </summary>
public class AutoTriggerOptions
{
    /// <summary>
    /// The feature is on by default, and every rule below also starts enabled because
    /// TriggerRuleOptions.Enabled defaults to true.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int PreRollSeconds { get; set; } = 3;        // 擊球前保留秒數
    public int PostRollSeconds { get; set; } = 3;       // 擊球後保留秒數
    /// <summary>
    /// ChipIn sets no threshold, so both ThresholdMeters and VsParThreshold stay null.
    /// </summary>
    public TriggerRuleOptions ChipIn { get; set; } = new();
    /// <summary>
    /// Each object initializer overrides only its threshold and leaves Enabled true.
    /// </summary>
    public TriggerRuleOptions WrongWay { get; set; } = new() { ThresholdMeters = 70 };
    public TriggerRuleOptions LongPutt { get; set; } = new() { ThresholdMeters = 9 };
    public TriggerRuleOptions GimmeApproach { get; set; } = new() { ThresholdMeters = 50 };
    /// <summary>
    /// Eagle uses the par threshold rather than meters; -2 means two strokes under par.
    /// </summary>
    public TriggerRuleOptions Eagle { get; set; } = new() { VsParThreshold = -2 };
}

/// <summary>
/// One shape is shared by every trigger rule; each rule's default sets at most one of the two
/// thresholds and leaves the other null.
/// </summary>
public class TriggerRuleOptions
{
    public bool Enabled { get; set; } = true;
    public int? ThresholdMeters { get; set; } // 觸發門檻（公尺）
    public int? VsParThreshold { get; set; }  // 相對 par 門檻（負數＝好過 par）
}

// 影片選單元素（{"label":"...","url":"...mp4"}）。
public record VideoEntry(string Label, string Url);

// 截圖選單元素，與影片結構對稱。
public record ScreenshotEntry(string Label, string Url);

/// <summary>
/// Page data with the same colour and operator defaults as BrandingOptions, plus game details such
/// as course, players and notes.
/// </summary>
public class AzurePageViewModel
{
    public string Title { get; set; } = "WelmeTor";
    public string OperatorName { get; set; } = "WelmeTor"; // 營運方名稱
    public string? GameType { get; set; }
    public string? LeagueNight { get; set; }
    public string? Course { get; set; }
    public string? Players { get; set; }
    public string? Notes { get; set; }
    public string AccentColor { get; set; } = "#0078d4";     // 淺色主視覺色
    public string DarkAccentColor { get; set; } = "#1a5a9e"; // 暗色主視覺色
    public string? LogoUrl { get; set; }          // 淺色 Logo URL
    public string? DarkLogoUrl { get; set; }       // 暗色 Logo URL
    public string? PhoneNumber { get; set; }
    public string? EmailAddress { get; set; }
    public List<FooterLinkOptions>? FooterLinks { get; set; }
    public string? StylesUrl { get; set; }
    public string? ScriptUrl { get; set; }
    /// <summary>
    /// These lists start empty so callers can enumerate them without a null check; FooterLinks has
    /// no initializer and may be null.
    /// </summary>
    public List<ScreenshotEntry> Screenshots { get; set; } = new();
    public List<VideoEntry> Videos { get; set; } = new();
}

/// <summary>模擬器預約鎖機設定。</summary>
public class BookingOptions
{
    /// <summary>
    /// These five values are nullable, so an absent key stays null rather than false or 0.
    /// </summary>
    public bool? SimLockEnabled { get; set; }
    public bool? PlayerSyncEnabled { get; set; }
    public int? UnlockBeforeMinutes { get; set; }
    public int? LockAfterMinutes { get; set; }
    public int? CancellationNoticeSeconds { get; set; }

    // 程序白名單／黑名單 guard。
    public ProcessGuardOptions? ProcessGuard { get; set; }

    /// <summary>
    /// The sub-sections are always instantiated, unlike ProcessGuard, which stays null when absent.
    /// </summary>
    public SimLockOptions SimLock { get; set; } = new SimLockOptions();
    public GsproBookingOptions Gspro { get; set; } = new GsproBookingOptions();
    public JalleliaBookingOptions Jallelia { get; set; } = new JalleliaBookingOptions();
    public BookingExtensionsOptions Extensions { get; set; } = new BookingExtensionsOptions();
    public BookingEndWarningOptions EndWarning { get; set; } = new BookingEndWarningOptions();

    /// <summary>
    /// Defaults to true when the key is missing.
    /// </summary>
    public bool LockOnUnauthorizedPlayer { get; set; } = true;
}

public class ProcessGuardOptions
{
    /// <summary>
    /// Allow and Deny both start empty.
    /// </summary>
    public List<string> Allow { get; set; } = new();
    public List<string> Deny { get; set; } = new();
}

public class BookingExtensionsOptions
{
    public bool? Enabled { get; set; }
    public string? Mode { get; set; }
    /// <summary>
    /// The non-nullable ints fall back to 0 when absent, so a missing MaxMinutes reads as a limit
    /// of 0.
    /// </summary>
    public int MaxMinutes { get; set; }
    public List<int>? Increments { get; set; }
    public int PromptBeforeEndMinutes { get; set; }
    public int MinGapMinutes { get; set; }
    public bool AllowStaffGrant { get; set; }
    public bool CheckoutEmbed { get; set; }
}

public class BookingEndWarningOptions
{
    public bool? Enabled { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// A missing key gives a warning 10 minutes before the end.
    /// </summary>
    public int MinutesBeforeEnd { get; set; } = 10;
}

/// <summary>鎖機畫面設定。</summary>
public class SimLockOptions
{
    public string? Message { get; set; }
    public string? BackgroundImageUrl { get; set; }
    /// <summary>
    /// The logo and PIN pad show by default; PinLength and PinTerminator stay null unless set.
    /// </summary>
    public bool ShowLogo { get; set; } = true;
    public bool ShowPinPad { get; set; } = true;
    public int? PinLength { get; set; }
    public string? PinTerminator { get; set; }
    public SimLockDisclaimerOptions? Disclaimer { get; set; }
}

public class SimLockDisclaimerOptions
{
    /// <summary>
    /// Off unless set, and the whole Disclaimer section is null when absent.
    /// </summary>
    public bool Enabled { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? AcceptLabel { get; set; }
}

/// <summary>預約開始時 GSPRO 端的名單處理。</summary>
public class GsproBookingOptions
{
    /// <summary>
    /// Both flags default to false.
    /// </summary>
    public bool ClearRosterOnBookingStart { get; set; }
    public bool SyncBookingPlayers { get; set; }

    /// <summary>
    /// JsonIgnore means LaunchMode is never read from or written to JSON; it holds the enum default
    /// unless code assigns it.
    /// </summary>
    [JsonIgnore]
    public GsproLaunchMode LaunchMode { get; set; }
}

/// <summary>JALLELIA 端的預約設定。</summary>
public class JalleliaBookingOptions
{
    /// <summary>
    /// All four properties here are JsonIgnore, so the JSON section binds to an object with none of
    /// them set; they are filled only by code.
    /// </summary>
    [JsonIgnore]
    public string? RestartMode { get; set; }

    [JsonIgnore]
    public string? App { get; set; }
    [JsonIgnore]
    public JalleliaWindowsOptions? Windows { get; set; }

    [JsonIgnore]
    public bool? KeepRunning { get; set; }
}

public class JalleliaWindowsOptions
{
    public JalleliaWindowOptions? Launcher { get; set; }
    public JalleliaWindowOptions? Connector { get; set; }
    public JalleliaWindowOptions? View { get; set; }
}

public class JalleliaWindowOptions
{
    /// <summary>
    /// Every field is nullable so each window can override just the parts it sets.
    /// </summary>
    public SavedDisplay? Display { get; set; }
    public bool? Maximized { get; set; }
    public string? Window { get; set; }
    public bool? KeepWindow { get; set; }
}

/// <summary>由 GsproBookingOptions 投影出的名單同步政策。</summary>
public sealed record GspBookingSyncPolicy(bool ClearRosterOnStart, bool SyncPlayers, GsproLaunchMode LaunchMode)
{
    /// <summary>
    /// Null options give no clearing, no sync and GsproLaunchMode.None; otherwise the three fields
    /// are copied one-to-one.
    /// </summary>
    public static GspBookingSyncPolicy FromOptions(GsproBookingOptions? options) =>
        options is null ? new(false, false, GsproLaunchMode.None) : new(options.ClearRosterOnBookingStart,
            options.SyncBookingPlayers, options.LaunchMode);

    /// <summary>
    /// LaunchMode plays no part in this test: (false, false, any mode) gives false.
    /// </summary>
    public bool AppliesAnyChange => ClearRosterOnStart || SyncPlayers;
}

/// <summary>
/// 品牌與聯絡資訊設定。
/// </summary>
public class BrandingOptions
{
    public string? FacilityName { get; set; }
    /// <summary>
    /// OperatorName and both accent colours have defaults; FooterLinks starts empty, unlike its
    /// nullable counterpart on the page model.
    /// </summary>
    public string OperatorName { get; set; } = "WelmeTor";
    public string? PhoneNumber { get; set; }
    public string? EmailAddress { get; set; }
    public string? WebAddress { get; set; }
    public string AccentColor { get; set; } = "#0078d4";
    public string DarkAccentColor { get; set; } = "#1a5a9e";
    public string? LogoUrl { get; set; }
    public string? DarkLogoUrl { get; set; }
    public List<FooterLinkOptions> FooterLinks { get; set; } = new();

    /// <summary>
    /// Null when the Desktop key is absent.
    /// </summary>
    public DesktopPaletteOptions? Desktop { get; set; }
}

/// <summary>桌面 UI 調色盤。</summary>
public class DesktopPaletteOptions
{
    public string? Accent { get; set; }
    public Dictionary<string, string>? Ramp { get; set; }
    public List<string>? HeroGradient { get; set; }
    public List<string>? StripeGradient { get; set; }
}
