using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MyRGB.Sensors;

namespace MyRGB.App.ViewModels;

/// <summary>
/// One figure on a card -- "Clocks" showing Core and Memory as separate rows of the same card.
/// </summary>
public sealed partial class MetricLine(string label) : ObservableObject
{
    public string Label { get; } = label;

    /// <summary>
    /// A dash until a reading arrives, so a row never shows empty.
    /// </summary>
    [ObservableProperty] string _value = "–";
}

/// <summary>
/// One reading and the card that carries it: a title, a lookup key, an accent colour, the value
/// that fills the card, and any number of labelled rows.
/// </summary>
public sealed partial class MetricCard(string title, string key, Color color, double max = 100, params string[] lineNames)
    : ObservableObject
{
    public string Title { get; } = title;
    public string Key { get; } = key;
    public Color Color { get; } = color;
    public IBrush Accent { get; } = new SolidColorBrush(color);
    public double Max { get; } = max;

    /// <summary>
    /// One row per label, in the order given; labels should be unique since Line takes the first
    /// match.
    /// </summary>
    public IReadOnlyList<MetricLine> Lines { get; } = lineNames.Select(l => new MetricLine(l)).ToArray();

    /// <summary>
    /// Throws when no row has that label, as First does on no match.
    /// </summary>
    public MetricLine Line(string label) => Lines.First(l => l.Label == label);

    [ObservableProperty]
    string _subtitle = "";

    [ObservableProperty]
    string _value = "–";

    [ObservableProperty]
    string _unit = "";

    /// <summary>
    /// Null until readings have been gathered.
    /// </summary>
    [ObservableProperty]
    float[]? _history;
}
