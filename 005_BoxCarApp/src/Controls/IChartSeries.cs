namespace BoxCar.App.Controls;

/// <summary>
/// One line of a stats chart: its samples, the theme brush it is drawn with, the axis it shares
/// with other series, and whether it is shown.
/// </summary>
public interface IChartSeries
{
    string Name { get; }
    /// <summary>Resource key of the series' brush, looked up in the active theme.</summary>
    string ColorKey { get; }
    /// <summary>Series with the same scale group share one axis maximum.</summary>
    string ScaleGroup { get; }
    /// <summary>A fixed axis maximum; 0 scales to the data.</summary>
    double FixedMax { get; }
    bool IsVisible { get; }
    IReadOnlyList<double> Values { get; }
    string FormatValue(double value);
}
