/*
 * Declares two nested value holders: a read-only quick-filter option pairing a filter code with a
 * label, and a settable saved search holding an id, label, search text and filter code.
 */
using Avalonia.Controls;
using System;
using System.ComponentModel;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseManagerWindow : Window, INotifyPropertyChanged
{
    public sealed class ReleaseManagerQuickFilterOption
    {
        public ReleaseManagerQuickFilterOption(string filterCode, string displayName)
        {
            FilterCode = filterCode;
            DisplayName = displayName;
        }

        public string FilterCode { get; }
        public string DisplayName { get; }

        /// <summary>
        /// Returning DisplayName makes the label, not the type name, appear wherever the option is
        /// turned into text.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public sealed class ReleaseManagerSavedSearch
    {
        public Guid SearchId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Unlike DisplayName, this has no initializer, so it stays null until set.
        /// </summary>
        public string SearchText { get; set; }
        /// <summary>
        /// A new saved search carries the "all" code until another is assigned.
        /// </summary>
        public string FilterCode { get; set; } = "all";

        public override string ToString() => DisplayName;
    }
}
