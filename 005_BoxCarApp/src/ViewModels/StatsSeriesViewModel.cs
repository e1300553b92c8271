using System.Collections.ObjectModel;
using System.Reactive;
using BoxCar.App.Controls;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One series in the footer's stacked metric charts: a label, a color role
/// (resolved to the engine's brush at render time), a bounded rolling window
/// of samples, and a visibility toggle.
/// </summary>
public sealed class StatsSeriesViewModel : ViewModelBase, IChartSeries
{
    /// <summary>Number of samples kept in the rolling window.</summary>
    private const int Window = 60;

    private bool _isVisible = true;
    private string _valueText = "—";

    /// <summary>
    /// fixedMax of 0 is the default when no fixed maximum is passed.
    /// </summary>
    public StatsSeriesViewModel(string name, string colorKey, Func<double, string> format,
        string scaleGroup, double fixedMax = 0)
    {
        Name = name;
        ColorKey = colorKey;
        Format = format;
        ScaleGroup = scaleGroup;
        FixedMax = fixedMax;
        ToggleCommand = ReactiveCommand.Create(() => { IsVisible = !IsVisible; });
    }

    public string Name { get; }
    public string ColorKey { get; }
    public string ScaleGroup { get; }
    public double FixedMax { get; }
    private Func<double, string> Format { get; }

    /// <summary>
    /// The chart reads the live collection itself, so pushes and trims show up without copying.
    /// </summary>
    IReadOnlyList<double> IChartSeries.Values => Points;

    /// <summary>Axis label text for an axis value in this series' own unit.</summary>
    public string FormatValue(double value) => Format(value);

    public ObservableCollection<double> Points { get; } = new();
    public ReactiveCommand<Unit, Unit> ToggleCommand { get; }

    /// <summary>
    /// The swatch click toggles visibility but keeps the sample window, so a
    /// series can be hidden and brought back without losing its history.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    /// <summary>Formatted latest value, shown as the legend's end label.</summary>
    public string ValueText
    {
        get => _valueText;
        private set => this.RaiseAndSetIfChanged(ref _valueText, value);
    }

    /// <summary>
    /// Appends a sample and trims the oldest from the front, so the window never holds more than 60
    /// points; the 61st push drops the first.
    /// </summary>
    public void Push(double value, string? text = null)
    {
        Points.Add(value);
        // A loop rather than one removal, so the bound holds even if Points was grown past the
        // window from outside.
        while (Points.Count > Window)
            Points.RemoveAt(0);
        // A caller-supplied text wins over the series format, letting the legend show a label the
        // axis format would not produce.
        ValueText = text ?? Format(value);
    }
}
