using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MyRGB.App;

/// <summary>One fan as a row on the Cooling page.</summary>
public partial class FanRowView : UserControl
{
    public FanRowView() => AvaloniaXamlLoader.Load(this);
}
