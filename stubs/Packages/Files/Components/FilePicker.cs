// Stand-in for TELTATRO.FilesContext.Blick.Components' file picker: a modal list of the files under a
// folder, to pick one or several from, or to cancel.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>Lists a folder's files in a modal window; the picked ones go to <see cref="OnPicked"/>.</summary>
public sealed class FilePicker : ComponentBase
{
    [Parameter] public string Title { get; set; } = "Pick files";

    /// <summary>The folder the picker may not go above.</summary>
    [Parameter] public string RootFolder { get; set; } = "";

    /// <summary>The folder whose files are listed, under <see cref="RootFolder"/>.</summary>
    [Parameter] public string Folder { get; set; } = "";

    /// <summary>What the root is called where no folder is named.</summary>
    [Parameter] public string RootLabel { get; set; } = "Files";

    [Parameter] public bool MultiSelect { get; set; }

    /// <summary>Why a file may not be picked, or null where it may.</summary>
    [Parameter] public Func<FileEntry, string?>? Unpickable { get; set; }

    /// <summary>The confirm button's text for what is picked.</summary>
    [Parameter] public Func<IReadOnlyList<FileEntry>, string>? ConfirmTextFor { get; set; }

    /// <summary>Shown above the list, given the folder listed.</summary>
    [Parameter] public RenderFragment<string>? HeaderContent { get; set; }

    [Parameter] public EventCallback<IReadOnlyList<FileEntry>> OnPicked { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private IFileQueries Files { get; set; } = null!;

    private IReadOnlyList<FileEntry> _entries = [];
    private readonly List<FileEntry> _picked = [];

    // The folder listed now, under RootFolder: Folder until the person goes up from it.
    private string? _folder;
    private string? _givenFolder;

    private string Listed => string.Join('/', new[] { RootFolder, _folder ?? Folder }.Where(part => part.Length > 0));

    protected override async Task OnParametersSetAsync()
    {
        if (_givenFolder != Folder)
        {
            _givenFolder = Folder;
            _folder = Folder;
        }
        await List();
    }

    private async Task List()
    {
        _entries = [.. (await Files.ListRecursive(Listed)).OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)];
        _picked.RemoveAll(entry => !_entries.Contains(entry));
    }

    /// <summary>Lists the folder above the one listed, never above <see cref="RootFolder"/>.</summary>
    private Task Up()
    {
        var folder = _folder ?? "";
        _folder = folder.Contains('/') ? folder[..folder.LastIndexOf('/')] : "";
        return List();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "files-picker");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-label", Title);
        builder.AddAttribute(5, "style", "position:fixed;inset:0;z-index:1100;overflow:auto;background:#fff;padding:1rem");
        builder.OpenElement(6, "h2");
        builder.AddContent(7, Title);
        builder.CloseElement();
        builder.AddContent(8, HeaderContent?.Invoke(Listed));
        if (!string.IsNullOrEmpty(_folder))
        {
            builder.OpenRegion(36);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "files-picker-up");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, Up));
            builder.AddContent(4, "Up one folder");
            builder.CloseElement();
            builder.CloseRegion();
        }
        if (_entries.Count == 0)
        {
            builder.OpenElement(9, "p");
            builder.AddContent(10, $"No files in {(Listed.Length == 0 ? RootLabel : Listed)}.");
            builder.CloseElement();
        }
        builder.OpenElement(11, "ul");
        builder.AddAttribute(12, "class", "files-picker-list");
        foreach (var entry in _entries)
        {
            var reason = Unpickable?.Invoke(entry);
            builder.OpenElement(13, "li");
            builder.SetKey(entry.RelativePath);
            builder.OpenElement(14, "label");
            builder.AddAttribute(15, "title", reason);
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "type", MultiSelect ? "checkbox" : "radio");
            builder.AddAttribute(18, "name", "files-picker");
            builder.AddAttribute(19, "value", entry.RelativePath);
            builder.AddAttribute(20, "disabled", reason is not null);
            builder.AddAttribute(21, "checked", _picked.Contains(entry));
            builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => Toggle(entry)));
            builder.CloseElement();
            builder.AddContent(23, Path.GetRelativePath(Listed.Length == 0 ? "." : Listed, entry.RelativePath).Replace('\\', '/'));
            if (reason is not null)
            {
                builder.AddContent(24, $" ({reason})");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "files-picker-cancel");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create(this, OnCancel));
        builder.AddContent(29, "Cancel");
        builder.CloseElement();
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "files-picker-confirm");
        builder.AddAttribute(33, "disabled", _picked.Count == 0);
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create(this, Confirm));
        builder.AddContent(35, ConfirmTextFor?.Invoke(_picked) ?? $"Pick {_picked.Count}");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void Toggle(FileEntry entry)
    {
        if (!MultiSelect)
        {
            _picked.Clear();
        }
        if (!_picked.Remove(entry))
        {
            _picked.Add(entry);
        }
    }

    private Task Confirm() => _picked.Count == 0 ? Task.CompletedTask : OnPicked.InvokeAsync([.. _picked]);
}
