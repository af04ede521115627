using System;
using TELTATRO.Blicks.Contracts.Systems;
using TELTATRO.VideoProducerContext.Blick.BlickConnects;
using TELTATRO.VideoProducerContext.Core;
using TELTATRO.VideoProducerContext.Core.Entities;
using TELTATRO.VideoProducerContext.Core.Entities.Audio;
using TELTATRO.VideoProducerContext.Core.Entities.Broadcasting;
using TELTATRO.VideoProducerContext.Core.Entities.Images;
using TELTATRO.VideoProducerContext.Core.Entities.Overlays;
using TELTATRO.VideoProducerContext.Core.Entities.Texts;
using TELTATRO.VideoProducerContext.Core.Entities.Videos;
using TELTATRO.VideoProducerContext.Core.Entities.Visual;
using TELTATRO.VideoProducerContext.Media;

namespace TELTATRO.VideoProducerContext.Blick.State
{
    /// <summary>
    /// Records compare by value, so two targets are equal only when both Kind and TargetID match,
    /// and ToString prints both fields.
    /// </summary>
    public sealed record ImageTarget(DragDropKind Kind, Guid TargetID);
}
