using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using MyRGB.App.ViewModels;

namespace MyRGB.App.CompiledAvaloniaXaml;

/// <summary>
/// The small runtime the code-built templates call: a service provider that tracks the parents
/// being built (so markup extensions find resources, falling back to the application's) and the
/// property being set.
/// </summary>
public static class XamlIlContext
{
    public sealed class Context<TRoot>(IServiceProvider? parent) : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IProvideValueTarget
    {
        private readonly Stack<object> _parents = new();

        public object? IntermediateRoot { get; set; }
        public object? ProvideTargetProperty { get; set; }

        public void PushParent(object value) => _parents.Push(value);
        public void PopParent() => _parents.Pop();

        /// <summary>Innermost first, then the application, whose resources are the global ones.</summary>
        public IEnumerable<object> Parents =>
            _parents.Concat(Application.Current is { } app ? [app] : Array.Empty<object>());

        public object TargetObject => _parents.Count > 0 ? _parents.Peek() : IntermediateRoot!;
        public object TargetProperty => ProvideTargetProperty!;

        public object? GetService(Type serviceType) =>
            serviceType.IsInstanceOfType(this) ? this : parent?.GetService(serviceType);
    }
}

/// <summary>Property accessors for the compiled bindings of the Monitoring rows.</summary>
public static class XamlIlHelpers
{
    private static IPropertyInfo Property<T, TValue>(string name, Func<T, TValue> get) =>
        new ClrPropertyInfo(name, o => get((T)o), null, typeof(TValue));

    public static IPropertyInfo ThreadLoadPercent() => Property<ThreadLoad, double>(nameof(ThreadLoad.Percent), t => t.Percent);
    public static IPropertyInfo DriveName() => Property<DriveViewModel, string>(nameof(DriveViewModel.Name), d => d.Name);
    public static IPropertyInfo DriveDetail() => Property<DriveViewModel, string>(nameof(DriveViewModel.Detail), d => d.Detail);
    public static IPropertyInfo DrivePercent() => Property<DriveViewModel, double>(nameof(DriveViewModel.Percent), d => d.Percent);
    public static IPropertyInfo SensorRowHardware() => Property<SensorRow, string>(nameof(SensorRow.Hardware), r => r.Hardware);
    public static IPropertyInfo SensorRowName() => Property<SensorRow, string>(nameof(SensorRow.Name), r => r.Name);
    public static IPropertyInfo SensorRowValue() => Property<SensorRow, string>(nameof(SensorRow.Value), r => r.Value);
}

public static class XamlDynamicSetters
{
    /// <summary>Sets a text block's font from a resource value, which may still be unresolved.</summary>
    public static void SetFontFamily(TextBlock target, object? value)
    {
        if (value is FontFamily family) target.FontFamily = family;
    }
}
