using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// The making of a new presentation, once the details have been checked.
/// </summary>
/// <remarks>
/// Prospect and Purpose are trimmed, and Folder is left null when nothing is entered. A
/// storyboard is made and attached before the result is returned.
/// </remarks>
public sealed class PresentationStartCommands
{
    private readonly IPresentationCommands _presentations;
    private readonly IStoryboardQueries _storyboardQueries;
    private readonly IStoryboardCommands _storyboards;
    private readonly IFileCommands _files;
    private readonly IErrorLogger _logger;
    private readonly IProjectFolderCommands _projectFolders;

    public PresentationStartCommands( IPresentationCommands presentations, IStoryboardQueries storyboardQueries,
                                      IStoryboardCommands storyboards, IFileCommands files, IErrorLogger logger,
                                      IProjectFolderCommands projectFolders = null )
    {
        _presentations = presentations;
        _storyboardQueries = storyboardQueries;
        _storyboards = storyboards;
        _files = files;
        _logger = logger;
        _projectFolders = projectFolders;
    } // PresentationStartCommands

    /// <summary>
    /// Makes a presentation with its storyboard attached.
    /// </summary>
    /// <remarks>
    /// The presentation is saved first, and AddStoryboard saves it again with the storyboard
    /// attached. Where the storyboard cannot be made, the saved presentation is returned with
    /// the error, and AddStoryboard can be called for it later.
    /// </remarks>
    public async Task<PresentationStartResult> Create( string prospect, string purpose, string folder, string projectFolder = null )
    {
        // A box left empty is taken as none entered, so one view never holds both a null
        // and an empty string for the same undecided detail.
        string folderName = string.IsNullOrWhiteSpace( folder ) ? null : folder.Trim( );

        // Prospect and purpose must not be null, as they are trimmed. Nothing is saved before the
        // project folder check below, so a blank project folder with project folders in use throws
        // ArgumentException and stores nothing.
        Presentation presentation = new Presentation
                                    {
                                        Prospect = prospect.Trim( ),
                                        Purpose = purpose.Trim( ),
                                        Status = PresentationStatus.Drafting,
                                        ContentRootPath = folderName
                                    };

        // With project folders, the presentation is made through them and needs a project
        // folder; without them, it is saved as it is.
        Presentation created = null != _projectFolders
                                   ? await _projectFolders.Create( presentation,
                                       !string.IsNullOrWhiteSpace( projectFolder )
                                           ? projectFolder.Trim( )
                                           : throw new ArgumentException( "A project folder is required.", nameof( projectFolder ) ) )
                                   : await this._presentations.Save( presentation );

        // The content folder is made together with the presentation.
        EnsureContentFolder( presentation: created );

        // A failure in the storyboard is reported back rather than standing between the
        // presentation that was saved and the person.
        try
        {
            // Awaited inside the try so a failing storyboard is caught here. The content folder
            // step above logs its own failures.
            return new PresentationStartResult( Presentation: await AddStoryboard( presentation: created ) );
        } // try
        catch ( Exception exception )
        {
            this._logger.AddToErrorLog( exception, "The storyboard of a new presentation could not be made: " + created.FriendlyID );

            // This is the copy from the first save. AddStoryboard sets StoryboardID on this same
            // object before its own save, so it may already hold one.
            return new PresentationStartResult( Presentation: created, StoryboardError: exception.Message );
        } // try/catch
    } // Create

    /// <summary>
    /// Makes the storyboard a presentation is in and the presentation remembers it by.
    /// </summary>
    /// <remarks>
    /// A storyboard already kept for the presentation's bin folder is used again; otherwise one
    /// is made, titled after the prospect or, without one, after the presentation's friendly ID.
    /// </remarks>
    public async Task<Presentation> AddStoryboard( Presentation presentation )
    {
        // The bin folder comes from FolderName, not from the content root path.
        string binFolder = PresentationBins.Folder( presentation.FolderName );

        // A storyboard already kept for this bin folder is used again, so calling AddStoryboard
        // after an earlier failure does not make a second one.
        Storyboard storyboard = await this._storyboardQueries.ByBinFolder( binFolder )
                               ?? await this._storyboards.Save( new Storyboard
                                                                {
                                                                    Title = string.IsNullOrWhiteSpace( presentation.Prospect )
                                                                                ? presentation.FriendlyID
                                                                                : presentation.Prospect,
                                                                    BinFolder = binFolder
                                                                } );
        // Set before the save so the stored copy names the storyboard. The copy Save returns
        // replaces the one passed in, and callers should use the returned one.
        presentation.StoryboardID = storyboard._id;
        presentation = await this._presentations.Save( presentation );

        // A bin folder that cannot be made yet is logged rather than failing the presentation,
        // which has already been saved.
        try
        {
            // Made after the save, so the returned presentation can name a storyboard whose bin
            // folder does not exist yet.
            await this._files.EnsureFolder( binFolder );
        } // try
        catch ( Exception exception )
        {
            this._logger.AddToErrorLog( exception, "The folder of a new presentation could not be created yet: " + binFolder );
        } // try/catch

        return presentation;
    } // AddStoryboard

    /// <summary>
    /// Where the presentation was started with one, puts its content folder on disk.
    /// </summary>
    /// <remarks>
    /// A folder that could not be made yet is logged instead of standing between the
    /// presentation that was saved and the person.
    /// </remarks>
    private void EnsureContentFolder( Presentation presentation )
    {
        // Read from the copy the save returned, not from the one built in Create.
        string folder = presentation.ContentRootPath;
        if ( null == folder )
        {
            return;
        } // if
        try
        {
            // Does nothing where the folder already exists. A relative path is taken from the
            // current directory.
            Directory.CreateDirectory( folder );
        } // try
        catch ( Exception exception )
        {
            this._logger.AddToErrorLog( exception, "The folder of a new presentation could not be created yet: " + folder );
        } // try/catch
    } // EnsureContentFolder
} // PresentationStartCommands

/// <summary>
/// What making a new presentation gives back, with the error where the storyboard could not be made.
/// </summary>
public sealed record PresentationStartResult( Presentation Presentation, string StoryboardError = null );
