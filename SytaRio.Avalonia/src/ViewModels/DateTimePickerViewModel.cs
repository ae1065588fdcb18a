/*
 * Holds the selectable parts of a date and time, built from a seed: year, month and day lists plus
 * three time spinners. Changing the year or month resizes the day list and pulls the chosen day
 * back into range. FinalDateTime clamps every part again before building the result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.App.Avalonia.Localization;
namespace SytaRio.App.Avalonia.ViewModels;

public partial class DateTimePickerViewModel : ObservableObject
{
    public TimeSpinnerViewModel Hour { get; }
    public TimeSpinnerViewModel Minute { get; }
    public TimeSpinnerViewModel Second { get; }
    public ObservableCollection<int> Years { get; } = new();
    public ObservableCollection<string> Months { get; } = new();
    public ObservableCollection<int> Days { get; } = new();

    [ObservableProperty]
    private int selectedYear;

    [ObservableProperty]
    private int selectedMonthIndex;

    public int SelectedMonth => SelectedMonthIndex + 1;

    [ObservableProperty]
    private int selectedDay;

    public DateTimePickerViewModel(DateTime seed)
    {
        // Month names come from the localizer's culture when set; Take(12) and the empty-name
        // filter drop the blank thirteenth entry in MonthNames.
        foreach (var n in (Localizer.Instance.CurrentCulture ?? CultureInfo.CurrentCulture).DateTimeFormat.MonthNames.Take(12).Where(n => !string.IsNullOrEmpty(n)))
            Months.Add(CultureInfo.CurrentCulture.TextInfo.ToTitleCase(n));
        // The range is 1990 to 2100 and widens to include the seed: a 1985 seed gives 1985 to
        // 2100.
        for (var y = Math.Min(1990, seed.Year); y <= Math.Max(2100, seed.Year); y++) Years.Add(y);
        SelectedYear = seed.Year;
        SelectedMonthIndex = seed.Month - 1;
        // Setting year and month already rebuilt the days, but this call makes sure Days is filled
        // before SelectedDay is assigned.
        RebuildDays();
        SelectedDay = seed.Day;
        Hour = new(seed.Hour, 0, 23);
        Minute = new(seed.Minute, 0, 59);
        Second = new(seed.Second, 0, 59);
    }

    partial void OnSelectedYearChanged(int value) => RebuildDays();
    partial void OnSelectedMonthIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedMonth));
        RebuildDays();
    }

    private void RebuildDays()
    {
        // An unset year or an out-of-range month index such as -1 leaves the day list untouched.
        if (SelectedYear <= 0 || SelectedMonthIndex is < 0 or > 11) return;
        var count = DateTime.DaysInMonth(SelectedYear, SelectedMonth);
        while (Days.Count < count) Days.Add(Days.Count + 1);
        while (Days.Count > count) Days.RemoveAt(Days.Count - 1);
        // Example: 31 January 2023 changed to February gives 28 days, so 29 to 31 are removed and
        // the day becomes 28.
        if (SelectedDay > count) SelectedDay = count;
        else if (SelectedDay < 1 && count > 0) SelectedDay = 1;
    }

    public DateTime FinalDateTime
    {
        get
        {
            var year = SelectedYear <= 0 ? DateTime.Now.Year : SelectedYear;
            var month = Math.Clamp(SelectedMonth, 1, 12);
            // A day of zero becomes 1, and the upper bound uses the real month length, so 30
            // February becomes 28 or 29.
            var day = Math.Clamp(SelectedDay <= 0 ? 1 : SelectedDay, 1, DateTime.DaysInMonth(year, month));
            return new DateTime(year, month, day, Math.Clamp(Hour.Value, 0, 23), Math.Clamp(Minute.Value, 0, 59), Math.Clamp(Second.Value, 0, 59));
        }
    }
}
