namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

// The next-step choice on the page, by key: which choice the chooser shows, and the shots a
// link-held prompt left out of its plan. Centralised so both places that carry the control
// stay synchronised, and a $next-step prompt can tick the boxes when its blocks arrive.
public sealed class NextStepPlace
{
	public string PickedKey { get; set; }

	/// <summary>
	/// Get-only and never replaced, so every holder of this place shares one set.
	/// </summary>
	public HashSet<Guid> HeldLinkShotIDs { get; } = [];
}
