namespace TELTATRO.VideoProducerContext.Blick.Workspace;

using Microsoft.AspNetCore.Components;

/// <summary>
/// One page the project workspace can show.
/// <para>
/// <paramref name="Content"/> is a <see cref="RenderFragment"/>, not a component type.
/// The fragment is built where the project is known, so it carries it;
/// the workspace never has to be told which project the tab is for.
/// </para>
/// <para>
/// <paramref name="QuickPrompts"/> is what the AI input offers on this tab.
/// A tab that doesn't need the model offers none.
/// </para>
/// </summary>
public sealed record WorkspaceTab(string Key, string Label, RenderFragment Content
	, int? Position = null, IReadOnlyList<string>? QuickPrompts = null)
{
}
