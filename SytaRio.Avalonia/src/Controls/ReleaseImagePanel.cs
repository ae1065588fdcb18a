/*
 * Merges the release-panel states of several selected images into one combined view and runs the
 * panel's edit actions. ApplyAggregateState rebuilds the linked people, property subjects,
 * assigned releases and validation reasons from the per-image states, adding a "(count/total)"
 * suffix where the images differ. It then derives the status, readiness and brushes and resets the
 * override editor to "inherit". Each button handler checks the service, the editable paths and the
 * current selection, runs the service calls inside RunPanelActionAsync, and then calls
 * LoadFilesAsync with the current file paths. Override edits are compared with the stored original
 * code and notes to set HasPendingChanges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Controls;

public partial class ReleaseImagePanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// selectedCount is the denominator of every "(count/total)" suffix built below. An empty
    /// states list is handled: CanEdit becomes true, because All on an empty sequence is true. Both
    /// brushes fall back to PendingBrush, because zero distinct codes never equals one, so
    /// states[0] is never read.
    /// </summary>
    private void ApplyAggregateState(IReadOnlyList<ImageReleasePanelState> states, int selectedCount)
    {
        HasActiveSelection = true;

        // Each list is cleared and refilled in place rather than reassigned, and each holds the
        // union of entries across all selected images.
        LinkedPeople.Clear();
        foreach (var link in BuildAggregatePeople(states, selectedCount))
        {
            LinkedPeople.Add(link);
        }

        LinkedPropertySubjects.Clear();
        foreach (var link in BuildAggregatePropertySubjects(states, selectedCount))
        {
            LinkedPropertySubjects.Add(link);
        }

        AssignedReleaseDocuments.Clear();
        foreach (var link in BuildAggregateAssignedReleases(states, selectedCount))
        {
            AssignedReleaseDocuments.Add(link);
        }

        ValidationReasons.Clear();
        foreach (var reason in BuildAggregateValidationReasons(states, selectedCount))
        {
            ValidationReasons.Add(reason);
        }

        // The rebuilt lists contain newly created view objects, so any earlier selection would no
        // longer match an item in them.
        SelectedAssignedReleaseDocument = null;
        SelectedLinkedPerson = null;
        SelectedLinkedPropertySubject = null;
        CanEdit = states.All(state => state.HasIndexedCatalogEntry);

        // Status texts are compared ignoring case. For example, "Attached" and "attached" count as
        // one value, and the first state's spelling is shown.
        var distinctStatuses = states
            .Select(s => s.StatusText)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        StatusText = distinctStatuses.Count == 1 ? distinctStatuses[0] : "Multiple values";
        SummaryText = $"{selectedCount} images selected.";
        InfoText = CanEdit
            ? "Attaching a release or setting an override applies to all selected images."
            : "All selected images must be indexed before they can be edited.";
        StatusBrush = states.Select(s => s.StatusCode).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? ResolveStatusBrush(states[0].StatusCode)
            : PendingBrush;
        // Only the first state's profile name is shown, even when the selected images use
        // different profiles.
        ValidationProfileName = states.Count > 0 ? states[0].ValidationProfileName : string.Empty;
        CommercialReadinessText = states.Select(s => s.CommercialReadinessCode).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? states[0].CommercialReadinessText
            : "Multiple values";
        CommercialReadinessBrush = states.Select(s => s.CommercialReadinessCode).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? ResolveReadinessBrush(states[0].CommercialReadinessCode)
            : PendingBrush;

        // _isPopulatingState is true only during these two assignments. The originals are then set
        // to the same values and HasPendingChanges is cleared, so UpdatePendingChangesState finds
        // no difference until the user changes the override.
        _isPopulatingState = true;
        // If no option has the code "inherit", this becomes null. UpdatePendingChangesState treats
        // a null option as "inherit" anyway.
        SelectedOverrideOption = OverrideOptions.FirstOrDefault(o => o.Code == "inherit");
        OverrideNotes = string.Empty;
        _isPopulatingState = false;
        _originalOverrideCode = "inherit";
        _originalOverrideNotes = string.Empty;
        HasPendingChanges = false;

        // Picks the first available document not assigned to any selected image, including
        // documents assigned to only some of them. If every available document is assigned, it
        // falls back to the first one, and it is null when none are available. The two pickers
        // below follow the same rule.
        SelectedReleaseDocumentToAttach = AvailableReleaseDocuments
            .FirstOrDefault(d => AssignedReleaseDocuments.All(a => a.ReleaseDocumentId != d.ReleaseDocumentId))
            ?? AvailableReleaseDocuments.FirstOrDefault();

        SelectedPersonToAttach = AvailablePeople
            .FirstOrDefault(p => LinkedPeople.All(l => l.PersonId != p.PersonId))
            ?? AvailablePeople.FirstOrDefault();

        SelectedPropertySubjectToAttach = AvailablePropertySubjects
            .FirstOrDefault(s => LinkedPropertySubjects.All(l => l.PropertySubjectId != s.PropertySubjectId))
            ?? AvailablePropertySubjects.FirstOrDefault();

        // HasValidationReasons is raised explicitly because it depends on ValidationReasons, which
        // was refilled above.
        OnPropertyChanged(nameof(HasValidationReasons));
    }

    /// <summary>
    /// Groups person links from all images by PersonId and orders the groups by the first link's
    /// display name, ignoring case. Every field is copied from the first link found in state order.
    /// The count is the number of links, not the number of images. With 3 images selected and a
    /// person linked on 2, the name shows as "Name (2/3)"; with the person linked on all 3, no
    /// suffix is added.
    /// </summary>
    private static IReadOnlyList<ImageReleasePersonLinkView> BuildAggregatePeople(IReadOnlyList<ImageReleasePanelState> states, int totalCount)
    {
        return states
            .SelectMany(state => state.LinkedPeople)
            .GroupBy(link => link.PersonId)
            .OrderBy(group => group.First().DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var sample = group.First();
                var count = group.Count();
                return new ImageReleasePersonLinkView
                {
                    ImagePersonLinkId = sample.ImagePersonLinkId,
                    PersonId = sample.PersonId,
                    DisplayName = count == totalCount ? sample.DisplayName : $"{sample.DisplayName} ({count}/{totalCount})",
                    LinkRole = sample.LinkRole,
                    IdentifiabilityStatus = sample.IdentifiabilityStatus,
                    LinkState = sample.LinkState
                };
            })
            .ToList();
    }

    /// <summary>
    /// Same grouping and suffix rule as BuildAggregatePeople, keyed by PropertySubjectId.
    /// </summary>
    private static IReadOnlyList<ImageReleasePropertyLinkView> BuildAggregatePropertySubjects(IReadOnlyList<ImageReleasePanelState> states, int totalCount)
    {
        return states
            .SelectMany(state => state.LinkedPropertySubjects)
            .GroupBy(link => link.PropertySubjectId)
            .OrderBy(group => group.First().DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var sample = group.First();
                var count = group.Count();
                return new ImageReleasePropertyLinkView
                {
                    ImagePropertyLinkId = sample.ImagePropertyLinkId,
                    PropertySubjectId = sample.PropertySubjectId,
                    DisplayName = count == totalCount ? sample.DisplayName : $"{sample.DisplayName} ({count}/{totalCount})",
                    PropertyRole = sample.PropertyRole,
                    VisibilityStatus = sample.VisibilityStatus,
                    LinkState = sample.LinkState
                };
            })
            .ToList();
    }

    /// <summary>
    /// Same grouping and suffix rule, keyed by ReleaseDocumentId. No per-image link id is carried
    /// over, only the document id.
    /// </summary>
    private static IReadOnlyList<ImageAssignedReleaseView> BuildAggregateAssignedReleases(IReadOnlyList<ImageReleasePanelState> states, int totalCount)
    {
        return states
            .SelectMany(state => state.AssignedReleaseDocuments)
            .GroupBy(link => link.ReleaseDocumentId)
            .OrderBy(group => group.First().DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var sample = group.First();
                var count = group.Count();
                return new ImageAssignedReleaseView
                {
                    ReleaseDocumentId = sample.ReleaseDocumentId,
                    DisplayName = count == totalCount ? sample.DisplayName : $"{sample.DisplayName} ({count}/{totalCount})",
                    CoverageScopeType = sample.CoverageScopeType,
                    CoverageScopeSummary = sample.CoverageScopeSummary,
                    DocumentStatus = sample.DocumentStatus
                };
            })
            .ToList();
    }

    /// <summary>
    /// Reasons are grouped by severity plus exact code, message and hint. Severity is trimmed and
    /// lower-cased, and a null severity becomes "info", so "Error " and "error" merge. Unlike the
    /// lists above, every message gets a suffix, even when all images share it. For example, a
    /// warning on 3 of 5 images reads "message (3/5)".
    /// </summary>
    private IReadOnlyList<ValidationReasonItem> BuildAggregateValidationReasons(IReadOnlyList<ImageReleasePanelState> states, int totalCount)
    {
        return states
            .SelectMany(state => state.ValidationReasons)
            .GroupBy(reason => new
            {
                Severity = reason.Severity?.Trim().ToLowerInvariant() ?? "info",
                reason.Code,
                reason.Message,
                reason.Hint
            })
            .OrderByDescending(group => group.Key.Severity is "blocker" or "error")
            .ThenByDescending(group => group.Key.Severity == "warning")
            .ThenByDescending(group => group.Count())
            .Take(8)
            .Select(group => CreateValidationReasonItem(new ImageReleaseValidationReason
            {
                Severity = group.Key.Severity,
                Code = group.Key.Code,
                Message = $"{group.Key.Message} ({group.Count()}/{totalCount})",
                Hint = group.Key.Hint
            }))
            .ToList();
    }

    /// <summary>
    /// Codes are matched exactly and case-sensitively, and any unlisted code, including null, gets
    /// PendingBrush.
    /// </summary>
    private static IBrush ResolveStatusBrush(string statusCode) => statusCode switch
    {
        "no_release_needed" or "attached" => OkBrush,
        "editorial_only" => EditorialBrush,
        "review_needed" => ReviewBrush,
        "required_missing" or "invalid" or "expired" or "incomplete" => ErrorBrush,
        _ => PendingBrush
    };

    /// <summary>
    /// Any code other than "commercial_ready" and "editorial_only", including unknown ones, gets
    /// ErrorBrush.
    /// </summary>
    private static IBrush ResolveReadinessBrush(string readinessCode) => readinessCode switch
    {
        "commercial_ready" => OkBrush,
        "editorial_only" => EditorialBrush,
        _ => ErrorBrush
    };

    private static ValidationReasonItem CreateValidationReasonItem(ImageReleaseValidationReason reason)
    {
        // A null or whitespace severity is treated as "info". "blocker" and "error" share the
        // "Blocker" label, and "warning" is labelled "Review".
        var normalizedSeverity = string.IsNullOrWhiteSpace(reason.Severity) ? "info" : reason.Severity.Trim().ToLowerInvariant();
        var (severityLabel, severityBrush) = normalizedSeverity switch
        {
            "blocker" or "error" => ("Blocker", ErrorBrush),
            "warning" => ("Review", ReviewBrush),
            _ => ("Info", PendingBrush)
        };

        return new ValidationReasonItem
        {
            SeverityLabel = severityLabel,
            SeverityBrush = severityBrush,
            Message = reason.Message,
            Hint = reason.Hint
        };
    }

    private void UpdatePendingChangesState()
    {
        // A null option counts as "inherit" and null notes count as empty. The code is compared
        // ignoring case, but the notes are compared exactly, so changing "a" to "A" counts as a
        // pending change.
        var currentCode = SelectedOverrideOption?.Code ?? "inherit";
        var currentNotes = OverrideNotes ?? string.Empty;
        HasPendingChanges = !string.Equals(currentCode, _originalOverrideCode, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(currentNotes, _originalOverrideNotes, StringComparison.Ordinal);
    }

    private async void AttachReleaseButton_Click(object? sender, RoutedEventArgs e)
    {
        // The handler returns without feedback when there is no service, no editable path, or no
        // document selected.
        if (_imageReleaseService is null || _editableFilePaths.Count == 0 || SelectedReleaseDocumentToAttach is null)
        {
            return;
        }

        // The selection is captured before awaiting, so the calls use this document even if the
        // property changes during the reload.
        var document = SelectedReleaseDocumentToAttach;

        await RunPanelActionAsync(
            "Attaching release…",
            async () =>
            {
                // A single path uses the per-image call. Two or more paths are sent together in
                // one selection call.
                if (_editableFilePaths.Count == 1)
                {
                    await _imageReleaseService.AttachReleaseToImageAsync(_editableFilePaths[0], document.ReleaseDocumentId);
                }
                else
                {
                    await _imageReleaseService.AttachReleaseToSelectionAsync(_editableFilePaths, document.ReleaseDocumentId);
                }

                // The reload uses _currentFilePaths rather than the editable subset, so all
                // currently shown files are refreshed.
                await LoadFilesAsync(_currentFilePaths);
            });
    }

    private async void DetachReleaseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_imageReleaseService is null || _editableFilePaths.Count == 0 || SelectedAssignedReleaseDocument is null)
        {
            return;
        }

        var assigned = SelectedAssignedReleaseDocument;

        await RunPanelActionAsync(
            "Detaching release…",
            async () =>
            {
                // Paths are processed one at a time, in order. An exception from one call ends the
                // loop and skips the reload inside this lambda.
                foreach (var path in _editableFilePaths)
                {
                    await _imageReleaseService.DetachReleaseFromImageAsync(path, assigned.ReleaseDocumentId);
                }

                await LoadFilesAsync(_currentFilePaths);
            });
    }

    private async void SaveOverrideButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_imageReleaseService is null || _editableFilePaths.Count == 0 || SelectedOverrideOption is null)
        {
            return;
        }

        var option = SelectedOverrideOption;

        await RunPanelActionAsync(
            "Saving manual decision…",
            async () =>
            {
                foreach (var path in _editableFilePaths)
                {
                    // "inherit" clears the override rather than storing it. For any other code,
                    // OverrideNotes is read when each call runs, not captured up front.
                    if (string.Equals(option.Code, "inherit", StringComparison.OrdinalIgnoreCase))
                    {
                        await _imageReleaseService.ClearOverrideAsync(path);
                    }
                    else
                    {
                        await _imageReleaseService.SetOverrideAsync(path, option.Code, OverrideNotes);
                    }
                }

                await LoadFilesAsync(_currentFilePaths);
            });
    }

    private async void AttachPersonButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_imageReleaseService is null || _editableFilePaths.Count == 0 || SelectedPersonToAttach is null)
        {
            return;
        }

        var person = SelectedPersonToAttach;

        await RunPanelActionAsync(
            "Attaching person…",
            async () =>
            {
                foreach (var path in _editableFilePaths)
                {
                    // Each editable image gets the same person id, one awaited call per path.
                    await _imageReleaseService.AttachPersonAsync(path, person.PersonId);
                }

                await LoadFilesAsync(_currentFilePaths);
            });
    }

    private async void DetachPersonButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_imageReleaseService is null || _editableFilePaths.Count == 0 || SelectedLinkedPerson is null)
        {
            return;
        }

        var link = SelectedLinkedPerson;

        await RunPanelActionAsync(
            "Detaching person…",
            async () =>
            {
                foreach (var path in _editableFilePaths)
                {
                    // Detaching uses the link's PersonId, so an aggregated link removes that
                    // person from every editable image, including images that never had the link.
                    await _imageReleaseService.DetachPersonAsync(path, link.PersonId);
                }

                await LoadFilesAsync(_currentFilePaths);
            });
    }

}
