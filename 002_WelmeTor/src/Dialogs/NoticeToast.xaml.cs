/*
 * A notification window that is shown on every screen, closes itself after a timer (12 seconds by
 * default) and can carry one or two action buttons. Closing happens in two phases: OnClosing
 * cancels the first close request, plays a fade-out, and then closes the window again. While the
 * window is open, it joins a right-edge stack on its TargetScreen and stays topmost. TargetScreen
 * has to be set before the window is shown, because the stack reads it in OnSourceInitialized.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Dialogs;

/// <summary>
/// 画面の右端に積み重ねて表示し、一定時間後に自動で閉じる通知用の小窓。
/// </summary>
public partial class NoticeToast : Window
{
	private static readonly TimeSpan AutoCloseAfter = TimeSpan.FromSeconds(12);

	private readonly DispatcherTimer _autoCloseTimer;
	private bool _fadeOutDone;

	internal System.Windows.Forms.Screen? TargetScreen { get; set; }

	public NoticeToast(string title, string message)
		: this(title, message, AutoCloseAfter)
	{
	}

	public NoticeToast(string title, string message, TimeSpan autoCloseAfter)
	{
		BrandPalette.ApplyTo(this);
		InitializeComponent();

		TitleText.Text = title;
		MessageText.Text = message;

		_autoCloseTimer = new DispatcherTimer { Interval = autoCloseAfter };
		// A timer tick calls Close, so an auto-close also goes through the fade-out in OnClosing.
		_autoCloseTimer.Tick += (_, _) => Close();
		_autoCloseTimer.Start();

		Loaded += (_, _) => UiAnimations.PlayToastEntrance(RootBorder, SlideTransform, false);
	}

	/// <summary>各画面に通知を出す。操作（クリック）を待たず自動で閉じる。</summary>
	public static void Show(string title, string message)
	{
		MultiScreenWindowSet<NoticeToast>.Open(
			screen => new NoticeToast(title, message) { TargetScreen = screen },
			(toast, screen) => ScreenPlacement.ShowUnactivatedOnScreen(toast, screen));
	}

	/// <summary>
	/// 自動クローズ時間を呼び出し側から指定し、ボタンを持つ通知を各画面に出す。
	/// いずれかの画面でボタンが押されると、全画面の通知を閉じてから対応する処理を呼ぶ。
	/// </summary>
	public static void ShowWithActions(
		string title,
		string message,
		TimeSpan autoCloseAfter,
		string primaryLabel,
		Action onPrimary,
		string? secondaryLabel = null,
		Action? onSecondary = null)
	{
		// The variable is declared first so that Press, which captures it, can reach the set after
		// Open returns; before that, set?. finds null and closes nothing.
		MultiScreenWindowSet<NoticeToast>? set = null;
		set = MultiScreenWindowSet<NoticeToast>.Open(
			screen => BuildActionToast(screen),
			(toast, screen) => ScreenPlacement.ShowUnactivatedOnScreen(toast, screen));

		NoticeToast BuildActionToast(System.Windows.Forms.Screen screen)
		{
			var toast = new NoticeToast(title, message, autoCloseAfter) { TargetScreen = screen };
			toast.ActionsRow.Visibility = Visibility.Visible;
			toast.PrimaryAction.Content = primaryLabel;
			void Press(Action? action)
			{
				// Every screen's toast is asked to close before the action runs, so each toast is
				// still fading out while the callback executes.
				set?.CloseAll();
				action?.Invoke();
			}
			toast.PrimaryAction.Click += (_, _) => Press(onPrimary);
			// With no secondary label, the second button stays hidden and onSecondary is never
			// wired.
			if (secondaryLabel is not null)
			{
				toast.SecondaryAction.Content = secondaryLabel;
				toast.SecondaryAction.Visibility = Visibility.Visible;
				toast.SecondaryAction.Click += (_, _) => Press(onSecondary);
			}
			return toast;
		}
	}

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		// This branch runs only once. The second Close, which comes from the fade callback, skips
		// it and really closes the window.
		if (!_fadeOutDone)
		{
			// すぐ閉じずに一度だけ退場アニメを再生し、終了後に本当に閉じる。
			e.Cancel = true;
			_fadeOutDone = true;
			UiAnimations.FadeOutThen(RootBorder, () => Close());
		}
		base.OnClosing(e);
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		// 対象画面（TargetScreen）の右端に積み重ね位置を登録し、最前面を保つ
		ToastStack.RightEdge.Add(this, TargetScreen);
		OverlayTopmostGuard.Attach(this);
	}

	protected override void OnClosed(EventArgs e)
	{
		// Stops the timer so a late tick cannot call Close on a window that is already closed.
		_autoCloseTimer.Stop();
		base.OnClosed(e);
		ToastStack.RightEdge.Remove(this);
	}
}
