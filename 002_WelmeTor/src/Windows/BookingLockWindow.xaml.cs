using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Core;
using WelmeTor.Handlers;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Utils;
using WelmeTor.ViewModels;

namespace WelmeTor.Windows;

public sealed record LockDismissedEventArgs(
    BookingLockReason Reason,
    UnlockKind Kind,
    BookingInfo? Booking,
    StaffUnlockChoices? Choices = null,
    PinPrincipal? Pin = null);
