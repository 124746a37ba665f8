/*
 * Shows the console's booking lock state, the lock rule, whether this computer is signed in to the
 * booking system, and the current and next booking. The lock tile comes from a reader delegate set
 * by AttachBay. It is drawn when the tab becomes visible and every five seconds while it stays
 * visible. UpdateBookingSync chooses the status, hint and button text from three sign-in states
 * (no stored credential, needs reconnect, connected) combined with the fetch opt-in, then reports
 * the status through SummaryChanged. The connect and sign-out handlers change BookingSync and then
 * call UpdateBookingSync to redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Controls;

// Bookings & Sim Locking page — today's bookings, the booking lock's state and rule, plus the
// booking system sign-in for this computer.
public partial class BookingsTab : UserControl, ISettingsTab
{
    private Brush Green => (Brush)FindResource("StatusGoodFg");
    /// <summary>
    /// The IsVisibleChanged handler starts and stops this timer, so polling only runs while the tab
    /// is on screen.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Stays null until AttachBay is called, and RenderBay then collapses the lock row because the
    /// tile it reads is null.
    /// </summary>
    private Func<StaffTile?>? _readBay;

    public BookingsTab()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => RenderBay();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // Refresh on entry, poll while showing.
                RenderBay();
                _timer.Start();
            }
            else _timer.Stop();
        };
    }

    // How the console reads its own booking lock state.
    public void AttachBay(Func<StaffTile?> read)
    {
        _readBay = read;
        // When the tab is hidden nothing is drawn here, because the next visibility change calls
        // RenderBay anyway.
        if (IsVisible) RenderBay();
    }

    // The booking lock's state tile.
    private void RenderBay()
    {
        StaffTile? tile;
        // If the reader throws, the error is logged and the method returns early, so the row keeps
        // whatever it showed last.
        try { tile = _readBay?.Invoke(); }
        catch (Exception e) { App.LogError("StaffControls", $"the console's booking lock card could not be read: {e.Message}"); return; }
        BayStateRow.Visibility = tile == null ? Visibility.Collapsed : Visibility.Visible;
        // The window line is shown only when the tile has non-empty Window text. A tile with an
        // empty Window shows only the state and dot.
        BayWindowText.Visibility = tile != null && tile.Window.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (tile == null) return;
        BayStateText.Text = tile.State;
        BayWindowText.Text = tile.Window;
        // Any Dot value other than Good, Warn or Bad gets the StatusOffFg brush.
        BayStateDot.Fill = (Brush)FindResource(tile.Dot == StaffTileDot.Good ? "StatusGoodFg"
            : tile.Dot == StaffTileDot.Warn ? "StatusWarnFg" : tile.Dot == StaffTileDot.Bad ? "StatusBadFg" : "StatusOffFg");
    }

    public void LoadSettings(AppConfiguration settings)
    {
        var b = settings.Booking;
        LockRuleText.Text = BookingLockSummary.Describe(b.SimLockEnabled, b.UnlockBeforeMinutes, b.LockAfterMinutes);
    }

    public event Action<string, Brush>? SummaryChanged;

    public BookingSyncService? BookingSync { get; set; }

    // Summary card follows THIS COMPUTER's sign-in. Reads the fetch opt-in too, so a sign-in box
    // that won't fetch says so instead of promising bookings that will never arrive.
    public void UpdateBookingSync()
    {
        var sync = BookingSync;
        // With no sync service, or one that is not an agent, the group is hidden and
        // SummaryChanged is raised with null text and a null brush, so listeners must accept
        // nulls.
        if (sync == null || !sync.IsAgent)
        {
            BookingSyncGroup.Visibility = Visibility.Collapsed;
            SummaryChanged?.Invoke(null!, null!);
            return;
        }
        BookingSyncGroup.Visibility = Visibility.Visible;
        var stored = sync.HasStoredCredential;
        SignOutBookingSyncButton.Visibility = stored ? Visibility.Visible : Visibility.Collapsed;
        // Each hint has three wordings: fetches true, fetches false, and a third for when it is
        // neither, which the last branch of each ternary handles.
        var fetches = sync.IsFetching;
        if (!stored)
        {
            BookingSyncStatusText.Text = "Not connected";
            BookingSyncStatusText.Foreground = (Brush)FindResource("MutedFg");
            BookingSyncHintText.Text = fetches == true
                ? "Bookings aren't syncing from this computer, and the portal can't check your booking system's setup. Sign in to your booking system to start — until then bays fall back to staff unlock."
                : fetches == false
                    ? "Sign in to your booking system so the portal can check its setup from here. Bookings aren't fetched from this computer."
                    : "Bookings aren't syncing from this computer. Sign in to your booking system to start — until then bays fall back to staff unlock.";
            ConnectBookingSyncButton.Content = "Connect to Birrdi";
        }
        else if (sync.NeedsReconnect)
        {
            BookingSyncStatusText.Text = "Needs sign-in";
            BookingSyncStatusText.Foreground = (Brush)FindResource("SecondaryFg");
            BookingSyncHintText.Text = fetches == true
                ? "Bookings aren't syncing, and the portal can't check your booking system's setup. Sign in again to restore both — until then bays fall back to staff unlock."
                : fetches == false
                    ? "The portal can't check your booking system's setup until you sign in again."
                    : "Bookings aren't syncing. Sign in again to restore them — until then bays fall back to staff unlock.";
            ConnectBookingSyncButton.Content = "Reconnect to Birrdi";
        }
        else
        {
            BookingSyncStatusText.Text = "Connected";
            BookingSyncStatusText.Foreground = Green;
            BookingSyncHintText.Text = fetches == true
                ? "This computer keeps your bays' bookings in sync and lets the portal check your booking system's setup. The connection stays on this machine."
                : fetches == false
                    ? "This computer lets the portal check your booking system's setup. Bookings aren't fetched from it. The connection stays on this machine."
                    : "This computer keeps your bays' bookings in sync. The connection stays on this machine.";
            ConnectBookingSyncButton.Content = "Reconnect to Birrdi";
        }
        // Raised only on the visible path, with the text and brush that were just chosen, such as
        // "Connected" in the good-status green.
        SummaryChanged?.Invoke(BookingSyncStatusText.Text, BookingSyncStatusText.Foreground);
    }

    private async void ConnectBookingSyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (BookingSync != null) await BookingSync.SuspendBrowserAsync();
        var dlg = new BookingSyncConnectDialog { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
        // OnTokenCaptured runs only when the dialog reports Connected. UpdateBookingSync runs
        // either way, so closing the dialog without connecting still refreshes the card.
        if (dlg.Connected) BookingSync?.OnTokenCaptured();
        UpdateBookingSync();
    }

    private void SignOutBookingSyncButton_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Without an owner window no confirmation can be shown, so sign-out is skipped.
        if (owner == null) return;
        var dlg = AppDialog.Confirm(owner, "Sign Out",
            "Sign out of your booking system on this computer?\nBookings will stop syncing until someone signs in again, and bays will fall back to staff unlock.",
            icon: "❓").AsDestructive();
        dlg.ShowDialog();
        if (!dlg.Confirmed) return;

        BookingSync?.SignOut();
        UpdateBookingSync();
    }

    // This location's current booking and the next upcoming one.
    public void UpdateBookings(BookingInfo? current, IReadOnlyList<BookingSummary>? upcoming)
    {
        if (current != null)
        {
            // The plural adds "s" for every count except 1. For example, a booking with 1 player
            // ends "(1 player)", and one with 0 or 3 players ends "(0 players)" or "(3 players)".
            // Times use the short-time format after conversion to local time.
            CurrentBookingText.Text = $"{DisplayClock.ToLocal(current.StartAt):t}–{DisplayClock.ToLocal(current.EndAt):t} ({current.Players.Count} player{(current.Players.Count == 1 ? "" : "s")})";
            CurrentBookingText.Foreground = Green;
        }
        else
        {
            CurrentBookingText.Text = "None";
            CurrentBookingText.Foreground = (Brush)FindResource("MutedFg");
        }

        // Sorting by StartAt picks the earliest upcoming booking whatever order the list arrives
        // in. A null or empty list leaves next null, which shows "None".
        var next = upcoming?.OrderBy(b => b.StartAt).FirstOrDefault();
        if (next != null)
        {
            // The "g" format gives the short date and short time, because the next booking may
            // fall on another day.
            UpcomingBookingText.Text = $"{DisplayClock.ToLocal(next.StartAt):g} ({next.PlayerCount} player{(next.PlayerCount == 1 ? "" : "s")})";
            UpcomingBookingText.Foreground = (Brush)FindResource("ControlFg");
        }
        else
        {
            UpcomingBookingText.Text = "None";
            UpcomingBookingText.Foreground = (Brush)FindResource("MutedFg");
        }
    }
}
