/*
 * Immutable pairing of a drag-drop kind with a target Guid, equal by value.
 */
using System;
using TELTATRO.VideoProducerContext.Core;

namespace TELTATRO.VideoProducerContext.Blick.State
{
    public sealed record ImageTarget(DragDropKind Kind, Guid TargetID);
}
