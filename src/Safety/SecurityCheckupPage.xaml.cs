/*
 * Shows a security score ring, a headline and two row lists (this computer and the network) built
 * from CheckupItem results, and hides them behind a plan banner whenever SafetyNav reports no
 * plan. Page_Loaded and Page_Unloaded hook and unhook the connection-state, plan and
 * app-activation events, and each re-check goes through Run. Run does either a full pass through
 * SecurityCheckupService.RunAsync or a quick network pass that keeps the device rows already
 * shown. Only one pass runs at a time, and requests made meanwhile fold into a single follow-up.
 * Show renders _items, and Fix rows open a dialog that may perform the fix and then re-check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
	// Security Checkup - the plan-only health check. Grades the computer and the connection live.
	// Re-runs only on user action, on app activation and when the VPN state settles - this page never grades on a timer.
	public partial class SecurityCheckupPage : Page
	{
		/// <summary>
		/// Null means nothing graded is on screen, either locked or before the first pass; re-check
		/// handlers skip while it is null, and Run forces a device pass when it is.
		/// </summary>
		List<CheckupItem> _items;       // the last completed results - never cleared while a run goes on
		bool _active;
		/// <summary>
		/// _running stops passes from overlapping; the _again flags record requests that arrive
		/// mid-pass, OR-ed together so one follow-up covers everything asked for.
		/// </summary>
		bool _running, _again, _againDevice, _againRefresh;
		/// <summary>
		/// Set in ShowFix when PerformFix returns false; App_Activated consumes it with a full
		/// refreshed pass.
		/// </summary>
		bool _recheckDevice;            // re-grade this computer when the app is activated again
		/// <summary>
		/// The last phase seen, so OnStateChanged ignores repeats of the same state.
		/// </summary>
		ConnectPhase _phase;

		public SecurityCheckupPage()
		{
			InitializeComponent();
		}

		void Page_Loaded(object sender, RoutedEventArgs e)
		{
			_active = true;
			_phase = ConnectionStateService.State;

			var back = SafetyNav.BackLabel(this);
			BackButton.Content = back;
			// Strips the leading chevron and spaces so the screen reader hears plain words after
			// "Back to".
			AutomationProperties.SetName(BackButton, "Back to " + back.TrimStart('‹', ' '));

			// Unsubscribing before subscribing means a second Loaded never attaches a handler
			// twice.
			ConnectionStateService.Changed -= OnStateChanged;
			ConnectionStateService.Changed += OnStateChanged;
			SafetyNav.PlanChanged -= OnPlanChanged;
			SafetyNav.PlanChanged += OnPlanChanged;
			var app = Application.Current;
			if (app != null) { app.Activated -= App_Activated; app.Activated += App_Activated; }

			// If a plan turns up later, OnPlanChanged unlocks the page and starts the check.
			if (!SafetyNav.HasPlan) { ShowLocked(); SafetyNav.RefreshPlanAsync(); return; }
			ShowUnlocked();
			Run(device: true, refresh: false);
		}

		void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			_active = false;
			ConnectionStateService.Changed -= OnStateChanged;
			SafetyNav.PlanChanged -= OnPlanChanged;
			var app = Application.Current;
			if (app != null) app.Activated -= App_Activated;
		}

		/// <summary>
		/// Queued on the page's Dispatcher so fields and controls are touched on its thread; the
		/// state is read when the action runs, not when the event fired.
		/// </summary>
		void OnStateChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
		{
			var now = ConnectionStateService.State;
			if (!_active || now == _phase) return;
			_phase = now;
			// Mid is skipped until the phase settles, and only a quick network pass runs, only
			// once results are on screen.
			if (now != ConnectPhase.Mid && _items != null) Run(device: false, refresh: false);
		}));

		// Plan state changed: lock the page or start the check.
		void OnPlanChanged(object sender, EventArgs e)
		{
			if (!_active) return;
			if (!SafetyNav.HasPlan) { ShowLocked(); return; }
			ShowUnlocked();
			Run(device: true, refresh: false);
		}

		void App_Activated(object sender, EventArgs e)
		{
			if (!_active || _items == null) return;
			if (_recheckDevice) { _recheckDevice = false; Run(device: true, refresh: true); return; }
			// Debounce: a pass that finished 3 seconds ago is skipped, while one from 6 seconds
			// ago triggers a quick pass.
			if ((DateTime.UtcNow - _lastRunUtc).TotalSeconds > 5) Run(device: false, refresh: false);
		}

		void Back_Click(object sender, RoutedEventArgs e) => SafetyNav.Back(this);
		void Plans_Click(object sender, RoutedEventArgs e) => SafetyNav.OpenPlans(this);
		void Run_Click(object sender, RoutedEventArgs e) => Run(device: true, refresh: true);

		/// <summary>
		/// Stamped when each pass finishes, failed ones included.
		/// </summary>
		DateTime _lastRunUtc = DateTime.MinValue;

		// ---- running ----

		/// device: re-grade this computer. refresh: re-read everything now.
		/// Re-runs whatever was asked for while a run is in flight.
		async void Run(bool device, bool refresh)
		{
			if (!_active) return;
			if (_running)
			{
				// Queued instead of run; the finishing pass starts the follow-up.
				_again = true;
				_againDevice |= device;
				_againRefresh |= refresh;
				// An explicit refresh shows "Checking…" at once, even though its pass starts
				// later.
				if (refresh) ShowChecking();
				return;
			}
			if (!SafetyNav.HasPlan) { ShowLocked(); return; }           // every way into Run re-checks the plan first
			// A quick pass takes its device rows from _items, so there must be results to keep.
			if (_items == null) device = true;                          // first results: this computer's rows too

			// Already on screen? A background re-check settles in place - no "Checking…".
			bool headline = _items == null || refresh || (device && !SecurityCheckupService.HasFreshDeviceResults);

			// headline is true for first results, an explicit refresh, or a device pass without
			// fresh service results; otherwise the old score stays visible until the new one
			// replaces it.
			_running = true;
			if (headline) ShowChecking();
			List<CheckupItem> items = null;
			try
			{
				if (device)
				{
					items = await SecurityCheckupService.RunAsync(refresh);
				}
				else
				{
					// Quick network pass: keep the standing device rows, re-read the rest.
					var kept = _items.Where(i => i.OnDevice).ToList();
					// Kept device rows come first, and Fill splits rows by OnDevice anyway.
					var quick = await SecurityCheckupService.QuickAsync();
					items = kept.Concat(quick).ToList();
				}
			}
			catch (Exception ex) { VpnLog.Write("Security Checkup failed: " + ex.Message, "Warning"); }
			// Cleared after the catch, so a failed pass can't leave the page stuck as running.
			_running = false;
			_lastRunUtc = DateTime.UtcNow;
			if (!_active || !SafetyNav.HasPlan)
			{
				// Page left or plan gone: back to the plan nudge, and a queued pass has nothing to grade against.
				_again = _againDevice = _againRefresh = false;
				if (_active) ShowLocked();
				return;
			}
			// A failed pass (items null) keeps the previous results; only on a first pass does
			// failure become an empty list, which Show renders as "Couldn't check right now".
			if (items != null || _items == null) _items = items ?? new List<CheckupItem>();
			// With a refresh queued, rendering is skipped so "Checking…" stays until the follow-up
			// finishes.
			if (!(_again && _againRefresh)) Show();
			// Flags are copied and cleared before the follow-up, so it can queue its own.
			if (_again) { bool d = _againDevice, r = _againRefresh; _again = _againDevice = _againRefresh = false; Run(d, r); }
		}

		// Locked (no plan): the rows aren't read or graded - no fake scores.
		void ShowLocked()
		{
			// With _items null, later activations and state changes don't re-check, and the next
			// Run forces a device pass with the headline reset.
			_items = null;
			PlanBanner.Visibility = Visibility.Visible;
			HeroCard.Visibility = Visibility.Collapsed;
			DeviceList.Children.Clear(); NetworkList.Children.Clear();
			DeviceCaption.Visibility = Visibility.Collapsed; NetworkCaption.Visibility = Visibility.Collapsed;
		}

		void ShowUnlocked()
		{
			PlanBanner.Visibility = Visibility.Collapsed;
			HeroCard.Visibility = Visibility.Visible;
		}

		void ShowChecking()
		{
			Tracking.SetText(HeroEyebrow, "CHECKING");
			HeroEyebrow.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
			SetHeadline("Checking…");
			// The ring only resets when there's nothing on screen - a background re-check settles in place.
			if (_items == null) { SetRing(0, "MutedBrush"); ScoreText.Text = "…"; HeroNote.Text = "This PC, the Wi-Fi you're on and your Lanratra settings."; }
			// Disabled while a pass runs; Show re-enables it.
			RunButton.Content = "Checking…";
			RunButton.IsEnabled = false;
		}

		void Show()
		{
			var items = _items;
			// decided counts rows that aren't Unknown; attention counts Problem and Warning rows.
			int decided = items.Count(i => i.State != CheckupState.Unknown);
			int score = SecurityCheckupService.Score(items);
			int attention = items.Count(i => i.State == CheckupState.Problem || i.State == CheckupState.Warning);

			if (decided == 0)
			{
				// Nothing graded: a crash must never read as a score.
				SetRing(0, "MutedBrush"); ScoreText.Text = "–";
				Tracking.SetText(HeroEyebrow, "SCORE");
				HeroEyebrow.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
				SetHeadline("Couldn't check right now");
				HeroNote.Text = "Try again in a moment.";
			}
			else
			{
				// 80 and up is green, 50 to 79 amber, below 50 red; for example, 79 is amber and
				// 49 is red.
				var accent = score >= 80 ? "GreenBrush" : score >= 50 ? "AmberBrush" : "LanratraRedBrush";
				SetRing(score, accent);
				ScoreText.Text = score.ToString();
				Tracking.SetText(HeroEyebrow, "SCORE " + score + "/100");
				HeroEyebrow.SetResourceReference(TextBlock.ForegroundProperty, accent);
				SetHeadline(attention == 1 ? "1 thing to fix" : attention == 0 ? "Everything looks good" : attention + " things to fix");
				HeroNote.Text = attention == 0 ? "This PC, this Wi-Fi and your Lanratra settings all check out."
				                               : "Click a row marked Fix to see how, one step at a time.";
			}
			RunButton.Content = "Check again";
			RunButton.IsEnabled = true;

			// Rows are split by OnDevice into the two sections.
			Fill(DeviceList, DeviceCaption, items.Where(i => i.OnDevice));
			Fill(NetworkList, NetworkCaption, items.Where(i => !i.OnDevice));
		}

		void SetHeadline(string text)
		{
			// Skipping the same text also avoids the live-region event for an unchanged headline.
			if (HeroTitle.Text == text) return;                   // a refresh that reads the same mustn't re-announce
			HeroTitle.Text = text;
			// Raise the live-region announcement so screen readers hear the new headline.
			if (UIElementAutomationPeer.FromElement(HeroTitle) is AutomationPeer p)
				p.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
		}

		void Fill(StackPanel list, TextBlock caption, IEnumerable<CheckupItem> items)
		{
			list.Children.Clear();
			foreach (var item in items) list.Children.Add(RowFor(item));
			// A section with no rows hides its caption as well.
			caption.Visibility = list.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		UIElement RowFor(CheckupItem item)
		{
			var row = new Grid();
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var dot = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Top,
			                        Margin = new Thickness(0, 6, 14, 0) };
			dot.SetResourceReference(Shape.FillProperty, ToneKey(item.State));
			row.Children.Add(dot);

			var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			var title = new TextBlock { Text = item.Title };
			title.Style = (Style)FindResource("RowTitle");
			var note = new TextBlock { Text = item.Detail ?? "" };
			note.Style = (Style)FindResource("RowNote");
			text.Children.Add(title);
			text.Children.Add(note);
			Grid.SetColumn(text, 1);
			row.Children.Add(text);

			// For example "Title, worth a look. Detail" is read for a Warning row.
			var automationName = item.Title + ", " + StateWord(item.State) + ". " + item.Detail;
			// Rows that need no fix are plain bordered cards; rows that need one become buttons
			// with a "Fix ›" label.
			if (!item.NeedsFix)
			{
				var plain = new Border
				{
					CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 13, 16, 13), Margin = new Thickness(0, 0, 0, 6),
					BorderThickness = new Thickness(1), Child = row
				};
				plain.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
				plain.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
				AutomationProperties.SetName(plain, automationName);
				return plain;
			}

			var fixText = new TextBlock { Text = "Fix ›", VerticalAlignment = VerticalAlignment.Center,
			                              Margin = new Thickness(16, 0, 0, 0), FontSize = 13 };
			fixText.SetResourceReference(TextBlock.FontFamilyProperty, "PoppinsSemiBold");
			fixText.SetResourceReference(TextBlock.ForegroundProperty, "RedTextBrush");
			Grid.SetColumn(fixText, 2);
			row.Children.Add(fixText);

			// The whole row is the button's content, so clicking anywhere opens the fix.
			var button = new Button { Content = row, Style = (Style)FindResource("SettingsRowButton") };
			AutomationProperties.SetName(button, automationName + " Fix");
			button.Click += (s, e) => ShowFix(item);
			return button;
		}

		static string ToneKey(CheckupState state)
		{
			switch (state)
			{
				case CheckupState.Good: return "GreenBrush";
				case CheckupState.Warning: return "AmberBrush";
				case CheckupState.Problem: return "LanratraRedBrush";
				default: return "MutedBrush";
			}
		}

		static string StateWord(CheckupState state)
		{
			switch (state)
			{
				case CheckupState.Good: return "good";
				case CheckupState.Warning: return "worth a look";
				case CheckupState.Problem: return "problem";
				default: return "not checked";
			}
		}

		async void ShowFix(CheckupItem item)
		{
			try
			{
				if (item.Fix == CheckupFix.None)
				{
					// No automatic fix: the steps are shown and the dialog just closes.
					await LanratraDialog.TellAsync(DialogTone.Neutral, null, item.Title, item.HowToFix, "Got it", null);
					return;
				}
				bool go = await LanratraDialog.ConfirmAsync(new LanratraDialogOptions
				{
					Tone = DialogTone.Neutral, Title = item.Title, Body = item.HowToFix, PrimaryLabel = SecurityCheckupService.FixLabel(item.Fix), CancelLabel = "Not now"
				});
				if (!go) return;
				// When PerformFix returns false, a full re-check waits for the next app
				// activation; otherwise a quick pass runs after a 600 ms wait.
				if (!SecurityCheckupService.PerformFix(item.Fix)) { _recheckDevice = true; return; }
				await Task.Delay(600);
				// A quick pass keeps the existing device rows, so only network rows are re-read
				// here.
				if (_active) Run(device: false, refresh: false);
			}
			catch (Exception ex) { VpnLog.Write("Security Checkup fix failed: " + ex.Message, "Warning"); }
		}

		// Score is 0..100: empty arc at 0, full circle at 100, clockwise from 12 o'clock, centred in the 104px canvas.
		void SetRing(int score, string brushKey)
		{
			RingArc.SetResourceReference(Shape.StrokeProperty, brushKey);
			// Zero draws no arc, and 100 uses a full ellipse, since an arc that starts and ends at
			// the same point draws nothing.
			if (score <= 0) { RingArc.Data = null; return; }
			if (score >= 100) { RingArc.Data = new EllipseGeometry(new Point(52, 52), 48, 48); return; }
			// Score to radians: 25 gives 90°, so the end is (100, 52), at 3 o'clock.
			double a = score * 3.6 * Math.PI / 180.0;
			var end = new Point(52 + 48 * Math.Sin(a), 52 - 48 * Math.Cos(a));
			// Starts at the top of the 48-radius circle centred at (52, 52).
			var figure = new PathFigure { StartPoint = new Point(52, 4), IsClosed = false, IsFilled = false };
			// The large-arc flag is set above 50; for example, 75 ends at (4, 52) and needs the
			// long way round.
			figure.Segments.Add(new ArcSegment(end, new Size(48, 48), 0,
			                                   score > 50, SweepDirection.Clockwise, true));
			var geo = new PathGeometry();
			geo.Figures.Add(figure);
			RingArc.Data = geo;
		}
	}
}
