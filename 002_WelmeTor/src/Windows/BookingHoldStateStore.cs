/*
 * Window-side enums for lock reasons, practice chips and unlock kinds. Note that
 * default(BookingLockReason) is Reserved, not Unknown.
 */
using System.Text.Json;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Windows;

public enum BookingLockReason
{
    Reserved,
    BookingViolation,
    Cancellation,
    Hold,
    SimLock,
    Unknown
}

public enum PracticeChipKind
{
    Player,
    Category,
    Club
}

public enum UnlockKind
{
    GuestPin,
    StaffPin,
    ManualPin,
    LocalPbSuccess
}
