using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MyRGB.App.ViewModels;

/// <summary>
/// What's in the "does it support my hardware?" box.
///
/// The catalogue is the bundled list of device names and the protocol each one is reached
/// through, plus the devices supported natively.
/// </summary>
public sealed partial class SupportedDevicesViewModel : ObservableObject
{
    /// <summary>
    /// What's supported natively, alongside the OpenRGB list. Kept to a line a person would type,
    /// not a model code.
    /// </summary>
    static readonly SupportedDevice[] Native =
    [
        new("Corsair Vanguard Pro 96", "MyRGB native driver"),
    ];

    /// <summary>
    /// Caps what the results list holds; the summary still counts every match, so 120 hits read
    /// "120 matches; showing the first 40".
    /// </summary>
    const int MaxResults = 40;

    /// <summary>
    /// The catalogue is read on first use of Count or a search, and only once per view model.
    /// </summary>
    readonly Lazy<IReadOnlyList<SupportedDevice>> _all = new(Load);

    public int Count => _all.Value.Count;

    public ObservableCollection<SupportedDevice> Results { get; } = new();

    [ObservableProperty] string _query = "";
    [ObservableProperty] string _summary = "";

    partial void OnQueryChanged(string value) => Search();

    public void Search()
    {
        // Cleared first so an empty query leaves an empty list, not the last search's hits.
        Results.Clear();

        // Every word has to appear: "corsair pro" means a device that is "corsair" *and* "pro".
        var words = Query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            Summary = $"MyRGB works with {Count:N0} devices. Type a brand or model to check yours.";
            return;
        }

        // Matching ignores case and word order, and a word may match inside a longer name.
        var hits = _all.Value
            .Where(d => words.All(w => d.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        foreach (var hit in hits.Take(MaxResults))
            Results.Add(hit);

        Summary = hits.Count switch
        {
            0                    => $"Nothing matches \"{Query.Trim()}\". Try just the brand, or fewer words.",
            1                    => "1 match.",
            var n when n <= MaxResults => $"{n} matches.",
            var n                => $"{n} matches; showing the first {MaxResults}. Add a word to narrow it down.",
        };
    }

    static IReadOnlyList<SupportedDevice> Load()
    {
        // The native devices go in first, so DistinctBy keeps them over a catalogue line of the
        // same name.
        var all = new List<SupportedDevice>(Native);

        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://MyRGB/Assets/supported-devices.tsv"));
            using var reader = new StreamReader(stream);

            while (reader.ReadLine() is { } line)
            {
                // "{name}\t{protocol}"
                var cut = line.Split('\t');
                // Lines without exactly one tab, blank ones included, are skipped rather than
                // failing the load.
                if (cut.Length == 2)
                    all.Add(new SupportedDevice(cut[0], $"Through OpenRGB · {cut[1]}"));
            }
        }
        catch (Exception)
        {
            // The native devices are already in `all`, so a missing or unreadable catalogue
            // still answers the question for the one device that matters.
        }

        // Duplicate names are dropped ignoring case; the first seen wins, then the list is sorted
        // by name.
        return all.DistinctBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                  .OrderBy(d => d.Name)
                  .ToList();
    }
}
