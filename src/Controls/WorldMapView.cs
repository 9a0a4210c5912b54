using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Lanratra.VPN.Services;
using Path = System.Windows.Shapes.Path;

namespace Lanratra.VPN.Controls
{
    /// <summary>
    /// An animated map drawn as three side-by-side copies of a Mercator world, with a pin, halo,
    /// ripple, glow and label laid over them in one shared marker layer.
    /// </summary>
    public class WorldMapView : Canvas
    {
        private const double Scale = 1500.0;
        /// <summary>
        /// One full turn of longitude in map points: 1500 × 2π ≈ 9425, the span by which the three
        /// copies are offset and positions are folded.
        /// </summary>
        private const double WorldWidth = Scale * System.Math.PI * 2;
        /// <summary>
        /// Half of the glow's 320-point side at zoom 1, used to centre it on the pin.
        /// </summary>
        private const double GlowRadius = 160;

        private static readonly object _geometryLock = new object();
        /// <summary>
        /// Volatile and assigned last in LoadGeometry, so a reader that sees it non-null also sees
        /// the land, graticule, centres and extents that were stored before it.
        /// </summary>
        private static volatile Dictionary<string, Geometry> _countries;
        private static Geometry _land;
        private static Geometry _graticule;

        /// <summary>Centre per country, longitude as X and latitude as Y.</summary>
        private static Dictionary<string, Point> _centres;

        /// <summary>Bounds of each country's largest ring, in map points.</summary>
        private static Dictionary<string, Rect> _extents;

        /// <summary>Leave a little margin around the country rather than touching the view edges.</summary>
        private const double FitMargin = 1.35;

        /// <summary>
        /// FitZoom never takes the zoom below this fraction of the caller's: with a zoom of 2 the
        /// floor is 0.7.
        /// </summary>
        private const double MinFitFactor = 0.35;
        private const double HaloRadius = 17;
        private const double PinRadius = 7;
        private const int TravelMinMs = 420;
        private const int TravelMaxMs = 900;
        private const int MarkerFadeOutMs = 140;
        private const int MarkerFadeInMs = 220;
        /// <summary>
        /// Offsets that keep the ripple centred as it grows; each is half of the animated size, so
        /// 16 to 52 wide moves its corner from 8 to 26 points off the pin.
        /// </summary>
        private const double RippleFrom = 8;
        private const double RippleTo = 26;

        public double Zoom { get; set; } = 1;

        /// <summary>Latitude the camera settles on when there is no fix.</summary>
        public double? FocusLat { get; set; }

        /// <summary>
        /// Longitude the camera settles on when there is no fix; both FocusLat and FocusLon must be
        /// set for anything to be laid out.
        /// </summary>
        public double? FocusLon { get; set; }

        /// <summary>Where the fix lands in the view, as fractions of its width and height.</summary>
        /// <remarks>
        /// Unset, the fix lands two-thirds across and half way down, or at the centre of the
        /// width and 30% down when the zoom is below 1.
        /// </remarks>
        public Point? Anchor { get; set; }

        // Three copies keep the wrap seamless while the map travels east-west.
        private readonly Canvas[] _copies = new Canvas[3];
        /// <summary>
        /// One highlight per copy, so the outline shows on whichever copy is on screen.
        /// </summary>
        private readonly Path[] _highlights = new Path[3];

        private readonly Ellipse _glow = new Ellipse();
        private readonly Ellipse _halo = new Ellipse();
        private readonly Ellipse _ripple = new Ellipse();
        private readonly Ellipse _pin = new Ellipse();
        private readonly Border _pill = new Border();
        private readonly TextBlock _pillText = new TextBlock();
        private readonly Canvas _markers = new Canvas();

        private Storyboard _rippleLoop;
        private double _pinX;
        private double _pinY;
        /// <summary>
        /// Starts at -1 so the first ApplyCamera always sets the glow size.
        /// </summary>
        private double _glowSize = -1;

        // Travel
        private int _travelToken;
        /// <summary>
        /// True from the start of a glide until it arrives or is replaced by a jump; with _destX
        /// and _destY it lets HeadingFor recognise a repeat request.
        /// </summary>
        private bool _travelling;
        private double _destX;
        private double _destY;

        // Last painted state, so re-renders with nothing changed are free.
        private bool _painted;
        private ConnectPhase _paintedPhase;
        private string _paintedCountry;
        private string _paintedLabel;

        private double _zoom = 1;
        private double? _lat;
        private double? _lon;
        private string _country;
        private ConnectPhase _phase;
        private string _label = "";
        /// <summary>
        /// Stays false until the first arrival, so the first fix jumps instead of gliding.
        /// </summary>
        private bool _placed;

        public WorldMapView()
        {
            ClipToBounds = true;
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            EnsureGeometry();
            BuildLayers();
            // A resize re-lays out with no glide, so the map stays under the pin as the window
            // changes.
            SizeChanged += (s, e) => Place(false);
        }

        /// <summary>Reads and parses the landmass off the thread that needs it.</summary>
        public static Task WarmAsync()
        {
            // Once the data is loaded this returns a completed task, and concurrent loads are
            // serialised by the lock in EnsureGeometry.
            return _countries == null ? Task.Run(() => { EnsureGeometry(); }) : Task.FromResult(true);
        }

        /// <summary>
        /// Double-checked load: the unlocked test is cheap once loaded, and the second test inside
        /// the lock stops two threads both parsing the file.
        /// </summary>
        private static void EnsureGeometry()
        {
            if (_countries != null)
            {
                return;
            }
            lock (_geometryLock)
            {
                if (_countries != null)
                {
                    return;
                }
                LoadGeometry();
            }
        }

        private static void LoadGeometry()
        {
            var clock = Stopwatch.StartNew();
            var countries = new Dictionary<string, Geometry>(StringComparer.OrdinalIgnoreCase);
            var centres = new Dictionary<string, Point>(StringComparer.OrdinalIgnoreCase);
            var extents = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase);
            var land = new GeometryGroup { FillRule = FillRule.EvenOdd };
            Geometry graticule = null;

            try
            {
                // The outlines come from the application's own pack resource; when it is not found
                // the method returns early and the static fields are not assigned.
                var info = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/world-mercator.txt", UriKind.Absolute));
                if (info == null)
                {
                    return;
                }

                using (var reader = new StreamReader(info.Stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // A G| line holds the graticule path; C| lines hold name|lat|lon|path, and
                        // any other line is skipped.
                        if (line.StartsWith("G|", StringComparison.Ordinal))
                        {
                            graticule = Freeze(Geometry.Parse(line.Substring(2)));
                            continue;
                        }
                        if (!line.StartsWith("C|", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // The split is capped at five parts so that a '|' inside the path data
                        // stays in the last part.
                        var parts = line.Split(new[] { '|' }, 5);
                        if (parts.Length < 5)
                        {
                            continue;
                        }
                        var g = Geometry.Parse(parts[4]);
                        // A country listed twice keeps its last outline, centre and extent, but
                        // both outlines are still added to the land group.
                        extents[parts[1]] = LargestPartBounds(parts[4]);
                        countries[parts[1]] = Freeze(g);
                        // Stored as longitude for X and latitude for Y, which is the order
                        // TryCountryCentre reads back.
                        centres[parts[1]] = new Point(
                            double.Parse(parts[3], CultureInfo.InvariantCulture),
                            double.Parse(parts[2], CultureInfo.InvariantCulture));
                        land.Children.Add(g);
                    }
                }
            }
            catch (Exception)
            {
                // The map is decorative; a missing file just leaves an empty world.
            }

            // Assigned even after a failed read, so a broken file leaves empty maps instead of
            // loading again on every call.
            _land = Freeze(land);
            _graticule = Freeze(graticule);
            _centres = centres;
            _extents = extents;
            // Set last because it is the flag EnsureGeometry and Resolve test.
            _countries = countries;
        }

        /// <summary>
        /// Bounds of a country's largest ring, from its path data.
        /// </summary>
        /// <remarks>
        /// Computed straight from the numbers rather than by walking a parsed Geometry.
        /// Each ring starts at an 'M', and every coordinate is read as an integer.
        /// </remarks>
        private static Rect LargestPartBounds(string path)
        {
            // The ring with the most points wins, not the widest one; rings that are flat in
            // either axis are ignored, and a path with no usable ring gives Rect.Empty.
            var best = Rect.Empty;
            var bestCount = 0L;
            var len = path == null ? 0 : path.Length;

            var i = 0;
            while (i < len && path[i] != 'M')
            {
                i++;
            }
            while (i < len)
            {
                var start = i + 1;
                var end = start;
                while (end < len && path[end] != 'M')
                {
                    end++;
                }

                var minX = int.MaxValue;
                var minY = int.MaxValue;
                var maxX = int.MinValue;
                var maxY = int.MinValue;
                long count = 0;

                var p = start;
                // Coordinates are read in x,y pairs; an odd value left at the end of a ring is
                // dropped. Digits after a decimal point would be read as a separate number.
                while (ReadInt(path, end, ref p, out var x) && ReadInt(path, end, ref p, out var y))
                {
                    count++;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }

                if (count > bestCount && maxX > minX && maxY > minY)
                {
                    bestCount = count;
                    best = new Rect(minX, minY, maxX - minX, maxY - minY);
                }
                i = end;
            }
            return best;
        }

        /// <summary>Next integer at or after i, skipping the commas between coordinates.</summary>
        private static bool ReadInt(string s, int end, ref int i, out int value)
        {
            value = 0;
            // Anything that is not a digit or '-' counts as a separator, path commands included.
            while (i < end && (s[i] != '-' && (s[i] < '0' || s[i] > '9')))
            {
                i++;
            }
            if (i >= end)
            {
                return false;
            }
            var neg = s[i] == '-';
            if (neg)
            {
                i++;
            }
            // A lone '-' with no digit after it ends the ring.
            if (i >= end || s[i] < '0' || s[i] > '9')
            {
                return false;
            }
            var v = 0;
            while (i < end && s[i] >= '0' && s[i] <= '9')
            {
                v = v * 10 + (s[i] - '0');
                i++;
            }
            value = neg ? -v : v;
            return true;
        }

        private static Geometry Freeze(Geometry g)
        {
            if (g != null && g.CanFreeze)
            {
                g.Freeze();
            }
            return g;
        }

        private static Point Project(double lat, double lon)
        {
            // Latitude is clamped to ±84° because the Mercator y goes to infinity at the poles; at
            // 84° y is about -1500 × 2.64 ≈ -3966.
            var clampedLat = Math.Max(-84, Math.Min(84, lat));
            var x = Scale * lon * Math.PI / 180;
            // Negated so north is up, since screen Y grows downward.
            var y = -Scale * Math.Log(Math.Tan(Math.PI / 4 + clampedLat * Math.PI / 360));
            return new Point(x, y);
        }

        private void BuildLayers()
        {
            for (var n = 0; n < 3; n++)
            {
                var transform = new TransformGroup();
                transform.Children.Add(new ScaleTransform(1, 1));
                transform.Children.Add(new TranslateTransform());

                // Each copy is scaled, then moved: the ScaleTransform must stay at index 0 and the
                // TranslateTransform at index 1, because Layout and ApplyCamera look them up by
                // index.
                var copy = new Canvas { RenderTransform = transform };
                var land = new Canvas();
                land.Children.Add(new Path
                {
                    Data = _graticule,
                    StrokeThickness = 1,
                    Stroke = Brush("MapGraticuleBrush", "#1D1D26"),
                });
                land.Children.Add(new Path
                {
                    Data = _land,
                    Fill = Brush("MapLandBrush", "#1E1E27"),
                    Stroke = Brush("MapStrokeBrush", "#2C2C38"),
                    StrokeThickness = 1,
                });
                copy.Children.Add(land);

                // A highlight with no Data yet draws nothing until Paint gives it a country.
                _highlights[n] = new Path { StrokeThickness = 1.4 };
                copy.Children.Add(_highlights[n]);

                _copies[n] = copy;
                Children.Add(copy);
            }

            _glow.Width = _glow.Height = 320;
            _glow.IsHitTestVisible = false;
            _markers.Children.Add(_glow);

            _halo.Width = _halo.Height = HaloRadius * 2;
            _halo.StrokeThickness = 1.5;
            _markers.Children.Add(_halo);

            _ripple.StrokeThickness = 1.5;
            _ripple.Visibility = Visibility.Collapsed;
            _markers.Children.Add(_ripple);

            _pin.Width = _pin.Height = 14;
            _pin.StrokeThickness = 2.5;
            _markers.Children.Add(_pin);

            _pillText.FontSize = 11;
            _pillText.FontWeight = FontWeights.SemiBold;
            _pillText.VerticalAlignment = VerticalAlignment.Center;
            _pillText.SetResourceReference(TextBlock.ForegroundProperty, "QuietInkBrush");
            if (TryFindResource("PoppinsSemiBold") is FontFamily f)
            {
                _pillText.FontFamily = f;
            }
            _pill.Height = 22;
            _pill.CornerRadius = new CornerRadius(11);
            _pill.Padding = new Thickness(9, 0, 9, 0);
            _pill.BorderThickness = new Thickness(1);
            _pill.Background = new SolidColorBrush(Color.FromArgb(217, 19, 19, 23));
            _pill.BorderBrush = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
            _pill.Child = _pillText;
            _markers.Children.Add(_pill);

            // Added last so the markers are drawn over all three copies.
            Children.Add(_markers);
        }

        private Brush Brush(string key, string fallback)
        {
            // The fallback colour is used when the theme has no brush under that key.
            return TryFindResource(key) as Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
        }

        /// <param name="label">
        /// The text shown on the marker. Connecting and Connected are the same place with the
        /// same words - the only thing changing is confidence - so the caller decides; keeping
        /// it out of here means this still does not care what the words mean.
        /// </param>
        public void Render(ConnectPhase phase, double? lat, double? lon, string country, string label)
        {
            // Compared before the new values are stored; a change from no fix to a fix also counts
            // as a move.
            var moved = lat != _lat || lon != _lon;
            _phase = phase;
            _lat = lat;
            _lon = lon;
            _country = country;
            _label = label ?? "";

            Paint();

            // The first fix has nothing to travel from, so it simply arrives.
            Place(moved && _placed);
        }

        private Color Tone()
        {
            switch (_phase)
            {
                case ConnectPhase.Mid: return Color.FromRgb(0xFF, 0xB0, 0x20);
                case ConnectPhase.On: return Color.FromRgb(0x2F, 0xD0, 0x7A);
                default: return Color.FromRgb(0xE8, 0x17, 0x2E);
            }
        }

        private static SolidColorBrush Tint(Color c, double alpha)
        {
            var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B));
            b.Freeze();
            return b;
        }

        private void Paint()
        {
            // A repeat of the last frame needs nothing redoing. But a country whose outline
            // was not found yet is tried again, and the country is part of the key.
            var ready = _highlights[0].Data != null || string.IsNullOrEmpty(_country);
            // A country whose outline was not found is not treated as ready, so a call with the
            // same values paints again once the outline can be found.
            if (_painted && ready && _phase == _paintedPhase && _label == _paintedLabel
                && string.Equals(_country, _paintedCountry, StringComparison.Ordinal))
            {
                return;
            }
            _painted = true;
            _paintedPhase = _phase;
            _paintedCountry = _country;
            _paintedLabel = _label;

            var tone = Tone();
            var live = _phase == ConnectPhase.On;
            var mid = _phase == ConnectPhase.Mid;
            var pinFace = Color.FromRgb(19, 19, 23);

            // The country outline is the element that tells you which connection this is.
            var shape = LookupCountry(_country);
            for (var n = 0; n < 3; n++)
            {
                _highlights[n].Data = shape;
                _highlights[n].Fill = Tint(tone, live ? 0.22 : 0.14);
                _highlights[n].Stroke = Tint(tone, live ? 0.8 : 0.7);
            }

            // The glow is drawn over every country, so a flat fill would cover the rest of the
            // world with the connection's colour. Fading to nothing at the edge keeps it to the
            // country rather than making the whole page live.
            var glow = new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(live ? (byte)97 : (byte)77, tone.R, tone.G, tone.B), 0));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1));
            _glow.Fill = glow;

            _halo.Stroke = Tint(tone, 0.5);
            _ripple.Stroke = Tint(tone, 0.6);
            // While connecting, the pin is hollow in the state colour; otherwise it is filled with
            // it.
            _pin.Fill = new SolidColorBrush(mid ? pinFace : tone);
            _pin.Stroke = new SolidColorBrush(mid ? tone : pinFace);

            _pillText.Text = _label;

            var placed = _lat != null && _lon != null;
            _glow.Visibility = placed ? Visibility.Visible : Visibility.Collapsed;
            _pin.Visibility = placed ? Visibility.Visible : Visibility.Collapsed;
            _halo.Visibility = placed && !mid ? Visibility.Visible : Visibility.Collapsed;
            _ripple.Visibility = placed && mid ? Visibility.Visible : Visibility.Collapsed;
            _pill.Visibility = placed && _label.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ip-api's "Czech Republic" is the map's "Czechia" - only the alias knows this.
        // The rest of these are the same long forms, and this keeps the same rule everywhere.
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "United States", "United States of America" },
            { "USA", "United States of America" },
            { "US", "United States of America" },
            { "UK", "United Kingdom" },
            { "Great Britain", "United Kingdom" },
            { "Russian Federation", "Russia" },
            { "Czech Republic", "Czechia" },
            { "Korea, Republic of", "South Korea" },
            { "Republic of Korea", "South Korea" },
            { "Bosnia and Herzegovina", "Bosnia and Herz." },
            { "North Macedonia", "Macedonia" },
            { "Ivory Coast", "Côte d'Ivoire" },
            { "Dominican Rep.", "Dominican Republic" },
        };

        private static string Resolve(string name)
        {
            // Null before the geometry loads, in which case no name matches.
            if (string.IsNullOrWhiteSpace(name) || _countries == null)
            {
                return null;
            }
            name = name.Trim();

            if (_countries.ContainsKey(name))
            {
                return name;
            }

            string alias;
            if (Aliases.TryGetValue(name, out alias) && _countries.ContainsKey(alias))
            {
                return alias;
            }

            // Prefix matching applies only to names of four letters or more, and the first key in
            // dictionary order wins, so two countries sharing a prefix can match either one.
            if (name.Length >= 4)
            {
                foreach (var key in _countries.Keys)
                {
                    // A match either way round: "Bolivia" matches "Bolivia (Plurinational State
                    // of)" and the other way too.
                    if (key.Length >= 4
                        && (key.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                         || name.StartsWith(key, StringComparison.OrdinalIgnoreCase)))
                    {
                        return key;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Picks a country by the name the connection reports, tolerating the spellings two
        /// different services never agree on.
        /// </summary>
        /// <remarks>
        /// Exact first, then a short list of aliases, then one spelling being a prefix of the
        /// other (for names of at least four letters).
        /// </remarks>
        private static Geometry LookupCountry(string name)
        {
            var key = Resolve(name);
            if (key != null && _countries.TryGetValue(key, out var shape))
            {
                return shape;
            }
            return null;
        }

        /// <summary>
        /// The centre of a country by name, in latitude and longitude.
        /// </summary>
        /// <remarks>
        /// False when the map data is not there or the name does not match one.
        /// </remarks>
        public static bool TryCountryCentre(string name, out double lat, out double lon)
        {
            // Loads the data on the calling thread when WarmAsync has not yet run.
            EnsureGeometry();
            lat = lon = 0;
            var key = Resolve(name);
            if (key == null || !_centres.TryGetValue(key, out var c))
            {
                return false;
            }
            lat = c.Y;
            lon = c.X;
            return true;
        }

        private double CameraX => (double)GetValue(CameraXProperty);
        private double CameraY => (double)GetValue(CameraYProperty);

        /// <summary>
        /// The camera is a dependency property, so a DoubleAnimation can drive it; each change
        /// re-positions the copies and the marker.
        /// </summary>
        private static readonly DependencyProperty CameraXProperty = DependencyProperty.Register(
            "CameraX", typeof(double), typeof(WorldMapView), new PropertyMetadata(0.0, (d, e) => ((WorldMapView)d).ApplyCamera()));

        private static readonly DependencyProperty CameraYProperty = DependencyProperty.Register(
            "CameraY", typeof(double), typeof(WorldMapView), new PropertyMetadata(0.0, (d, e) => ((WorldMapView)d).ApplyCamera()));

        private void Place(bool animate)
        {
            Layout(animate);
        }

        private void Layout()
        {
            Layout(false);
        }

        /// <param name="travel">
        /// When the camera should glide to the new place rather than jump. Only a real
        /// country-to-country connection travels - for everything else it has nothing to do,
        /// and jumping has to stay immediate or the map crawls across the world at startup.
        /// </param>
        private void Layout(bool travel)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            var placed = _lat != null && _lon != null;
            var lat = placed ? _lat : FocusLat;
            var lon = placed ? _lon : FocusLon;
            // Nothing is laid out before the first measure or with no position at all; a later
            // SizeChanged or Render call tries again.
            if (w <= 0 || h <= 0 || lat == null || lon == null)
            {
                return;
            }

            _zoom = Zoom <= 0 ? 1 : Zoom;

            // Fit the country into the view, never above the caller's zoom - a small
            // country must not be blown up into a blob.
            if (placed)
            {
                _zoom = FitZoom(_zoom, w, h);
            }

            // A fix is framed a little north-east of itself, 0.5° up and 0.7° east, rather than
            // dead centre.
            var p = placed ? Project(lat.Value + 0.5, lon.Value + 0.7) : Project(lat.Value, lon.Value);
            var anchor = Anchor;
            // Zoom here is the fitted zoom, so a country fitted below 1 takes the centred,
            // 30%-down framing.
            var anchorX = anchor == null ? (_zoom < 1 ? w / 2 : w * 0.66) : w * anchor.Value.X;
            var anchorY = anchor == null ? (_zoom < 1 ? h * 0.3 : h / 2) : h * anchor.Value.Y;

            // The camera is the translation that brings the projected point p, scaled by zoom,
            // onto the anchor.
            var x = anchorX - p.X * _zoom;
            var y = anchorY - p.Y * _zoom;

            // Scale changes apply at once even while a glide is in progress; only the translation
            // is animated.
            foreach (var copy in _copies)
            {
                var scale = (ScaleTransform)((TransformGroup)copy.RenderTransform).Children[0];
                scale.ScaleX = scale.ScaleY = _zoom;
            }

            if (!travel)
            {
                // Already on the way there - let the journey carry on.
                if (HeadingFor(x, y))
                {
                    return;
                }
                SetCamera(x, y);
                // Arrive is what shows the marker again after a glide faded it out.
                Arrive(placed);
                return;
            }

            var span = WorldWidth * _zoom;
            var fromX = CameraX;
            var fromY = CameraY;

            // Whole worlds don't matter - the map draws three of them - so arrive by the
            // shorter way rather than gliding the long way round. From London to New York
            // that is across the Atlantic, not across Europe, Asia and the Pacific.
            if (span > 0)
            {
                while (x - fromX > span / 2) x -= span;
                while (x - fromX < -span / 2) x += span;
            }

            Travel(fromX, fromY, x, y, placed);
        }

        /// <summary>
        /// A refresh that asks for the place already being travelled to is not a change of
        /// plan: the journey carries on, on the same easing. Restarting it there would reset
        /// the ease, and the map would look to stall once a second instead of gliding.
        /// </summary>
        private bool HeadingFor(double x, double y)
        {
            // Positions within half a point are treated as the same place, after removing whole
            // turns of the world from the X difference.
            if (!_travelling || Math.Abs(y - _destY) > 0.5)
            {
                return false;
            }
            var span = WorldWidth * _zoom;
            var d = x - _destX;
            if (span > 0)
            {
                d -= Math.Round(d / span) * span;
            }
            return Math.Abs(d) < 0.5;
        }

        private void SetCamera(double x, double y)
        {
            _travelling = false;
            // A finished glide holds its camera as a filling animation, and a filling value wins
            // over a plain SetValue - so without clearing it this line changes nothing and the
            // map sits where the glide stopped.
            BeginAnimation(CameraXProperty, null);
            BeginAnimation(CameraYProperty, null);
            SetValue(CameraXProperty, x);
            SetValue(CameraYProperty, y);
            ApplyCamera();
        }

        private void Travel(double fromX, double fromY, double toX, double toY, bool marked)
        {
            var dx = toX - fromX;
            var dy = toY - fromY;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            var size = Math.Max(ActualWidth, 1);

            // Durations need a floor for close places, or a regional move is barely seen
            // and the camera travel stops reading as deliberate at all.
            var length = TravelMinMs + (TravelMaxMs - TravelMinMs) * Math.Min(distance / (size * 1.5), 1);

            // Marker first so no stale halo sits over the old country while the world turns.
            _markers.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(MarkerFadeOutMs)));

            // Both axes share one easing and one duration, so the camera travels in a straight
            // line.
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var ax = new DoubleAnimation(fromX, toX, TimeSpan.FromMilliseconds(length)) { EasingFunction = ease };
            var ay = new DoubleAnimation(fromY, toY, TimeSpan.FromMilliseconds(length)) { EasingFunction = ease };

            _travelling = true;
            _destX = toX;
            _destY = toY;

            // A refresh that lands mid-flight supersedes this journey; only the last one
            // should reveal the marker, or it would appear at a place still being passed.
            var token = ++_travelToken;
            // Only the X animation is watched; Y has the same duration and ends together with it.
            ax.Completed += (s, e) =>
            {
                if (token == _travelToken)
                {
                    Arrive(marked);
                }
            };

            BeginAnimation(CameraXProperty, ax);
            BeginAnimation(CameraYProperty, ay);
        }

        private void Arrive(bool marked)
        {
            _travelling = false;
            ApplyCamera();
            _placed = true;

            if (!marked)
            {
                return;
            }
            // The marker layer was faded out by Travel; a jump with no fix leaves its opacity as
            // it was.
            StartRipple(_pinX, _pinY);
            _markers.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(MarkerFadeInMs)));
        }

        /// <summary>
        /// How far to zoom in to show the country.
        /// </summary>
        /// <remarks>
        /// The country's largest ring, with a margin, is fitted by whichever axis runs out
        /// first. The result never goes above the caller's zoom nor below MinFitFactor of it.
        /// </remarks>
        private double FitZoom(double zoom, double w, double h)
        {
            var extents = _extents;
            if (extents == null || string.IsNullOrEmpty(_country))
            {
                return zoom;
            }

            string key = Resolve(_country);
            if (key == null || !extents.TryGetValue(key, out var b) || b.IsEmpty)
            {
                return zoom;
            }

            var needW = b.Width * FitMargin;
            var needH = b.Height * FitMargin;
            if (needW <= 0 || needH <= 0)
            {
                return zoom;
            }

            // Whichever axis is tighter wins: a 400×200 extent with a 1.35 margin needs 540×270,
            // so on an 800×600 view the fit is min(1.48, 2.22) = 1.48.
            var fit = Math.Min(w / needW, h / needH);
            // The result is never above the caller's zoom and never below MinFitFactor of it.
            return Math.Max(Math.Min(zoom, fit), zoom * MinFitFactor);
        }

        private void ApplyCamera()
        {
            var cx = CameraX;
            var cy = CameraY;
            var span = WorldWidth * _zoom;

            for (var n = 0; n < 3; n++)
            {
                if (_copies[n] == null)
                {
                    continue;
                }
                var t = (TranslateTransform)((TransformGroup)_copies[n].RenderTransform).Children[1];
                // Copies sit one world apart, at -1, 0 and +1 spans from the camera.
                t.X = cx + (n - 1) * span;
                t.Y = cy;

                // A copy wholly off-screen to one side is collapsed so it is not drawn.
                var half = span / 2;
                // The test uses half a span on each side of the translation, not the copy's drawn
                // bounds.
                var visible = span <= 0 || (t.X - half < ActualWidth && t.X + half > 0)
                    ? Visibility.Visible : Visibility.Collapsed;
                if (_copies[n].Visibility != visible)
                {
                    _copies[n].Visibility = visible;
                }
            }

            if (_lat == null || _lon == null)
            {
                return;
            }

            var local = Project(_lat.Value, _lon.Value);
            var px = local.X * _zoom + cx;
            var py = local.Y * _zoom + cy;

            // The dot lives in one space ahead of the three copies, so it has to be folded
            // into the same window as the visible copy.
            if (span > 0)
            {
                // The pin is folded to within half a world of the view's centre, so it lands on
                // the copy that is on screen.
                var half = ActualWidth / 2;
                while (px - half > span / 2) px -= span;
                while (px - half < -span / 2) px += span;
            }
            _pinX = px;
            _pinY = py;

            // The glow scales with zoom while the halo and pin stay a fixed size.
            var glow = 320 * _zoom;
            if (_glowSize != glow)
            {
                _glowSize = glow;
                _glow.Width = _glow.Height = glow;
            }
            Centre(_glow, px, py, GlowRadius * _zoom);
            Centre(_halo, px, py, HaloRadius);
            Centre(_pin, px, py, PinRadius);
            Canvas.SetLeft(_pill, px + 16);
            Canvas.SetTop(_pill, py - 29);
        }

        private static void Centre(FrameworkElement el, double x, double y, double radius)
        {
            Canvas.SetLeft(el, x - radius);
            Canvas.SetTop(el, y - radius);
        }

        private void StartRipple(double px, double py)
        {
            // Any earlier ripple is stopped first, so two loops never fight over the same ellipse.
            if (_rippleLoop != null)
            {
                _rippleLoop.Stop(this);
                _rippleLoop = null;
            }

            // The ripple plays only while connecting; once connected the still halo takes its
            // place.
            if (_phase != ConnectPhase.Mid)
            {
                return;
            }

            var length = new Duration(TimeSpan.FromSeconds(1.4));
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            Add(sb, _ripple, new DoubleAnimation(16, 52, length), WidthProperty);
            Add(sb, _ripple, new DoubleAnimation(16, 52, length), HeightProperty);
            Add(sb, _ripple, new DoubleAnimation(px - RippleFrom, px - RippleTo, length), Canvas.LeftProperty);
            Add(sb, _ripple, new DoubleAnimation(py - RippleFrom, py - RippleTo, length), Canvas.TopProperty);
            Add(sb, _ripple, new DoubleAnimation(0.7, 0, length), UIElement.OpacityProperty);

            _rippleLoop = sb;
            // Started as controllable so Stop(this) can end it later.
            sb.Begin(this, true);
        }

        private static void Add(Storyboard sb, DependencyObject target, AnimationTimeline a, DependencyProperty property)
        {
            Storyboard.SetTarget(a, target);
            Storyboard.SetTargetProperty(a, new PropertyPath(property));
            sb.Children.Add(a);
        }
    }
}
