using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

// One next-step choice and its parameter text, by key: a caller's renames apply to both places
// the wording shows, because each place carries the key and builds the text from it.
public sealed record NextStepEntry(string Key, NextStep Step, NextStepText Text);
