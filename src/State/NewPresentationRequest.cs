/*
 * Carries the four text details given when a new presentation is started, as one immutable value.
 */
namespace TELTATRO.VideoProducerContext.Blick.State;

public sealed record NewPresentationRequest(string Prospect, string Purpose, string Folder, string ProjectFolder);
