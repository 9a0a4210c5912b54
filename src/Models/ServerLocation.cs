using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Atom.Core.Models;

namespace Lanratra.VPN.Models
{
    /// <summary>
    /// One location row shown in the location list.
    /// </summary>
    public class ServerLocation : INotifyPropertyChanged
    {
        /// <summary>
        /// One location row. Its derived brushes and text all recompute from these fields.
        /// </summary>
        private bool _favourite, _current;
        private int _ms;
        public string CountryCode { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The city rows under a country row. Empty on a city row and on a country whose cities
        /// are not known; whoever changes it calls Changed, so HasCities refreshes too.
        /// </summary>
        public ObservableCollection<ServerLocation> Cities { get; } = new ObservableCollection<ServerLocation>();
        public bool HasCities { get { return Cities.Count > 0; } }

        // Set on a city row only: the country row it sits under, and the SDK's city.
        public ServerLocation Parent { get; set; }
        public City City { get; set; }

        /// <summary>
        /// The equality guard skips redundant change events, since each one refreshes every binding
        /// on the row.
        /// </summary>
        public int Ms { get { return _ms; } set { if (_ms == value) return; _ms = value; Changed(); } }
        public bool IsFavourite
        {
            get { return _favourite; }
            set
            {
                if (_favourite == value) return;
                _favourite = value;
                Changed();
            }
        }
        public bool IsCurrent
        {
            get { return _current; }
            set
            {
                if (_current == value) return;
                _current = value;
                Changed();
            }
        }
        /// <summary>
        /// Progress/error text for the row.
        /// Empty when there is nothing worth saying; the sub line hides
        /// itself then, so the idle rows stay exactly as they are.
        /// </summary>
        private string _stateText = "";
        public string StateText
        {
            get { return _stateText; }
            set
            {
                // Null is stored as "", so SubVisibility can read Length without a null check.
                if (_stateText == (value ?? "")) return;
                _stateText = value ?? "";
                Changed();
            }
        }

        public bool HasLatency { get { return _ms > 0; } }
        public string MsText { get { return _ms > 0 ? (_ms + " ms") : "—"; } }
        public Visibility SubVisibility
        {
            // The sub line shows only on the current row and only when there is state text.
            get { return _current && _stateText.Length > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }
        public Brush SubBrush
        {
            get
            {
                // A new brush is made on each read, so it picks up the connection state at the
                // moment of the read.
                return new System.Windows.Media.SolidColorBrush(
                    Lanratra.VPN.Services.ConnectionStateService.StateColor());
            }
        }
        public Brush RowBackground { get { return Res(_current ? "SurfaceHoverBrush" : "SurfaceBrush"); } }

        // A current row wears the connection state's colour rather than the
        // generic card border.
        public Brush RowBorder
        {
            get
            {
                if (!_current) return Res("CardBorderBrush");
                return new System.Windows.Media.SolidColorBrush(
                    Lanratra.VPN.Services.ConnectionStateService.StateColor());
            }
        }

        /// <summary>
        /// Signal strength, 0..3 filled bars, derived from the row's
        /// last-known latency. No latency means no bars.
        /// </summary>
        private int Level
        {
            get
            {
                // Latency below 60 ms gives 3 bars, 60 to 149 ms gives 2, and 150 ms or more gives
                // 1. Zero or negative latency means unknown and gives none.
                if (_ms <= 0) return 0;
                if (_ms >= 60) return (_ms >= 150) ? 1 : 2;
                return 3;
            }
        }
        public Brush Bar1 { get { return Bar(1); } }
        public Brush Bar2 { get { return Bar(2); } }
        public Brush Bar3 { get { return Bar(3); } }
        private Brush Bar(int index)
        {
            int level = Level;
            // Bars above the level are drawn in the off brush.
            if (index > level) return Res("BarOffBrush");

            // Green only for good latency; slow rows (level 1) show red.
            return Res(level == 3 ? "GreenBrush" : (level == 2 ? "AmberBrush" : "LanratraRedBrush"));
        }

        public Brush StarFill { get { return _favourite ? Res("AmberBrush") : Brushes.Transparent; } }
        public Brush StarStroke { get { return Res(_favourite ? "AmberBrush" : "MutedBrush"); } }

        private static Brush Res(string key)
        {
            var application = Application.Current;
            // With no Application, such as at design time, or with a missing key, this returns a
            // transparent brush rather than null.
            var brush = (application == null) ? null : application.TryFindResource(key) as Brush;
            return brush ?? Brushes.Transparent;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void Changed()
        {
            var handler = PropertyChanged;
            // A null property name tells WPF that every property changed. This is how derived
            // getters like Bar1 and SubBrush refresh.
            if (handler != null) handler(this, new PropertyChangedEventArgs(null));
        }
    }
}
