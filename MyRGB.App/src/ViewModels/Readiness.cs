using Avalonia.Media;

namespace MyRGB.App.ViewModels;

/// <summary>Traffic-light verdict for a couch-view facet.</summary>
public enum Readiness { Ready, Caution, Unknown }
