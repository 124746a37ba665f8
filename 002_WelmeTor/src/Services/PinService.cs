using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Holds the guest booking PIN and the manual PIN, verifies PIN entry against
/// them, and identifies staff and admin PINs for the settings door.
/// </summary>
public static partial class PinService
{
    private const string PinHashValue = "SettingsPinHash";
    private const string PinSaltValue = "SettingsPinSalt";

    private static readonly object _bookingPinLock = new();
    private static string? _bookingPin;
    private static DateTime _bookingPinExpiresUtc;
    private static DateTime? _bookingPinInstalledAtUtc;
    private static int? _bookingPrimaryId;
    private static IReadOnlyList<OverlappingBookingRules.Candidate> _overlappingCandidates = [];
    private static bool _manualBookingPinAllowed = true;

    private static readonly object _manualPinLock = new();
    private static string? _manualPin;
    private static DateTime _manualPinExpiresUtc;
    private static DateTime? _manualPinInstalledAtUtc;
    private static string? _manualPinActionId;

    /// <summary>Booking whose credential matched the most recent attempt.</summary>
    public static int? LastMatchedBookingId { get; private set; }

    public static void SetBookingPin(string? pin, DateTime expiresUtc)
    {
        lock (_bookingPinLock)
        {
            var normalized = string.IsNullOrEmpty(pin) ? null : pin;

            if (!string.Equals(normalized, _bookingPin, StringComparison.Ordinal))
                _bookingPinInstalledAtUtc = normalized != null ? BookingService.ServerNowUtc() : null;

            _bookingPin = normalized;
            _bookingPinExpiresUtc = expiresUtc;

            _bookingPrimaryId = null;
            _overlappingCandidates = [];
        }
    }

    /// <summary>Installs the booking's pin and the credentials of any
    /// other overlapping bookings.</summary>
    public static void SetBookingPins(BookingInfo booking)
    {
        SetBookingPin(booking.BookingPin, booking.EndAt);

        var candidates = OverlappingBookingRules.Candidates(booking)
            .Where(c => c.BookingId != booking.Id).ToList();

        lock (_bookingPinLock)
        {
            _bookingPrimaryId = booking.Id;
            _overlappingCandidates = candidates;
        }
    }

    /// <summary>Clears managed guest PIN state only.</summary>
    public static void ClearBookingPin()
    {
        lock (_bookingPinLock)
        {
            _bookingPin = null;
            _bookingPinExpiresUtc = DateTime.MinValue;
            _bookingPrimaryId = null;
            _overlappingCandidates = [];
            _bookingPinInstalledAtUtc = null;
        }
    }

    /// <summary>Which credential family currently protects the guest door.</summary>
    public static (string CredentialKind, DateTime? CredentialInstalledAtUtc) DescribeGuestCredential()
    {
        var now = BookingService.ServerNowUtc();
        bool hasBooking;
        DateTime? bookingInstalled;
        lock (_bookingPinLock)
        {
            hasBooking = (!string.IsNullOrEmpty(_bookingPin) && now <= _bookingPinExpiresUtc) ||
                         _overlappingCandidates.Any(c => now <= c.ExpiresUtc);
            bookingInstalled = _bookingPinInstalledAtUtc;
        }
        if (hasBooking && !IsBookingPinSuspended)
            return ("booking", bookingInstalled);

        lock (_manualPinLock)
        {
            if (!string.IsNullOrEmpty(_manualPin) && now <= _manualPinExpiresUtc)
                return ("manual", _manualPinInstalledAtUtc);
        }
        return ("none", null);
    }

    public static void SetManualPin(ManualPinBlock? block)
    {
        lock (_manualPinLock)
        {
            var normalized = string.IsNullOrEmpty(block?.Pin) ? null : block.Pin;
            if (!string.Equals(normalized, _manualPin, StringComparison.Ordinal))
                _manualPinInstalledAtUtc = normalized != null ? BookingService.ServerNowUtc() : null;
            _manualPin = normalized;
            _manualPinExpiresUtc = block?.ExpiresAtUtc ?? DateTime.MinValue;
            _manualBookingPinAllowed = block?.BookingPinAllowed ?? true;
            _manualPinActionId = normalized == null ? null : block!.Id;
        }
    }

    public static string? ManualPinActionId { get { lock (_manualPinLock) return _manualPinActionId; } }

    public static DateTime? ManualPinExpiresUtc
    {
        get
        {
            lock (_manualPinLock)
            {
                if (string.IsNullOrEmpty(_manualPin)) return null;
                return _manualPinExpiresUtc == DateTime.MinValue ? null : _manualPinExpiresUtc;
            }
        }
    }

    /// <summary>Constant-time verify of a manual PIN against the cached,
    /// unexpired value.</summary>
    public static bool VerifyManualPin(string pin)
    {
        string? cached;
        DateTime expires;
        lock (_manualPinLock) { cached = _manualPin; expires = _manualPinExpiresUtc; }
        if (string.IsNullOrEmpty(cached) || BookingService.ServerNowUtc() > expires)
            return false;
        var a = Encoding.UTF8.GetBytes(pin);
        var b = Encoding.UTF8.GetBytes(cached);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>True while an unexpired manual PIN disallows the booking pin.</summary>
    public static bool IsBookingPinSuspended
    {
        get { lock (_manualPinLock) return !_manualBookingPinAllowed && !string.IsNullOrEmpty(_manualPin) && BookingService.ServerNowUtc() <= _manualPinExpiresUtc; }
    }

    /// <summary>Matches the guest's PIN against the booking pin, or the
    /// still-valid credential of any overlapping booking, and finally the
    /// manual pin. Records the matched booking id.</summary>
    public static PinMatch VerifyGuestPin(string pin)
    {
        string? cached;
        DateTime expires;
        int? primaryId;
        IReadOnlyList<OverlappingBookingRules.Candidate> candidates;
        lock (_bookingPinLock)
        {
            cached = _bookingPin;
            expires = _bookingPinExpiresUtc;
            primaryId = _bookingPrimaryId;
            candidates = _overlappingCandidates;
        }
        LastMatchedBookingId = null;

        if (!string.IsNullOrEmpty(cached) && BookingService.ServerNowUtc() <= expires && !IsBookingPinSuspended)
        {
            var a = Encoding.UTF8.GetBytes(pin);
            var b = Encoding.UTF8.GetBytes(cached);
            if (a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b))
            {
                LastMatchedBookingId = primaryId;
                return PinMatch.BookingPin;
            }
        }

        if (candidates.Count > 0 && !IsBookingPinSuspended)
        {
            var match = OverlappingBookingRules.Match(candidates, pin, BookingService.ServerNowUtc());
            if (match != null)
            {
                LastMatchedBookingId = match;
                return PinMatch.BookingPin;
            }
        }

        return VerifyManualPin(pin) ? PinMatch.ManualPin : PinMatch.None;
    }

    /// <summary>Authorizes a PIN for a single permission.</summary>
    public static PinAuthorization Authorize(string pin, PinPermission permission) =>
        Authorize(pin, [permission]);

    /// <summary>
    /// Authorizes a PIN for any of <paramref name="anyOf"/>: the managed PIN set when one is
    /// delivered, else the legacy staff PIN (unlock) and admin PIN (console family).
    /// </summary>
    public static PinAuthorization Authorize(string pin, IReadOnlyList<PinPermission> anyOf)
    {
        if (ManagedPinSet.Instance.IsActive)
            return ManagedPinSet.Instance.Authorize(pin, anyOf);

        var principal = ManagedPinCache.Staff.Verify(pin) ? PinPrincipal.LegacyStaff
            : ManagedPinCache.Admin.Verify(pin) ? PinPrincipal.LegacyAdmin
            : null;
        if (principal == null) return PinAuthorization.NoMatch(anyOf);
        return new PinAuthorization(principal.HoldsAny(anyOf) ? PinOutcome.Granted : PinOutcome.Denied, principal, anyOf);
    }

    /// <summary>
    /// Runs this executable again, elevated, with <paramref name="arguments"/> and waits for it.
    /// False when the user declines the elevation prompt or the run fails.
    /// </summary>
    public static bool RunElevated(string arguments)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "WelmeTor.exe"),
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process == null) return false;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            App.Log("Pin", $"Elevated run '{arguments}' failed: {ex.Message}");
            return false;
        }
    }


    /// <summary>
    /// Host-side identity for the local Staff Controls door ONLY: the managed
    /// settings pin set, else the legacy fallback settings pins.
    /// </summary>
    public static PinAuthorization IdentifyForStaffControls(string pin)
    {
        if (ManagedPinSet.Instance.IsActive)
            return ManagedPinSet.Instance.Identify(pin);

        if (ManagedPinCache.Staff.Verify(pin))
            return new PinAuthorization(PinOutcome.Granted, PinPrincipal.LegacyStaff, []);
        if (ManagedPinCache.Admin.Verify(pin))
            return new PinAuthorization(PinOutcome.Granted, PinPrincipal.LegacyAdmin, []);

        return PinAuthorization.NoMatch([]);
    }

    /// <summary>True when a firmware-settings pin (managed set, or the
    /// legacy fallback staff/admin covers) is configured.</summary>
    public static bool HasStaffControlsPin() =>
        ManagedPinSet.Instance.IsActive
            ? ManagedPinSet.Instance.AnyUnexpired()
            : ManagedPinCache.Staff.IsActive || ManagedPinCache.Admin.IsActive;

    /// <summary>Removes the legacy local staff/admin caches and the managed
    /// pin cache.</summary>
    public static void RemovePin()
    {
        using var key = RegistryHelper.OpenWritable();
        if (key != null)
        {
            key.DeleteValue(PinHashValue, throwOnMissingValue: false);
            key.DeleteValue(PinSaltValue, throwOnMissingValue: false);
        }

        ManagedPinCache.RemoveAllElevated();

        ManagedPinSet.Instance.RemoveCacheElevated();
    }

    public static bool IsValidPin(string pin) =>
        pin.Length >= MinPinLength && pin.Length <= MaxPinLength && pin.All(char.IsDigit);

    public const int MinPinLength = 4;
    public const int MaxPinLength = 8;

    /// <summary>A 6-digit staff firmware-settings pin.</summary>
    public static bool IsValidStaffPin(string pin) => pin.Length == StaffPinLength && pin.All(char.IsDigit);

    /// <summary>A 6-digit admin (power controls) pin.</summary>
    public static bool IsValidAdminPin(string pin) => pin.Length == AdminPinLength && pin.All(char.IsDigit);

    public const int StaffPinLength = 6;
    public const int AdminPinLength = 6;
}
