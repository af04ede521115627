using Microsoft.AspNetCore.Components;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards
{
   /// <summary>
   /// One media item's take review: a verdict line that opens into the findings and
   /// the measurements, or the verdict alone where only that fits.
   ///
   /// Marking a finding Not a problem, or undoing that, is an ordinary edit through
   /// <see cref="IMediaTakeCommands"/>.
   /// </summary>
   public partial class TakeReviewPanel : ComponentBase
   {
      /// <summary>The prefix of the ids of this panel's elements.</summary>
      [Parameter, EditorRequired] public string IDPrefix { get; set; } = "";

      [Inject] VideoProducerScript Script { get; set; } = null!;
      [Inject] TimeProvider Time { get; set; } = null!;
      [Inject] IErrorLogger Logger { get; set; } = null!;
      [Inject] IMediaTakeCommands Takes { get; set; } = null!;
      [Inject] IMediaItemQueries MediaItems { get; set; } = null!;

      /// <summary>
      /// The open workspace, when there is one. After a save its media is reloaded
      /// so that it shows the change.
      ///
      /// Optional, because the panel is also shown where there is no workspace.
      /// </summary>
      [CascadingParameter] public StoryboardWorkspaceHandle? Handle { get; set; }

      /// <summary>
      /// The item whose take is reviewed. A save reads the item afresh from the store
      /// and writes the changed take back there.
      /// </summary>
      [Parameter, EditorRequired] public MediaItem? Item { get; set; }

      /// <summary>
      /// Show the verdict and nothing else, for places where only the verdict line fits.
      /// </summary>
      [Parameter] public bool VerdictOnly { get; set; }

      /// <summary>Raised whenever the panel's error state changes, so the host can show it.</summary>
      [Parameter] public EventCallback<string?> ErrorChanged { get; set; }

      bool _isOpen;
      bool _isSaving;
      string? _error;

      /// <summary>The item and review time the open state was defaulted for — see OnParametersSet.</summary>
      (Guid item, DateTimeOffset reviewedAt)? _openedFor;

      /// <summary>
      /// The finding whose button a successful save came from, and whether it
      /// dismissed the finding. Focus moves to the button that replaced it once that
      /// has been rendered — see OnAfterRenderAsync.
      /// </summary>
      (int Index, bool Dismiss)? _focusAfterSave;

      /// <summary>
      /// Shown when a save fails. The exception itself goes to the error log.
      /// </summary>
      public const string SaveFailedText = "Could not save that. Try again.";

      bool IsClip => Item!.Kind == FileKind.Video;

      /// <summary>The id of one finding, which the ids of its buttons extend.</summary>
      string FindingID(int index) => $"{IDPrefix}-finding-{index}";
      /// <summary>
      /// Ids use the index in review.Findings, so they stay the same however Sorted orders the
      /// findings, and focus after a save finds its button.
      /// </summary>
      string DismissID(int index) => $"{FindingID(index)}-dismiss";
      string RestoreID(int index) => $"{FindingID(index)}-restore";

      /// <summary>
      /// Default the panel's open state once per review: open when the verdict is
      /// Fix first. The item's id and the review's time together tell a new review
      /// from the same one passed in again, so a re-render does not undo the
      /// producer's own opening or closing of the panel.
      /// </summary>
      protected override void OnParametersSet()
      {
         // No review leaves the open state and _openedFor as they were, so a review that arrives
         // later is still defaulted.
         var review = Item!.Take?.Review;
         if (review is null) return;

         var key = (Item!._id, review.ReviewedAt);
         // Tuples compare element by element.
         if (_openedFor == key) return;

         _openedFor = key;
         // A later change of verdict under the same item and review time leaves the producer's
         // choice alone.
         _isOpen = TakeReviewRules.VerdictNow(review) == ReviewVerdict.FixFirst;
      }

      /// <summary>
      /// Counts come from TakeReviewRules.Counting, not from every finding. Two Major and one Minor
      /// read "Review: Fix first · 2 Major, 1 Minor". Other severities are left out of the numbers.
      /// </summary>
      static string VerdictText(TakeReview review, bool isFixFirst)
      {
         if (!isFixFirst) return "Review: Pass";
         var findings = TakeReviewRules.Counting(review);
         return $"Review: Fix first · "
            + $"{findings.Count(finding => finding.Severity == FindingSeverity.Major)} Major, "
            + $"{findings.Count(finding => finding.Severity == FindingSeverity.Minor)} Minor";
      }

      /// <summary>
      /// Findings in time order, a finding without a time counting as at the start;
      /// at the same time a Major comes before a Minor.
      /// </summary>
      static IEnumerable<(ReviewFinding Finding, int Index)> Sorted(TakeReview review) =>
         review.Findings
            .Select((finding, index) => (Finding: finding, Index: index))
            .OrderBy(pair => pair.Finding.AtSeconds ?? 0)
            .ThenBy(pair => pair.Finding.Severity == FindingSeverity.Major ? 0 : 1);

      /// <summary>
      /// Negative times show as 0:00 and fractions are dropped. Minutes do not roll into hours, so
      /// 125.7 shows 2:05 and 3725 shows 62:05.
      /// </summary>
      static string TimeOf(double seconds)
      {
         var whole = (int)Math.Floor(Math.Max(0, seconds));
         return $"{whole / 60}:{whole % 60:00}";
      }

      /// <summary>
      /// A reason wins over any value. Over limit is added only when Within is false, not null, as
      /// in "Over limit · Noise 3.5 · limit 2".
      /// </summary>
      static string MeasureText(ReviewMeasureLine line) =>
         line.NotMeasuredReason is { } reason
            ? $"{line.Name} · Not measured · {reason}"
            : $"{(line.Within == false ? "Over limit · " : "")}{line.Name} {Number(line.Value)}"
              + $" · limit {Number(line.Threshold)}";

      /// <summary>
      /// This gives up to three decimals with a point in every culture: 1.23456 shows 1.235 and 2.0
      /// shows 2. A missing value shows nothing.
      /// </summary>
      static string Number(double? value) => value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";

      DateTimeOffset Local(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, Time.LocalTimeZone);
      string DateOf(DateTimeOffset at) => Local(at).ToString("d MMM", CultureInfo.InvariantCulture);

      /// <summary>
      /// index is the finding's position in review.Findings, as kept by Sorted, not its place on
      /// screen.
      /// </summary>
      async Task Save(int index, bool dismiss)
      {
         _isSaving = true;
         await ShowError(null);
         try
         {
            // The item's Take is immutable, so the changed one is written with `with`.
            var current = await MediaItems.ByID(Item!._id);
            var take = current?.Take ?? throw new InvalidOperationException(
               "the take has no review any more");
            var review = take.Review ?? throw new InvalidOperationException(
               "the take has no review any more");
            var reviewed = dismiss
               ? TakeReviewRules.Dismiss(review, index, Time.GetUtcNow())
               : TakeReviewRules.Restore(review, index);
            await Takes.SetTake(current!._id, take with { Review = reviewed });
            // This is set only after SetTake succeeded, so a failed write never moves focus.
            _focusAfterSave = (index, dismiss);
            // Without a workspace nothing is reloaded, and the panel shows the change only once
            // the host passes a new Item.
            if (Handle is not null) await Handle.ReloadMedia();
         }
         catch (Exception ex)
         {
            Logger.AddToErrorLog(ex,
               dismiss ? "Could not mark a review finding Not a problem."
                  : "Could not undo Not a problem on a review finding.");
            await ShowError(SaveFailedText);
         }
         finally { _isSaving = false; }
      }

      Task ShowError(string? error)
      {
         _error = error;
         return ErrorChanged.HasDelegate ? ErrorChanged.InvokeAsync(error) : Task.CompletedTask;
      }

      /// <summary>
      /// Where focus lands after a saved change. Dismissing a finding replaces its
      /// button with the restore button, and restoring does the reverse, so focus
      /// moves to the replacement. Until that element is there, the attempt is
      /// repeated after each render.
      /// </summary>
      protected override async Task OnAfterRenderAsync(bool firstRender)
      {
         // The id built here equals RestoreID or DismissID for the same index. _focusAfterSave
         // stays set until focus has actually landed.
         if (_focusAfterSave is not { } focus) return;
         var landing = await Script.MoveFocusToOptionalElement(
            $"{FindingID(focus.Index)}-{(focus.Dismiss ? "restore" : "dismiss")}");
         if (landing) _focusAfterSave = null;
      }
   }
}
