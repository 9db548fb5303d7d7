using System;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;

namespace MyRGB.App.ViewModels;

/// <summary>
/// Asks for support, once in a while, after the app has been opened on a handful of days.
///
/// It stays quiet inside the first week, never asks a supporter, and a "never" is kept.
/// </summary>
public sealed partial class SupportNudgeViewModel : ObservableObject
{
    public const int DaysBeforeAsking = 7;
    public static readonly TimeSpan AskAgainAfter = TimeSpan.FromDays(60);

    readonly AppHost _host;
    readonly AccountViewModel _account;

    [ObservableProperty] bool _isOpen;

    public SupportNudgeViewModel(AppHost host, AccountViewModel account)
    {
        _host = host;
        _account = account;

        // Becoming a supporter closes the ask.
        _account.PropertyChanged += OnAccountChanged;
    }

    /// <summary>The first sponsorship page that's actually configured -- see Funding.</summary>
    static string? Link => Funding.BuyMeACoffeeUrl ?? Funding.Links.Select(l => l.Url).FirstOrDefault();

    /// <summary>Called once when the window shows. Cheap, and says nothing while it has nothing to ask.</summary>
    public void Check(DateTime now)
    {
        var settings = _host.Settings;

        // Counted from *when they were here*, not from when they first opened, so a week of not
        // using the app doesn't count as a week of deciding to.
        var today = DateOnly.FromDateTime(now);
        // At most one day is counted per calendar day, however many times the window opens.
        if (settings.LastUsedDay != today)
        {
            settings.LastUsedDay = today;
            settings.DaysUsed++;
            _host.ScheduleSave();
        }

        // ShouldAsk carries the timing rule; the other checks come from state outside settings.
        IsOpen = ShouldAsk(settings.DaysUsed, settings.SupportAskedAt, settings.SupportAskOff, now)
              && settings.HasSeenWelcome                 // never over somebody's first 'Connected'
              && !_account.IsSupporter
              && Link != null;
    }

    /// <summary>
    /// Whether to ask. Pure, so the rule can be checked without a window open.
    /// </summary>
    internal static bool ShouldAsk(int daysUsed, DateTime? askedAt, bool off, DateTime now)
        => !off && daysUsed >= DaysBeforeAsking
                && (askedAt is not { } last || now - last >= AskAgainAfter);

    void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to supporter closes it; losing supporter status leaves IsOpen as it was.
        if (e.PropertyName == nameof(AccountViewModel.IsSupporter) && _account.IsSupporter)
            IsOpen = false;
    }

    [RelayCommand]
    void Support()
    {
        // Answer still runs without a link, so the ask is recorded either way.
        if (Link is { } url)
            AccountViewModel.OpenLink(url);

        Answer();
    }

    [RelayCommand]
    void Later() => Answer();   // asked about again, in a while

    [RelayCommand]
    void Never()
    {
        // Set before Answer so one save carries both the opt-out and the time.
        _host.Settings.SupportAskOff = true;
        Answer();
    }

    void Answer()
    {
        // Every answer restarts the 60-day wait; Never also sets the flag that stops ShouldAsk for
        // good.
        _host.Settings.SupportAskedAt = DateTime.Now;
        _host.ScheduleSave();
        IsOpen = false;
    }
}
