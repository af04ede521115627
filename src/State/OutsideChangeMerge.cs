using System.Collections;
using System.Reflection;
using System.Text.Json;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// Combines a change somebody else saved with a change somebody writes, for one working copy.
/// </summary>
/// <remarks>
/// The values sent last are compared with the values read back to find what somebody else
/// changed since. A property the writer left as it was sent takes the value read back. A
/// property changed on both sides is a conflict, and the writer wins it. The exception is a
/// list of records that carry an identity. Such a list is merged one record at a time, so two
/// writers who touched different records both survive. A record somebody else added goes
/// after the record it followed in their list.
///</remarks>
public sealed class OutsideChangeMerge<T> where T : class
{
    /// <summary>
    /// Only public instance properties with a public setter and no index take part, since Merge
    /// must be able to set what it compares. Other properties are never merged.
    /// </summary>
    private static readonly PropertyInfo[] Properties = typeof( T ).GetProperties(
        BindingFlags.Public | BindingFlags.Instance
    ).Where( property => property.CanRead && property.GetSetMethod( ) != null && property.GetIndexParameters( ).Length == 0 ).ToArray( );

    /// <summary>
    /// Each property's JSON text as last sent or read back, keyed by property name. This is the
    /// base of every three-way comparison in Merge.
    /// </summary>
    private Dictionary<string, string> _known;

    public OutsideChangeMerge( T known )
    {
        _known = OutsideChangeMerge<T>.Snapshot( known );
    } // OutsideChangeMerge

    /// <summary>
    /// A working copy as it stands, one property's text at a time.
    /// </summary>
    public static Dictionary<string, string> Snapshot( T value ) =>
        OutsideChangeMerge<T>.Properties.ToDictionary( property => property.Name, property => OutsideChangeMerge<T>.JsonOf( property, value ) );

    /// <summary>
    /// Takes what a writer sent for a working copy that was read freshly a moment before the write.
    ///</summary>
    public void Accept( Dictionary<string, string> sent ) => _known = sent;

    /// <summary>
    /// Takes the known values of the named properties from a copy.
    /// </summary>
    /// <remarks>
    /// Used for values that the save itself sets, which the copy that was sent did not yet hold.
    /// </remarks>
    public void Accept( T read, params string[] propertyNames )
    {
        // Names that are not settable properties are passed over without error.
        foreach ( PropertyInfo property in OutsideChangeMerge<T>.Properties.Where( property => propertyNames.Contains( property.Name ) ) )
        {
            _known[ property.Name ] = OutsideChangeMerge<T>.JsonOf( property, read );
        } // foreach
    } // Accept

    /// <summary>
    /// Brings what somebody else changed since the last known values into the working copy.
    /// </summary>
    /// <returns>The names of the properties that were given a new value in the working copy.</returns>
    public IReadOnlyList<string> Merge( T working, T fresh )
    {
        List<string> taken = [ ];

        foreach ( PropertyInfo property in OutsideChangeMerge<T>.Properties )
        {
            // Values are compared as JSON text, so lists and records compare by content rather
            // than by reference.
            string worked = OutsideChangeMerge<T>.JsonOf( property, working );
            string onDisk = OutsideChangeMerge<T>.JsonOf( property, fresh );
            // Equal on both sides needs nothing, even where both sides made the same change.
            if ( worked == onDisk )
            {
                continue;
            } // if
            // Only somebody else changed it, so the value read back replaces the writer's. The
            // object itself is set, so the working copy then shares it with the fresh copy.
            if ( worked == _known[ property.Name ] )
            {
                property.SetValue( working, property.GetValue( fresh ) );
                taken.Add( property.Name );
                continue;
            } // if

            // Changed here, and perhaps elsewhere too. Anything but a list of records with an
            // identity keeps the writer's value whole.
            OutsideChangeMerge<T>.RecordList records = OutsideChangeMerge<T>.RecordList.Of( property );
            if ( records == null )
            {
                continue;
            } // if

            IList merged = records.Merge( _known[ property.Name ], ( IList )property.GetValue( working ), ( IList )property.GetValue( fresh ) );
            // A null result means the list could not be merged by identity, so the writer's list
            // stands. A merge that changes nothing is not reported.
            if ( merged != null && JsonSerializer.Serialize( merged, property.PropertyType ) != worked )
            {
                property.SetValue( working, merged );
                taken.Add( property.Name );
            } // if
        } // foreach

        // The working copy now holds the fresh values except where the writer won. Those
        // properties still differ from the new base, so they stay the writer's changes at the next
        // merge.
        _known = OutsideChangeMerge<T>.Snapshot( fresh );

        return taken;
    } // Merge

    private static string JsonOf( PropertyInfo property, T value ) => JsonSerializer.Serialize( property.GetValue( value ), property.PropertyType );

    /// <summary>
    /// The way one list of records is merged on its identity and read field by field, built once for its shape.
    /// </summary>
    private sealed class RecordList
    {
        private readonly Type _listType;
        private readonly Type _recordType;
        private readonly PropertyInfo _idProperty;

        private RecordList( Type listType, Type recordType, PropertyInfo idProperty )
        {
            _listType = listType;
            _recordType = recordType;
            _idProperty = idProperty;
        } // RecordList

        /// <summary>
        /// The way one property's list is merged, or null for a property that is not a list of records with a Guid identity.
        /// </summary>
        public static RecordList Of( PropertyInfo property )
        {
            Type listType = property.PropertyType;
            // Only List<T> exactly, since the list is rebuilt with Activator.CreateInstance and
            // read back as this type. Other collections are merged as a whole.
            if ( !listType.IsGenericType || listType.GetGenericTypeDefinition( ) != typeof( List<> ) )
            {
                return null;
            } // if

            Type recordType = listType.GetGenericArguments( )[ 0 ];
            // The identity is a public property named exactly "_id" of type Guid.
            PropertyInfo idProperty = recordType.GetProperty( "_id", BindingFlags.Public | BindingFlags.Instance );
            if ( idProperty == null || idProperty.PropertyType != typeof( Guid ) )
            {
                return null;
            } // if

            return new RecordList( listType, recordType, idProperty );
        } // Of

        /// <summary>
        /// Builds the list that keeps the writer's records and takes what somebody else changed.
        /// </summary>
        /// <remarks>
        /// A record the writer changed or added is kept. Fields the writer left untouched are taken
        /// from the saved record. A record the writer left untouched becomes the saved record, and
        /// it is dropped where somebody else removed it. A record somebody else added goes after
        /// the record it followed in the saved list.
        /// </remarks>
        /// <returns>The combined list, or null where a list cannot be read for the sake of an identity.</returns>
        public IList Merge( string knownJson, IList working, IList fresh )
        {
            if ( working == null || fresh == null )
            {
                return null;
            } // if

            // Read back from text, so the known records are separate objects from the writer's.
            // Known text of "null" gives no list and so no merge.
            IList known = JsonSerializer.Deserialize( knownJson, _listType ) as IList;
            if ( known == null )
            {
                return null;
            } // if

            Dictionary<Guid, object> knownByID = ByID( known );
            Dictionary<Guid, object> freshByID = ByID( fresh );
            // The writer's identities in order. A duplicate here, or in the known or fresh list,
            // makes the whole list unmergeable.
            IList<Guid> workingIDs = working.Cast<object>( ).Select( IDOf ).ToList( );
            if ( knownByID == null || freshByID == null || workingIDs.Distinct( ).Count( ) != workingIDs.Count )
            {
                return null;
            } // if

            // TakeUntouchedFields changes the writer's record objects in place, and those same
            // objects are reused in this list.
            IList merged = ( IList )Activator.CreateInstance( _listType );
            foreach ( object record in working.Cast<object>( ) )
            {
                Guid id = IDOf( record );
                object knownRecord = knownByID.GetValueOrDefault( id );
                object freshRecord = freshByID.GetValueOrDefault( id );
                // A record the writer added or changed is kept, even where somebody else removed it.
                if ( knownRecord == null || Json( record ) != Json( knownRecord ) )
                {
                    if ( knownRecord != null && freshRecord != null )
                    {
                        TakeUntouchedFields( record, knownRecord, freshRecord );
                    } // if
                    merged.Add( record );

                    continue;
                } // if
                // Left untouched here and removed elsewhere, so it is dropped.
                if ( freshRecord == null )
                {
                    continue;
                } // if

                // The writer's own object is kept where the contents match, so only a real change
                // replaces it.
                merged.Add( Json( freshRecord ) == Json( record ) ? record : freshRecord );
            } // foreach

            // The place in merged of the last fresh record already there. Starting at -1 puts
            // records added at the head of the fresh list first.
            int anchor = -1;
            foreach ( object record in fresh.Cast<object>( ) )
            {
                Guid id = IDOf( record );
                int existing = IndexOf( merged, id );
                if ( existing >= 0 )
                {
                    anchor = existing;

                    continue;
                } // if
                // A known record missing from merged was removed by the writer or dropped above,
                // so it is not brought back.
                if ( !knownByID.ContainsKey( id ) && !workingIDs.Contains( id ) )
                {
                    // Moving the anchor keeps several new records in their fresh order. With
                    // merged [A, B] and fresh [A, X, Y, B], A sets the anchor to 0, X goes in at
                    // 1, Y at 2, and B is found at 3, giving [A, X, Y, B].
                    merged.Insert( ++anchor, record );
                } // if
            } // foreach

            return merged;
        } // Merge

        /// <summary>
        /// Takes from the saved record each field the writer's record left as it was known.
        /// </summary>
        /// <remarks>
        /// A field the writer changed is kept as the writer made it.
        /// </remarks>
        private void TakeUntouchedFields( object working, object known, object fresh )
        {
            foreach ( PropertyInfo field in OutsideChangeMerge<T>.RecordList.Fields( this._recordType ) )
            {
                string setByUs = OutsideChangeMerge<T>.RecordList.FieldJson( field, working );
                // A field is taken only where the writer's value still equals the known one and
                // the saved one differs. Comparing as JSON keeps reference types from looking
                // changed when their content is the same.
                if ( setByUs == OutsideChangeMerge<T>.RecordList.FieldJson( field, known ) && setByUs != OutsideChangeMerge<T>.RecordList.FieldJson( field, fresh ) )
                {
                    field.SetValue( working, field.GetValue( fresh ) );
                } // if
            } // foreach
        } // TakeUntouchedFields

        /// <summary>
        /// The readable and settable fields of a record.
        /// </summary>
        private static IEnumerable<PropertyInfo> Fields( Type recordType ) =>
            recordType.GetProperties( BindingFlags.Public | BindingFlags.Instance ).Where(
                field => field.CanRead && field.GetSetMethod( ) != null && field.GetIndexParameters( ).Length == 0 );

        /// <summary>
        /// A field's value as text, so the same value reads the same whatever it is.
        /// </summary>
        private static string FieldJson( PropertyInfo field, object record ) => JsonSerializer.Serialize( field.GetValue( record ), field.PropertyType );

        private Guid IDOf( object record ) => ( Guid )this._idProperty.GetValue( record );

        private string Json( object record ) => JsonSerializer.Serialize( record, this._recordType );

        /// <summary>
        /// The place of the record with the given identity in a list, or -1 where it is not there.
        /// </summary>
        private int IndexOf( IList records, Guid id )
        {
            for ( int index = 0; index < records.Count; index++ )
            {
                if ( IDOf( records[ index ] ) == id )
                {
                    return index;
                } // if
            } // for

            return -1;
        } // IndexOf

        /// <summary>
        /// Each record in a list by its identity, or null where two records share one.
        /// </summary>
        private Dictionary<Guid, object> ByID( IList records )
        {
            Dictionary<Guid, object> byID = [ ];
            foreach ( object record in records.Cast<object>( ) )
            {
                // A shared identity makes the list unreadable by identity, and the caller then
                // keeps the writer's list.
                if ( !byID.TryAdd( IDOf( record ), record ) )
                {
                    return null;
                } // if
            } // foreach

            return byID;
        } // ByID
    } // RecordList
} // OutsideChangeMerge
