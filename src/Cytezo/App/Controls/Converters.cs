/*
 * Keeps one shared set of widths for the eight breakdown columns, plus WPF converters that turn
 * bools, empty values and widths into visibility and grid lengths for bindings.
 * ColumnLayout.Current is the single instance. Each change to its widths raises PropertyChanged
 * for every width property, the total and the indexer, then raises WidthsChanged, so bound columns
 * and listeners refresh together. IndentedNameWidthConverter reads ColumnLayout's Minimums and
 * Defaults so that tree rows shrink their name cell by their indent.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace Cytezo.App.Controls
{
    /// <summary>The eight breakdown columns, as a single shared model.</summary>
    public sealed class ColumnLayout : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults, Minimums and Titles run parallel by column index, eight entries each, matching
        /// _w.
        /// </summary>
        public static readonly double[] Defaults = { 380, 110, 90, 90, 200, 110, 150, 640 };
        public static readonly double[] Minimums = { 160, 70, 56, 64, 90, 80, 100, 160 };
        public static readonly string[] Titles = { "NAME", "SIZE", "FILES", "FOLDERS", "FILE TYPE", "% OF PARENT", "LAST MODIFIED", "PATH" };

        public static ColumnLayout Current { get; } = new ColumnLayout();

        /// <summary>
        /// Cloned so that width changes never alter Defaults, which Reset copies back in.
        /// </summary>
        private readonly double[] _w = (double[])Defaults.Clone();

        public event System.EventHandler? WidthsChanged;

        public double NameWidth => _w[0]; public double SizeWidth => _w[1]; public double FilesWidth => _w[2];
        public double FoldersWidth => _w[3]; public double TypeWidth => _w[4]; public double PercentWidth => _w[5];
        public double ModifiedWidth => _w[6]; public double PathWidth => _w[7];
        public double TotalWidth => _w.Sum();
        public double this[int i] => _w[i];
        public int Count => _w.Length;
        public double[] Snapshot() => (double[])_w.Clone();

        public void SetWidth(int index, double width)
        {
            if (index < 0 || index >= _w.Length || double.IsNaN(width)) return;
            // Clamping comes first and rounding after. For example, SetWidth(1, 40.3) gives 70,
            // the SIZE minimum, and 3000 gives 2400. A change under 0.5 px is dropped and raises
            // no events.
            double clamped = Math.Round(Math.Clamp(width, Minimums[index], 2400));
            if (Math.Abs(_w[index] - clamped) < 0.5) return;
            _w[index] = clamped;
            Raise();
        }

        public void Load(double[]? widths)
        {
            // A null or wrong-length array leaves every width untouched and raises nothing. NaN,
            // zero or negative entries keep their current width, but Raise still fires once at the
            // end.
            if (widths == null || widths.Length != _w.Length) return;
            for (int i = 0; i < _w.Length; i++)
                if (!double.IsNaN(widths[i]) && widths[i] > 0)
                    _w[i] = Math.Clamp(Math.Round(widths[i]), Minimums[i], 2400);
            Raise();
        }

        public void Reset() { Defaults.CopyTo(_w, 0); Raise(); }

        private void Raise()
        {
            // Binding.IndexerName is raised so that bindings on the indexer this[i] refresh along
            // with the named properties.
            foreach (var n in new[] { nameof(NameWidth), nameof(SizeWidth), nameof(FilesWidth), nameof(FoldersWidth),
                                      nameof(TypeWidth), nameof(PercentWidth), nameof(ModifiedWidth), nameof(PathWidth), nameof(TotalWidth), Binding.IndexerName })
                OnProp(n);
            WidthsChanged?.Invoke(this, EventArgs.Empty);
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnProp([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>Inverts a bool.</summary>
    public sealed class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is bool b ? !b : value;
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is bool b ? !b : value;
    }

    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        {
            bool b = value is bool bb && bb;
            // The ConverterParameter "invert" flips the result. A value that is not a bool counts
            // as false, so it gives Collapsed, or Visible when inverted.
            if (p is string s && s.Equals("invert", StringComparison.OrdinalIgnoreCase)) b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is Visibility v && v == Visibility.Visible;
    }

    public sealed class EmptyToCollapsedConverter : IValueConverter
    {
        /// <summary>
        /// Null or an empty string collapses. Any other object, including non-string values, is
        /// shown.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value != null && (value is not string s || s.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }

    /// <summary>
    /// The name column of a row: the header's NAME width less the tree's indent at the row's depth
    /// (a TreeViewItem's expander column is 19 px per level), so every other column lines up with
    /// its header. Values: the NAME width, the row's depth.
    /// </summary>
    public sealed class IndentedNameWidthConverter : IMultiValueConverter
    {
        public const double IndentPerLevel = 19;

        /// <summary>
        /// For example, width 380 at depth 2 gives 380 - 3 * 19 = 323, since depth 0 still
        /// subtracts one level. The result never drops below half the NAME minimum, 80. Input that
        /// does not match falls back to the default of 380.
        /// </summary>
        public object Convert(object[] values, Type t, object p, System.Globalization.CultureInfo c) =>
            values.Length == 2 && values[0] is double width && values[1] is int depth
                ? new GridLength(Math.Max(ColumnLayout.Minimums[0] / 2, width - (depth + 1) * IndentPerLevel))
                : new GridLength(ColumnLayout.Defaults[0]);

        public object[] ConvertBack(object value, Type[] t, object p, System.Globalization.CultureInfo c) =>
            throw new NotSupportedException();
    }

    public sealed class DoubleToGridLengthConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not a double falls back to 100 px, and ConvertBack likewise returns
        /// 100.0 for anything that is not a GridLength.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is double d ? new GridLength(d) : new GridLength(100);
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is GridLength g ? g.Value : 100.0;
    }
}
