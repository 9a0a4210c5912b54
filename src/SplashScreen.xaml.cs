/*
 * Runs the startup window. It builds its static content in the constructor, starts the entrance
 * motion on Loaded, then boots in two strands at once: SDK initialisation with retries, followed
 * for a signed-in user by a subscription sync and a locations load, and a minimum show-time hold.
 * Only the hold gates the hand-off, so HandOff opens the container window on the login or main
 * page whether or not the boot steps have finished. The _handedOff flag is the shared state that
 * stops later status updates and the late map reveal. The splash then finishes its bar and fades
 * out on the next window's first frame, or after a grace timeout, and closes itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Atom.Core.Models;
using Atom.SDK.Net;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Properties;
using Lanratra.VPN.Services;
using Lanratra.VPN.Utils;

namespace Lanratra.VPN
{
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// Read once for the type and passed to the SDK configuration in InitializeAtomSDKAsync.
        /// </summary>
        private static readonly string SECRET_KEY = ApiConfig.AtomSdkSecretKey;

        // --- Timings, in milliseconds ---------------------------------------
        private const int MinOnScreenMs = 1600;
        /// <summary>
        /// Used twice: SetStatusAsync holds each label this long, and HoldMinimumsAsync holds the
        /// last label this long before hand-off.
        /// </summary>
        private const int MinStatusMs = 600;          // no step label flickers past
        /// <summary>
        /// The fill animation stops at 92% of the width and holds there until CompleteBar runs the
        /// last 8% in BarFinishMs.
        /// </summary>
        private const double BarRestingFill = 0.92;   // the bar idles here, then finishes on hand-off
        private const int BarFillMs = 2400;
        private const int BarFinishMs = 260;
        /// <summary>
        /// With three attempts there are at most two waits of this length, so a failing
        /// initialisation takes over ten seconds; the hand-off does not wait for it.
        /// </summary>
        private const int RetryMs = 5000;
        private const int FirstFrameGraceMs = 10000;  // an upper bound on the wait, not a delay (see FadeOutWhenReady)
        private const int FirstFrameSettleMs = 300;   // after ContentRendered, for the pass that paints
        private const int MaxConfigAttempts = 3;      // first try plus two retries

        private string _logFileName;
        /// <summary>
        /// Starts when the field initialiser runs at construction, so MinOnScreenMs and every
        /// logged timing count from then rather than from Loaded.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Read once. When false, StartMotion does nothing, the map appears in 0 ms, CompleteBar
        /// jumps the bar to full and FadeOut closes at once.
        /// </summary>
        private readonly bool _animate = SystemParameters.ClientAreaAnimation;

        private static readonly KeySpline RiseSpline = Spline(0.2, 0.7, 0.3, 1.0);  // the wordmark, tagline and bar rise in
        private static readonly KeySpline FillSpline = Spline(0.05, 0.6, 0.2, 1.0); // the bar runs, fast then breathing, one pass
        /// <summary>
        /// Set at construction, so the first SetStatusAsync only waits if it comes within
        /// MinStatusMs of the window being built.
        /// </summary>
        private DateTime _statusSinceUtc = DateTime.UtcNow;
        /// <summary>
        /// Set only in HandOff. Once true it stops status changes and the map reveal, and any
        /// second HandOff call returns at once.
        /// </summary>
        private bool _handedOff;

        public SplashScreen()
        {
            // Parsed once, frozen, shared.
            Resources["MapLandBrush"] = Frozen(0x1D, 0x1D, 0x25);
            Resources["MapStrokeBrush"] = Frozen(0x26, 0x26, 0x2F);
            Resources["MapGraticuleBrush"] = Frozen(0x1C, 0x1C, 0x24);

            StartupTrace.Mark("Splash ctor: enter");
            InitializeComponent();
            StartupTrace.Mark("Splash ctor: InitializeComponent done");
            // Any LogMessage before this point writes nothing, because LogMessage needs
            // _logFileName to be set.
            InitializeLogging();

            // The fill is the one splash colour that is a brand colour.
            var fill = new LinearGradientBrush(Color.FromRgb(0xE8, 0x17, 0x2E), Color.FromRgb(0xFF, 0x54, 0x68), 0);
            fill.Freeze();
            BarFill.Background = fill;

            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            CornerLeft.Text = $"Lanratra VPN {v.Major}.{v.Minor}.{v.Build} · Windows";

            // The count is the cached snapshot the user had before this launch;
            // without one the right corner shows only the support line.
            var cached = LocationsService.SnapshotCount();
            // For example, a snapshot of 57 shows "57 locations · 24/7 support"; 0 or less shows
            // the support line alone.
            CornerRight.Text = cached > 0 ? $"{cached} locations · 24/7 support" : "24/7 support";
            StartupTrace.Mark("Splash ctor: done");

            // Runs before the window is shown, so the splash first appears at the saved place
            // instead of moving there.
            PlaceLikeMainWindow();

            Loaded += (s, e) =>
            {
                LogMessage("Window loaded at " + _clock.ElapsedMilliseconds + " ms");
                StartMotion();
                // Not awaited, so the handler returns and the dispatcher can draw the first frame
                // while boot runs.
                _ = BootAsync();
            };
            ContentRendered += (s, e) =>
            {
                LogMessage("First paint at " + _clock.ElapsedMilliseconds + " ms");
                // After the first frame: the map geometry is parsed off the
                // startup path, then shown.
                _ = ShowMapAsync();
            };
        }

        /// <summary>
        /// Every failure is caught and logged as a warning, so a map that cannot be drawn never
        /// stops the boot or the hand-off.
        /// </summary>
        private async Task ShowMapAsync()
        {
            try
            {
                StartupTrace.Mark("Map: WarmAsync start (parses ~1 MB of path data)");
                await WorldMapView.WarmAsync();
                StartupTrace.Mark("Map: WarmAsync done");
                LogMessage("Map geometry ready at " + _clock.ElapsedMilliseconds + " ms");
                // WarmAsync may finish after the splash has started fading; building the view then
                // would only add work to a closing window.
                if (_handedOff) return; // boot beat the map; nothing left to reveal
                var map = new WorldMapView
                {
                    Zoom = 0.12333333333333334, FocusLat = 24, FocusLon = 10,
                    Anchor = new Point(0.5, 0.52),
                    Opacity = 0
                };
                StartupTrace.Mark("Map: WorldMapView constructed");
                MapHost.Child = map;
                // Rendered once while still transparent, so the fade reveals a drawn map and not
                // an empty control.
                map.Render(ConnectPhase.Off, null, null, null, "");
                StartupTrace.Mark("Map: first Render() returned");
                // With motion off the duration is 0, so the map goes straight to full opacity.
                map.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1,
                    TimeSpan.FromMilliseconds(_animate ? 200 : 0)));
            }
            catch (Exception ex)
            {
                LogMessage("Map not drawn: " + ex.Message, LogLevel.Warning);
            }
        }

        // --- Motion: staggered entries + ambient drift ----------------------
        // Opacity + a single small translate only, plus one slow halo pulse.

        private void StartMotion()
        {
            if (!_animate) return; // Reduce Motion: everything is already at rest

            // Entries start at 0, 120, 200 and 280 ms and each runs 700 ms, so the status line
            // settles last, at 980 ms.
            RiseIn(LogoBlock, LogoRise, 0);
            RiseIn(Tagline, TaglineRise, 120);
            RiseIn(Bar, BarRise, 200);
            RiseIn(Status, StatusRise, 280);

            // The bar: fast at first then gently, one pass to a rest that waits
            // for the app.
            BarScale.ScaleX = 0;
            // One pass to BarRestingFill; Curve's HoldEnd keeps the bar at that width until
            // CompleteBar replaces the animation.
            BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, Curve(0, BarRestingFill, BarFillMs, FillSpline));

            // The halo behind the mark: scale breathing 1.0 <-> 1.25 and
            // opacity 0.35 <-> 0.08 on a 4500 ms sine ease-in-out round.
            var breathe = new System.Windows.Media.Animation.DoubleAnimation(1, 1.25, TimeSpan.FromMilliseconds(4500))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            };
            // The same animation drives both axes, so the halo scales evenly in X and Y.
            HaloScale.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
            HaloScale.BeginAnimation(ScaleTransform.ScaleYProperty, breathe);
            // Runs on the same 4500 ms round as the scale and starts with it, so the halo is
            // faintest when it is largest.
            Halo.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.35, 0.08, TimeSpan.FromMilliseconds(4500))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            });

            // The map behind them drifts slowly, back and forth.
            MapDrift.BeginAnimation(TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, -22, TimeSpan.FromSeconds(40))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = new System.Windows.Media.Animation.SineEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                    }
                });
        }

        /// <summary>
        /// The start values are set before animating because the animations have a begin delay;
        /// without them the element would show at full opacity and in place until its delay ran
        /// out.
        /// </summary>
        private static void RiseIn(UIElement element, TranslateTransform rise, int delayMs)
        {
            // Rises 14 px while fading in.
            element.Opacity = 0;
            rise.Y = 14;
            element.BeginAnimation(OpacityProperty, Curve(0, 1, 700, RiseSpline, delayMs));
            rise.BeginAnimation(TranslateTransform.YProperty, Curve(14, 0, 700, RiseSpline, delayMs));
        }

        /// <summary>
        /// Frozen so one static spline can be shared by every animation that uses it.
        /// </summary>
        private static KeySpline Spline(double x1, double y1, double x2, double y2)
        {
            var s = new KeySpline(x1, y1, x2, y2);
            s.Freeze();
            return s;
        }

        /// <summary>
        /// A discrete key at time zero pins the start value, and the spline key reaches the end
        /// value at the full duration. For example, Curve(14, 0, 700, RiseSpline, 120) starts at
        /// 120 ms and lands on 0 at 820 ms, then HoldEnd keeps it there.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames Curve(double from, double to, int durationMs, KeySpline spline, int beginMs = 0)
        {
            var duration = TimeSpan.FromMilliseconds(durationMs);
            var animation = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = TimeSpan.FromMilliseconds(beginMs),
                Duration = new Duration(duration),
                FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
            };
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(duration), spline));
            return animation;
        }

        // --- Boot: a minimum show-time and a recorded hand-off --------------
        // (Atom init → subscription → first locations call)

        private async Task BootAsync()
        {
            // Not awaited: the boot steps and the show-time hold run side by side, and only the
            // hold decides when HandOff runs.
            _ = RunBootStepsAsync();
            await HoldMinimumsAsync();
            // Sign-in is read from the token at hand-off time, so it reflects whatever the boot
            // steps have done by then.
            HandOff(!string.IsNullOrEmpty(AuthTokenManager.CurrentToken));
        }

        private async Task RunBootStepsAsync()
        {
            try
            {
                var atomInit = InitialiseWithRetriesAsync();
                // Stored before it is awaited, so code that reads AtomHelper.SdkInitialization
                // later sees this same task, even if the splash has already handed off.
                AtomHelper.SdkInitialization = atomInit;

                // wait for initialization to complete
                await atomInit;

                // A signed-out user skips the subscription and locations steps.
                if (!AuthTokenManager.IsLoggedIn)
                    return;

                await SetStatusAsync("Checking your subscription");
                // Wrapped in Swallow so that a failed sync still lets the locations step run.
                await Swallow(SubscriptionSyncService.SyncNowAsync());

                await SetStatusAsync("Finding the fastest server");
                // Not awaited; the label stays on this step until the hand-off.
                _ = LocationsService.LoadAsync(false);
            }
            catch (System.Exception ex) { LogMessage("Boot failed: " + ex.Message, LogLevel.Error); }
        }

        // One initialisation plus two retries.
        private async Task<bool> InitialiseWithRetriesAsync()
        {
            // For example, attempts 1 and 2 fail, each followed by the retry label and a RetryMs
            // wait; attempt 3 then fails and returns false with no wait after it.
            for (var attempt = 1; attempt <= MaxConfigAttempts; attempt++)
            {
                if (await InitializeAtomSDKAsync()) return true;
                if (attempt < MaxConfigAttempts)
                {
                    await SetStatusAsync("Could not reach Lanratra · retrying");
                    await Task.Delay(RetryMs);
                    await SetStatusAsync("Starting up");
                }
            }
            return false;
        }

        // Sets the step label, holding the previous one at least MinStatusMs.
        private async Task SetStatusAsync(string text)
        {
            if (_handedOff) return;
            // For example, a label set 200 ms ago waits another 400 ms before it is replaced.
            var shown = (int)(DateTime.UtcNow - _statusSinceUtc).TotalMilliseconds;
            if (shown < MinStatusMs) await Task.Delay(MinStatusMs - shown);
            // Checked again because HandOff can run during the delay, and after that the label
            // must not change.
            if (_handedOff) return;
            Status.Text = text;
            _statusSinceUtc = DateTime.UtcNow;
        }

        // Whatever part of the minimum show-time and the status hold
        // hasn't already been spent.
        private async Task HoldMinimumsAsync()
        {
            var statusHeld = (int)(DateTime.UtcNow - _statusSinceUtc).TotalMilliseconds;
            // The longer of the two remaining holds. At 1000 ms with a label set 100 ms ago this
            // is max(500, 600) = 600 ms; if both are already spent, it is negative and there is no
            // wait.
            var remaining = Math.Max(MinStatusMs - statusHeld, MinOnScreenMs - (int)_clock.ElapsedMilliseconds);
            if (remaining > 0) await Task.Delay(remaining);
        }

        // Boot must reach its hand-off whatever one step does.
        private async Task Swallow(Task work)
        {
            // Any exception from the awaited task is logged as a warning and not thrown on.
            try { await work; }
            catch (Exception ex) { LogMessage("Boot step failed: " + ex.Message, LogLevel.Warning); }
        }

        // --- The window takes the main window's saved place -----------------
        // A user with saved placement must not open the app in two different
        // places.

        private void PlaceLikeMainWindow()
        {
            try
            {
                var settings = Properties.Settings.Default;
                // A maximised saved state leaves the splash at its XAML size and startup location.
                if (settings.WindowMaximised) return;
                ApplySavedBounds(this, settings);
            }
            catch (Exception ex)
            {
                LogMessage("Placement not restored: " + ex.Message, LogLevel.Warning);
            }
        }

        /// <summary>The saved size and position, for the splash and the main window alike.</summary>
        internal static void ApplySavedBounds(Window window, Properties.Settings settings)
        {
            // A saved size smaller than 900 × 600 in either dimension is ignored, and then both
            // width and height keep their defaults.
            if (settings.WindowWidth >= 900 && settings.WindowHeight >= 600)
            {
                window.Width = settings.WindowWidth;
                window.Height = settings.WindowHeight;
            }

            // The position is applied only when both coordinates are non-negative and the top-left
            // corner lies in some screen's working area; otherwise the window's own startup
            // location stands.
            if (settings.WindowLeft >= 0 && settings.WindowTop >= 0 && IsOnAScreen(settings.WindowLeft, settings.WindowTop))
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = settings.WindowLeft;
                window.Top = settings.WindowTop;
            }
        }

        // A saved position only counts if it would be visible (off a removed
        // monitor, start where the main window would have).
        private static bool IsOnAScreen(double left, double top)
        {
            // The coordinates are cut to whole numbers before being tested against each working
            // area.
            var point = new System.Drawing.Point((int)left, (int)top);
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                if (screen.WorkingArea.Contains(point)) return true;
            return false;
        }

        // --- Hand-off ------------------------------------------------------

        private void HandOff(bool signedIn)
        {
            if (_handedOff) return;
            // Set before any work, so a failure below still blocks a second hand-off.
            _handedOff = true;

            StartupTrace.Mark("HandOff: enter");
            LogMessage("Hand-off after " + _clock.ElapsedMilliseconds + " ms, signed in: " + signedIn);

            Window next;
            try
            {
                var before = _clock.ElapsedMilliseconds;
                StartupTrace.Mark("HandOff: constructing MainContainerWindow");
                var container = new MainContainerWindow();
                StartupTrace.Mark("HandOff: MainContainerWindow constructed");
                LogMessage("Container window constructed in " + (_clock.ElapsedMilliseconds - before) + " ms");

                // MainWindow goes in first, so Application.MainWindow names the
                // container once the splash is gone. Topmost keeps the splash
                // over it while the two share the screen.
                System.Windows.Application.Current.MainWindow = container;
                // Kept on top while the container paints behind it, until the fade closes the
                // splash.
                Topmost = true;
                var before2 = _clock.ElapsedMilliseconds;
                container.Show();
                StartupTrace.Mark("HandOff: Show() returned");
                LogMessage("Show() returned in " + (_clock.ElapsedMilliseconds - before2) + " ms");

                var before3 = _clock.ElapsedMilliseconds;
                // The first page is built before the fade is wired, so the logged time covers page
                // construction.
                if (signedIn) container.NavigateToMainVPNPage();
                else container.NavigateToLoginPage();
                LogMessage("First page built in " + (_clock.ElapsedMilliseconds - before3) + " ms");

                StartupTrace.Mark("HandOff: first page built");
                next = container;
            }
            catch (Exception ex)
            {
                LogMessage("Could not open the next window: " + ex.Message, LogLevel.Error);
                // With no next window to show, the application is shut down instead of leaving the
                // splash on screen.
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Lift on the new window's first frame — not a fixed delay.
            FadeOutWhenReady(next);
        }

        /// <summary>
        /// Two routes reach Finish: the ContentRendered handler after a short settle, and the grace
        /// timer. The lifted flag makes whichever comes first win and turns the other into a no-op.
        /// </summary>
        private void FadeOutWhenReady(Window next)
        {
            // Wait for the next window's first drawn frame, but never past
            // FirstFrameGraceMs.
            var lifted = false;
            // Declared before it is assigned so the handler can refer to itself and unsubscribe.
            EventHandler rendered = null;
            var grace = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(FirstFrameGraceMs)
            };

            void Finish(string reason)
            {
                if (lifted) return;
                lifted = true;
                grace.Stop();
                // Both removals in this method are harmless if the handler is already gone, so
                // Finish can run from either route.
                next.ContentRendered -= rendered;
                StartupTrace.Mark("Splash: lifting (" + reason + ")");
                LogMessage("Next window ready at " + _clock.ElapsedMilliseconds + " ms (" + reason + ")",
                    reason == "first-frame" ? LogLevel.Info : LogLevel.Warning);
                CompleteBar();
                FadeOut();
            }

            rendered = (s, e) =>
            {
                next.ContentRendered -= rendered;
                // Not this event itself: give the painting pass a moment to settle.
                var settle = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
                {
                    Interval = TimeSpan.FromMilliseconds(FirstFrameSettleMs)
                };
                // The timer stops itself, so it ticks once.
                settle.Tick += (s2, e2) => { settle.Stop(); Finish("first-frame"); };
                settle.Start();
            };

            // Diagnostic only: marks the real first frame.
            EventHandler observed = null;
            observed = (s, e) =>
            {
                next.ContentRendered -= observed;
                StartupTrace.Mark("Window: ContentRendered (real first frame)");
            };
            // Subscribed before rendered, so the trace mark comes ahead of the settle timer being
            // started.
            next.ContentRendered += observed;

            next.ContentRendered += rendered;
            // If the window never draws, the splash lifts at 10000 ms with a warning instead of
            // staying up.
            grace.Tick += (s, e) => Finish("grace-timeout, window had not drawn");
            grace.Start();
        }

        // One pass to the end of the bar.
        private void CompleteBar()
        {
            // Without motion the bar jumps to full, since no animation runs.
            if (!_animate)
            {
                BarScale.ScaleX = 1;
                return;
            }
            // With only a target value, the animation starts from the bar's current width, so a
            // hand-off before the fill has reached 0.92 finishes from wherever the bar is.
            BarScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(BarFinishMs))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                });
        }

        // A short fade rather than a hard cut.
        private void FadeOut()
        {
            // Without motion the window closes at once.
            if (!_animate)
            {
                Close();
                return;
            }
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            // The window is only closed once the fade has finished, so the fade is seen in full.
            fade.Completed += (s, e) => Close();
            Root.BeginAnimation(OpacityProperty, fade);
        }

        private async Task<bool> InitializeAtomSDKAsync()
        {
            // Task.Run keeps SDK initialisation off the UI thread, and every exception inside it
            // becomes a false result.
            return await Task.Run(() =>
            {
                try
                {
                    var configuration = new AtomConfiguration(SECRET_KEY, "AtomSDKService", "LanratraVPN", "LanratraVPN")
                    {
                        PersistVPNDetails = true
                    };

                    AtomManager manager = AtomManager.Initialize(configuration);
                    // A null manager is turned into an exception so that it takes the same logged,
                    // false-returning path as any other failure.
                    if (manager == null)
                        throw new Exception("AtomManager.Initialize returned null");

                    AtomHelper.SetAtomManagerInstance(manager);
                    LogMessage("SDK initialised", LogLevel.SDK);

                    // Not awaited and with its own catch, so a preload failure is logged but never
                    // changes the true result.
                    _ = Task.Run(async () =>
                    {
                        try { await AtomHelper.PreloadLocationDataAsync(); }
                        catch (Exception ex) { LogMessage("Preload failed: " + ex.Message, LogLevel.Warning); }
                    });

                    return true;
                }
                catch (Exception ex)
                {
                    // The inner exception's message is added after " / " when there is one.
                    LogMessage("SDK initialisation failed: " + ex.Message + (ex.InnerException != null ? " / " + ex.InnerException.Message : ""), LogLevel.Error);
                    return false;
                }
            });
        }

        // -----------------------------------------------------------------

        private void Minimise_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        /// <summary>
        /// Ends the whole application, not just the splash, which also stops any boot still in
        /// progress.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { Application.Current.Shutdown(); }

        /// <summary>
        /// A frozen brush can be shared by every element that uses the resource.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // --- local logging -------------------------------------------------

        private void InitializeLogging()
        {
            try
            {
                // A folder under the roaming application-data directory; CreateDirectory does
                // nothing if it already exists.
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanratraVPN", "Logs");
                Directory.CreateDirectory(folder);
                // One file per launch, named by local start time to the second, so two launches in
                // the same second share a name.
                _logFileName = Path.Combine(folder,
                    "SplashScreen_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                LogMessage("Splash started");
            }
            catch (Exception) { /* logging must never be what breaks boot */ }
        }

        private void LogMessage(string message, LogLevel level = LogLevel.Info)
        {
            // Each line carries a local timestamp and the level name in brackets before the
            // message.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
            if (!string.IsNullOrEmpty(_logFileName))
                SafeFileLogger.AppendLine(_logFileName, line);
        }

        /// <summary>
        /// The level is only written out as text in each log line.
        /// </summary>
        private enum LogLevel { Info, Warning, Error, SDK }
    }
}
