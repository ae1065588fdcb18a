namespace SytaRio.App.Avalonia.Views;

// One row of an installed-modules license list: display name + expiry text.
public sealed record LicenseModuleRow(string DisplayName, string UntilText);
