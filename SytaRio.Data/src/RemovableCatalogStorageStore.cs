/*
 * Records which removable volumes have been seen and their per-volume storage preference, and
 * retires the managed cache folders of catalogs whose volumes have stayed away too long. Registry
 * writes go through WriteAsync, which serializes work on the registry path and re-applies the
 * schema before each action. Preferences are also held in memory: InitializeAsync replaces the
 * whole dictionary and SetPreferenceAsync updates it. Retirement follows a fixed order.
 * RegisterOwnedCacheAsync writes an owner marker file and an ownership row. ExpireOrphansAsync
 * picks stale or half-retired rows, and RetireAsync moves each folder to a quarantine name,
 * re-inspects it, commits the row change and only then deletes files.
 */
using System.Collections.Concurrent;
using System.Globalization;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Dapper;
using Microsoft.Data.Sqlite;
namespace SytaRio.Data;
public sealed class RemovableCatalogStorageStore
{
  /// <summary>
  /// Used when ExpireOrphansAsync gets no retention; a cache qualifies only when both its volume's
  /// last sighting and its own last use are older than now minus this window.
  /// </summary>
  public static readonly TimeSpan DefaultRetention=TimeSpan.FromDays(90);
  /// <summary>
  /// All file-name and path comparisons use this comparer, case-insensitive on Windows and exact
  /// elsewhere.
  /// </summary>
  private static readonly StringComparer Paths=OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal;
  private readonly string _registryDatabasePath;
  private readonly string _managedCacheRoot;
  /// <summary>
  /// Both are optional; when null, the matching external-reference check and the search-state
  /// cleanup are skipped.
  /// </summary>
  private readonly string? _sharedSettingsDatabasePath,_userSettingsDatabasePath;
  private readonly TimeProvider _clock;
  /// <summary>
  /// Run on every WriteAsync connection; IF NOT EXISTS makes repeats harmless. retirement_state is
  /// 0 for active, 1 while quarantining and 2 once retired, and seen_days keeps one row per volume
  /// per UTC day.
  /// </summary>
  private const string Schema="""
CREATE TABLE IF NOT EXISTS removable_catalog_volumes (
    volume_id TEXT PRIMARY KEY NOT NULL,
    preference INTEGER NOT NULL DEFAULT 0 CHECK(preference BETWEEN 0 AND 2),
    first_seen_utc TEXT,
    last_seen_utc TEXT
);
CREATE TABLE IF NOT EXISTS removable_catalog_seen_days (
    volume_id TEXT NOT NULL,
    utc_day TEXT NOT NULL,
    PRIMARY KEY(volume_id,utc_day)
);
CREATE TABLE IF NOT EXISTS removable_catalog_caches (
    database_path TEXT PRIMARY KEY NOT NULL,
    catalog_id TEXT NOT NULL,
    volume_id TEXT NOT NULL,
    owner_token TEXT NOT NULL,
    last_used_utc TEXT NOT NULL,
    retirement_state INTEGER NOT NULL DEFAULT 0 CHECK(retirement_state BETWEEN 0 AND 2)
);
""";
  /// <summary>
  /// State 1 is set before the folder is moved and state 2 inside the final transaction; the active
  /// state 0 is written as a bare literal.
  /// </summary>
  private const int Quarantining=1,RegistryRetired=2;
  /// <summary>
  /// Holds the 32-character "N" GUID owner token, and the folder's marker must match the row's
  /// owner_token before any move or delete.
  /// </summary>
  internal const string OwnerFile=".sytario-removable-owner";
  private const string CatalogFile="catalog.db",CatalogIdFile="catalog-id";
  /// <summary>
  /// Column aliases that map onto OwnedCache; LastSeenUtc is left out and is filled only by the
  /// volume join in ExpireOrphansAsync.
  /// </summary>
  private const string OwnershipColumns="""
    c.database_path AS DatabasePath,c.catalog_id AS CatalogId,c.volume_id AS VolumeId,
    c.owner_token AS OwnerToken,c.last_used_utc AS LastUsedUtc,c.retirement_state AS RetirementState
    """;
  /// <summary>
  /// Dapper row for removable_catalog_volumes; SeenDays is populated only by the counting subquery
  /// in GetObservationsAsync.
  /// </summary>
  private sealed class VolumeRow
  {
    public string VolumeId{get;init;}=string.Empty;public int Preference{get;init;}public string? FirstSeenUtc{get;init;}public string? LastSeenUtc{get;init;}
    public long SeenDays{get;init;}
  }
  /// <summary>
  /// Result of InspectCache: DatabasePath is null when no catalog.db exists, and Folders lists
  /// thumbnail folders children-first so they can be deleted bottom-up.
  /// </summary>
  private sealed record CacheContents(string? DatabasePath,IReadOnlyList<string> Files,IReadOnlyList<string> Folders);
  private sealed class SchemaObject{public string Name{get;init;}=string.Empty;public string Type{get;init;}=string.Empty;}
  /// <summary>
  /// OwnerToken is settable because RegisterOwnedCacheAsync assigns a fresh token before inserting
  /// the row.
  /// </summary>
  private sealed class OwnedCache
  {
    public string DatabasePath{get;init;}=string.Empty;public string CatalogId{get;init;}=string.Empty;public string VolumeId{get;init;}=string.Empty;
    public string OwnerToken{get;set;}=string.Empty;public string LastUsedUtc{get;init;}=string.Empty;
    public string? LastSeenUtc{get;init;}public int RetirementState{get;init;}
  }
  /// <summary>
  /// One row of the catalogs table, used to confirm that a cache still belongs to exactly one
  /// registered catalog.
  /// </summary>
  private sealed class RegistryReference
  {
    public string CatalogId{get;init;}=string.Empty;public string? VolumeId{get;init;}
    public string DatabasePath{get;init;}=string.Empty;public string FolderPath{get;init;}=string.Empty;
  }
  /// <summary>
  /// A catalog database counts as disposable only if each table is listed here and its columns are
  /// a subset of the listed names; one unknown column blocks retirement.
  /// </summary>
  private static readonly Dictionary<string,string[]> RebuildableTables=new(StringComparer.OrdinalIgnoreCase){
    ["files"]=["file_id","relative_path","size","modified","indexed_at","source_fingerprint","thumbnail_guid","thumbnail_hash","thumbnail_modified","exif_json","iptc_json","app_metadata_json","ai_metadata","metadata_hash","custom_order","custom_rank","content_sha256","pixel_sha256","hashed_at_utc","metadata_edit_draft","metadata_draft"],
    ["visual_fingerprints"]=["fingerprint_id","file_id","fingerprint_type","fingerprint_profile","timestamp_ms","dhash64","phash64","source_width","source_height","created_at_utc"],
    ["visual_analysis"]=["analysis_id","file_id","analysis_version","analysis_json","created_utc"],
    ["portrait_retouch_analysis"]=["analysis_id","file_id","analysis_version","retouch_suggested","retouch_candidate_count","retouch_confidence","analysis_json","created_utc"],
    ["file_filter_index"]=["relative_path","file_type","date_taken","camera_model","lens_model","iso","submission_readiness","source_metadata_hash","source_readiness_code","updated_utc"],
    ["catalog_duplicate_signatures"]=["file_id","catalog_revision","source_size","source_modified_utc","source_created_utc","content_sha256","content_computed_at_utc","visual_profile","dhash64","phash64","source_width","source_height","visual_computed_at_utc","schema_version","invalidated","invalidation_generation"]
  };
  /// <summary>
  /// These tables may be present in a disposable database only while they hold no rows.
  /// </summary>
  private static readonly HashSet<string> StateTables=new(StringComparer.OrdinalIgnoreCase){"catalog_settings","release_image_person_links","release_image_property_links","image_release_overrides","release_assignments","release_assignment_images","image_release_validation","image_stock_states","astro_sessions","astro_session_frames","astro_session_merges","astro_frame_analysis","astro_registrations","astro_integrations"};
  /// <summary>
  /// The only triggers tolerated in a disposable database; any other trigger, or any view, blocks
  /// retirement.
  /// </summary>
  private static readonly HashSet<string> RebuildableTriggers=new(StringComparer.OrdinalIgnoreCase){
    "ic_duplicate_signature_revision_v1","ic_duplicate_signature_clear_v1","ic_duplicate_signature_delete_v1","ic_duplicate_signature_revision_v2","ic_duplicate_signature_clear_v2","ic_duplicate_signature_delete_v2"};
  /// <summary>
  /// TagKey values whose app_metadata_json entries count as regenerated file facts rather than user
  /// edits; matching is case-sensitive.
  /// </summary>
  private static readonly HashSet<string> GeneratedFileTags=new(StringComparer.Ordinal)
  {
    "ImageSize","BitsPerPixel","ColorProfile","MediaKind","Duration","FrameRate","VideoCodec","AudioCodec",
    "BitRate","PixelFormat","Rotation","Container","Object","DateObs","Exposure","Gain","Offset",
    "SensorTemperature","Filter","Instrument","Telescope","FocalLength","Binning","BayerPattern",
    "FrameType","RightAscension","Declination","Planes","HeaderCards"
  };
  /// <summary>
  /// InitializeAsync swaps in a new dictionary through Volatile.Write, so readers see either the
  /// old dictionary or the new one. Before initialization it is empty, and every lookup yields
  /// Standard.
  /// </summary>
  private ConcurrentDictionary<string,CatalogStoragePreference> _preferences=new(StringComparer.Ordinal);
  /// <summary>
  /// Both paths are made absolute. The cache root must end in CatalogCache/Removable or an
  /// ArgumentException is thrown, and its trailing separator is trimmed so it equals
  /// Path.GetDirectoryName results in TryGetCacheDirectory.
  /// </summary>
  public RemovableCatalogStorageStore(string registryDatabasePath,string managedCacheRoot,
    TimeProvider? clock=null,string? settingsDatabasePath=null,string? legacySettingsDatabasePath=null){
    _registryDatabasePath=Path.GetFullPath(registryDatabasePath);
    _managedCacheRoot=Path.TrimEndingDirectorySeparator(Path.GetFullPath(managedCacheRoot));
    if(!Paths.Equals(Path.GetFileName(_managedCacheRoot),"Removable")
       ||!Paths.Equals(Path.GetFileName(Path.GetDirectoryName(_managedCacheRoot)),"CatalogCache"))
      throw new ArgumentException("Expected the managed CatalogCache/Removable directory.",nameof(managedCacheRoot));
    _clock=clock??TimeProvider.System;
    _sharedSettingsDatabasePath=settingsDatabasePath==null?null:Path.GetFullPath(settingsDatabasePath);
    _userSettingsDatabasePath=legacySettingsDatabasePath==null?null:Path.GetFullPath(legacySettingsDatabasePath);
  }
  /// <summary>
  /// Loads every stored preference into a fresh dictionary and publishes it in one step; the true
  /// result only satisfies WriteAsync's generic return.
  /// </summary>
  public Task InitializeAsync(CancellationToken ct=default)=>WriteAsync(async(connection,token)=>{
    IEnumerable<VolumeRow> rows=await Dapper.SqlMapper.QueryAsync<VolumeRow>(connection,new CommandDefinition("SELECT volume_id AS VolumeId,preference AS Preference FROM removable_catalog_volumes",cancellationToken:token));
    ConcurrentDictionary<string,CatalogStoragePreference> loaded=new(StringComparer.Ordinal);
    foreach(VolumeRow row in rows)loaded[row.VolumeId]=ParsePreference(row.Preference);
    Volatile.Write(ref _preferences,loaded);return true;
  },ct);
  /// <summary>
  /// Reads only the in-memory dictionary: a blank id or a volume never set both give Standard.
  /// </summary>
  public CatalogStoragePreference GetPreference(string volumeId)=>string.IsNullOrWhiteSpace(volumeId)||!Volatile.Read(ref _preferences).TryGetValue(volumeId,out CatalogStoragePreference p)?CatalogStoragePreference.Standard:p;
  /// <summary>
  /// The upsert changes only preference and leaves the seen timestamps alone. The in-memory value
  /// is updated after the SQL succeeds, still inside the serialized block.
  /// </summary>
  public Task SetPreferenceAsync(string volumeId,CatalogStoragePreference preference,CancellationToken ct=default){
    ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
    if(!Enum.IsDefined(preference))throw new ArgumentOutOfRangeException(nameof(preference));
    return WriteAsync(async(connection,token)=>{
      await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("""
INSERT INTO removable_catalog_volumes(volume_id,preference) VALUES(@VolumeId,@Preference)
ON CONFLICT(volume_id) DO UPDATE SET preference=excluded.preference
""",new{VolumeId=volumeId,Preference=(int)preference},cancellationToken:token));
      Volatile.Read(ref _preferences)[volumeId]=preference;
      return true;
    },ct);
  }
  /// <summary>
  /// Blank ids are dropped and duplicates collapsed before any write. The clock is read once, so
  /// every id in a call gets the same timestamp and UTC day.
  /// </summary>
  public Task ObserveAsync(IReadOnlyCollection<string> verifiedMountedVolumeIds,CancellationToken ct=default)
  {
    ArgumentNullException.ThrowIfNull(verifiedMountedVolumeIds);
    string[] ids=verifiedMountedVolumeIds.Where(id=>!string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
    if(ids.Length==0)return Task.CompletedTask;
    DateTimeOffset observedAt=_clock.GetUtcNow();
    // Stamp yields fixed-width round-trip UTC text, so the SQL MIN/MAX and the < comparisons in
    // ExpireOrphansAsync order these strings chronologically.
    string at=Stamp(observedAt),day=observedAt.UtcDateTime.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
    return WriteAsync(async(connection,token)=>{
      using SqliteTransaction transaction=connection.BeginTransaction();
      foreach(string id in ids){
        token.ThrowIfCancellationRequested();
        // MIN/MAX keep the earliest first sighting and the latest last sighting even if a call
        // arrives with an older clock reading; INSERT OR IGNORE makes repeat sightings on the same
        // day a no-op.
        await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("""
INSERT INTO removable_catalog_volumes(volume_id,first_seen_utc,last_seen_utc) VALUES(@Id,@At,@At)
ON CONFLICT(volume_id) DO UPDATE SET
    first_seen_utc=MIN(COALESCE(first_seen_utc,excluded.first_seen_utc),excluded.first_seen_utc),
    last_seen_utc=MAX(COALESCE(last_seen_utc,excluded.last_seen_utc),excluded.last_seen_utc);
INSERT OR IGNORE INTO removable_catalog_seen_days(volume_id,utc_day) VALUES(@Id,@Day);
""",new{Id=id,At=at,Day=day},transaction,cancellationToken:token));
      }
      transaction. Commit();return true;
    },ct);
  }
  /// <summary>
  /// Goes through WriteAsync although it only reads, which also guarantees the tables exist.
  /// SeenDays counts distinct UTC days, unparseable stamps become null and unknown preferences
  /// become Standard.
  /// </summary>
  public Task<IReadOnlyList<CatalogVolumeObservation>> GetObservationsAsync(CancellationToken ct=default)
  =>WriteAsync(async(connection,token)=>(IReadOnlyList<CatalogVolumeObservation>)(await Dapper.SqlMapper.QueryAsync<VolumeRow>(connection,new CommandDefinition("""
SELECT v.volume_id AS VolumeId,v.preference AS Preference,v.first_seen_utc AS FirstSeenUtc,
    v.last_seen_utc AS LastSeenUtc,
    (SELECT COUNT(*) FROM removable_catalog_seen_days d WHERE d.volume_id=v.volume_id) AS SeenDays
FROM removable_catalog_volumes v ORDER BY v.volume_id
""",cancellationToken:token))).Select(row=>new CatalogVolumeObservation(row.VolumeId,ParsePreference(row.Preference),
      ParseStamp(row.FirstSeenUtc),ParseStamp(row.LastSeenUtc),row.SeenDays)).ToArray(),ct);

  /// <summary>
  /// Each call opens its own connection inside the coordinator's serialized section for the
  /// registry path, applies Schema, then runs the action on that connection.
  /// </summary>
  private Task<T> WriteAsync<T>(Func<SqliteConnection,CancellationToken,Task<T>> action,CancellationToken ct)
    =>SqliteWriteCoordinator.RunSerializedAsync(_registryDatabasePath,async token=>{
      await using SqliteConnection connection=await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_registryDatabasePath,token).ConfigureAwait(false);
      await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition(Schema,cancellationToken:token)).ConfigureAwait(false);
      return await action(connection,token).ConfigureAwait(false);
    },ct);
  private static string Stamp(DateTimeOffset time)=>time.UtcDateTime.ToString("O",CultureInfo.InvariantCulture);
  /// <summary>
  /// Returns null for null or unparseable text; AssumeUniversal makes a stamp with no offset read
  /// as UTC.
  /// </summary>
  private static DateTimeOffset? ParseStamp(string? value)=>DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out DateTimeOffset result)?result:null;
  /// <summary>
  /// Stored values outside the enum, which the CHECK constraint allows up to 2, fall back to
  /// Standard.
  /// </summary>
  private static CatalogStoragePreference ParsePreference(int value)=>Enum.IsDefined(typeof(CatalogStoragePreference),value)?(CatalogStoragePreference)value:CatalogStoragePreference.Standard;
  private static async Task<bool> IsDisposableDatabaseAsync(string? databasePath,CancellationToken ct)
  {
    if(databasePath==null)return true;
    await using SqliteConnection connection=ReadOnlyConnection(databasePath);
    await connection.OpenAsync(ct).ConfigureAwait(false);
    // Turned off before the schema is read so that SQL functions from views or triggers in the
    // inspected file are restricted.
    await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("PRAGMA trusted_schema=OFF",cancellationToken:ct)).ConfigureAwait(false);
    IEnumerable<SchemaObject> objects=await Dapper.SqlMapper.QueryAsync<SchemaObject>(connection,new CommandDefinition("SELECT name AS Name,type AS Type FROM sqlite_schema\nWHERE type IN ('table','trigger','view') AND name NOT GLOB 'sqlite_*'",cancellationToken:ct)).ConfigureAwait(false);
    foreach(SchemaObject schemaObject in objects)
    {
      ct.ThrowIfCancellationRequested();
      if(schemaObject.Type=="trigger"&&RebuildableTriggers.Contains(schemaObject.Name))continue;
      if(schemaObject.Type!="table")return false;
      if(StateTables.Contains(schemaObject.Name))
      {
        // EXISTS yields 0 or 1, so any non-zero value means the state table has at least one row.
        long rows=await Dapper.SqlMapper.ExecuteScalarAsync<long>(connection,new CommandDefinition("SELECT EXISTS(SELECT 1 FROM "+QuoteIdentifier(schemaObject.Name)+")",cancellationToken:ct)).ConfigureAwait(false);
        if(rows!=0L)return false;
        continue;
      }
      if(!RebuildableTables.TryGetValue(schemaObject.Name,out string[]? knownColumns))return false;
      IEnumerable<string> columns=await Dapper.SqlMapper.QueryAsync<string>(connection,new CommandDefinition("SELECT name FROM pragma_table_xinfo(@Table)",new{Table=schemaObject.Name},cancellationToken:ct)).ConfigureAwait(false);
      HashSet<string> names=columns.ToHashSet(StringComparer.OrdinalIgnoreCase);
      // An empty column list is treated as unknown and blocks retirement.
      if(names.Count==0||names.Any(column=>!knownColumns.Contains(column,StringComparer.OrdinalIgnoreCase)))return false;
      if(string.Equals(schemaObject.Name,"files",StringComparison.OrdinalIgnoreCase)
         &&await HasFileStateAsync(connection,names,ct).ConfigureAwait(false))return false;
    }
    // quick_check(1) returns a single row that is "ok" only when no problem is found; any other
    // text means the file is kept.
    string? check=await Dapper.SqlMapper.ExecuteScalarAsync<string>(connection,new CommandDefinition("PRAGMA quick_check(1)",cancellationToken:ct)).ConfigureAwait(false);
    return check=="ok";
  }
  /// <summary>
  /// Builds one OR of predicates from the columns present. In the TRIM/CAST tests, '', 'null', '[]'
  /// and '{}' count as empty, and NULL matches nothing because NOT IN on NULL is not true. Any
  /// non-null custom_order and any non-zero metadata_draft count as user state. Rows with non-empty
  /// app_metadata_json are then parsed one at a time.
  /// </summary>
  private static async Task<bool> HasFileStateAsync(SqliteConnection connection,HashSet<string> columns,CancellationToken ct)
  {
    List<string> predicates=[];
    foreach(string column in new[]{"ai_metadata","metadata_edit_draft","custom_rank","content_sha256","pixel_sha256"})
      if(columns.Contains(column))predicates.Add("TRIM(CAST("+QuoteIdentifier(column)+" AS TEXT)) NOT IN ('','null','[]','{}')");
    if(columns.Contains("custom_order"))predicates.Add("custom_order IS NOT NULL");
    if(columns.Contains("metadata_draft"))predicates.Add("metadata_draft <> 0");
    if(predicates.Count>0&&(await Dapper.SqlMapper.ExecuteScalarAsync<long>(connection,new CommandDefinition("SELECT EXISTS(SELECT 1 FROM files WHERE "+string.Join(" OR ",predicates)+")",cancellationToken:ct)).ConfigureAwait(false))!=0)return true;
    if(!columns.Contains("app_metadata_json"))return false;
    await using SqliteCommand command=connection.CreateCommand();
    // NULL app_metadata_json values fail the NOT IN test, so GetString below only sees non-empty
    // text.
    command.CommandText="SELECT app_metadata_json FROM files WHERE TRIM(app_metadata_json) NOT IN ('','null','[]','{}')";
    await using SqliteDataReader reader=await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
    while(await reader.ReadAsync(ct).ConfigureAwait(false))
      if(!IsGeneratedFileMetadata(reader.GetString(0)))return true;
    return false;
  }
  /// <summary>
  /// True only for a JSON array whose every element is an object with a string TagKey from
  /// GeneratedFileTags, only string or null values, and only the allowed property names. Invalid
  /// JSON gives false and an empty array gives true. For example,
  /// [{"TagKey":"ImageSize","Section":"File"}] is true, but adding "Note":"x" makes it false.
  /// </summary>
  private static bool IsGeneratedFileMetadata(string json)
  {
    try
    {
      using System.Text.Json.JsonDocument document=System.Text.Json.JsonDocument.Parse(json);
      if(document.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Array)return false;
      foreach(System.Text.Json.JsonElement element in document.RootElement.EnumerateArray())
      {
        if(element.ValueKind!=System.Text.Json.JsonValueKind.Object
           ||!element.TryGetProperty("TagKey",out System.Text.Json.JsonElement tagElement)
           ||tagElement.ValueKind!=System.Text.Json.JsonValueKind.String
           ||!GeneratedFileTags.Contains(tagElement.GetString()!))return false;
        foreach(System.Text.Json.JsonProperty property in element.EnumerateObject())
        {
          if(property.Value.ValueKind!=System.Text.Json.JsonValueKind.String
             &&property.Value.ValueKind!=System.Text.Json.JsonValueKind.Null)return false;
          // Allowed names continue. A Section other than null/"File" or a GroupName other than
          // null/"File"/"FITS" breaks out of the switch, and every other name also falls through
          // to the return false below.
          switch(property.Name)
          {
            case"TagKey":case"DisplayName":case"Value":case"ValueTypeName":continue;
            case"Section":if(property.Value.GetString()is null or"File")continue;break;
            case"GroupName":if(property.Value.GetString()is null or"File"or"FITS")continue;break;
          }
          return false;
        }
      }
      return true;
    }
    catch(System.Text.Json.JsonException){return false;}
  }
  /// <summary>
  /// Wraps the name in double quotes and doubles any inner quote, so a"b becomes "a""b".
  /// </summary>
  private static string QuoteIdentifier(string value)=>"\""+value.Replace("\"","\"\"",StringComparison.Ordinal)+"\"";
  /// <summary>
  /// Returns null unless the folder is a plain directory whose marker matches the token and holds
  /// only the marker, the thumbs tree, catalog.db and a catalog-id file naming the same catalog.
  /// Any other entry, for example journal.db, rejects the whole folder. The marker and the root
  /// folder are left out of the lists so that DeleteInspectedCache can verify and remove them last.
  /// </summary>
  private static CacheContents? InspectCache(string directory,OwnedCache cache,CancellationToken ct)
  {
    if(!IsPlainDirectoryPath(directory)||!HasOwnerMarker(directory,cache.OwnerToken))return null;
    List<string> files=[],folders=[];string? database=null;
    foreach(string path in Directory.EnumerateFileSystemEntries(directory))
    {
      ct.ThrowIfCancellationRequested();string name=Path.GetFileName(path);
      if(Paths.Equals(name,OwnerFile))continue;
      if(Paths.Equals(name,"thumbs"))
      {
        if(!InspectThumbnails(path,files,folders,0,ct))return null;
        continue;
      }
      if(!IsPlainFile(path))return null;
      if(Paths.Equals(name,CatalogFile))database=path;
      else if(!Paths.Equals(name,CatalogIdFile)||!HasCatalogId(path,cache.CatalogId))return null;
      files.Add(path);
    }
    return new CacheContents(database,files,folders);
  }
  /// <summary>
  /// Accepts only nested folders named with two hex digits, at most 16 levels deep, and files named
  /// as a GUID with a .jpg or .webp extension; reparse points anywhere fail. A folder is appended
  /// after its children, giving the bottom-up order. On false the caller discards the partly filled
  /// lists.
  /// </summary>
  private static bool InspectThumbnails(string directory,List<string> files,List<string> folders,
    int depth,CancellationToken ct)
  {
    if(depth>16||!IsPlainDirectoryPath(directory))return false;
    foreach(string path in Directory.EnumerateFileSystemEntries(directory))
    {
      ct.ThrowIfCancellationRequested();FileAttributes? attributes=AttributesIfPresent(path);
      if(attributes==null||(attributes.Value&FileAttributes.ReparsePoint)!=0)return false;
      if((attributes.Value&FileAttributes.Directory)!=0)
      {
        string name=Path.GetFileName(path);
        if(name.Length!=2||!name.All(Uri.IsHexDigit)||!InspectThumbnails(path,files,folders,depth+1,ct))return false;
        continue;
      }
      string extension=Path.GetExtension(path);
      if(!IsPlainFile(path)||!Guid.TryParse(Path.GetFileNameWithoutExtension(path),out _)
         ||(!extension.Equals(".jpg",StringComparison.OrdinalIgnoreCase)
            &&!extension.Equals(".webp",StringComparison.OrdinalIgnoreCase)))return false;
      files.Add(path);
    }
    folders.Add(directory);return true;
  }
  /// <summary>
  /// Deletes exactly what inspection listed, rechecking each entry first and throwing IOException
  /// if any became non-plain. The folder must then hold only the matching owner marker, so anything
  /// added after inspection stops the final delete.
  /// </summary>
  private static void DeleteInspectedCache(string directory,OwnedCache cache,CacheContents contents,
    CancellationToken ct)
  {
    foreach(string path in contents.Files)
    {
      ct.ThrowIfCancellationRequested();
      if(!IsPlainFile(path)||!IsPlainDirectoryPath(Path.GetDirectoryName(path)))
        throw new IOException("A quarantined cache entry changed during retirement.");
      File.Delete(path);
    }
    foreach(string path in contents.Folders)
    {
      ct.ThrowIfCancellationRequested();
      if(!IsPlainDirectoryPath(path))
        throw new IOException("A quarantined cache folder changed during retirement.");
      Directory.Delete(path);
    }
    if(!IsPlainDirectoryPath(directory)||!HasOwnerMarker(directory,cache.OwnerToken)
       ||Directory.EnumerateFileSystemEntries(directory).Any(path=>!Paths.Equals(Path.GetFileName(path),OwnerFile)))
      throw new IOException("The cache quarantine changed during retirement.");
    File.Delete(Path.Combine(directory,OwnerFile));Directory.Delete(directory);
  }
  /// <summary>
  /// Returns how many caches were retired or quarantined. With an incomplete snapshot it only
  /// restores quarantined caches on mounted volumes and never retires anything. Retention must be
  /// positive, and catalogs in activeCatalogIds are skipped.
  /// </summary>
  public Task<int> ExpireOrphansAsync(IReadOnlyCollection<string> mountedVolumeIds,
    bool snapshotComplete,Func<Guid,CancellationToken,Task> invalidateProjectionAsync,
    IReadOnlyCollection<Guid>? activeCatalogIds=null,TimeSpan? retention=null,
    Func<string,bool>? canStillRetire=null,CancellationToken ct=default)
  {
    ArgumentNullException.ThrowIfNull(mountedVolumeIds);
    ArgumentNullException.ThrowIfNull(invalidateProjectionAsync);
    // A blank id in the mount list means the snapshot cannot be trusted as complete.
    snapshotComplete=snapshotComplete&&!mountedVolumeIds.Any(string.IsNullOrWhiteSpace);
    HashSet<string> mounted=new(mountedVolumeIds.Where(id=>!string.IsNullOrWhiteSpace(id)),StringComparer.Ordinal);
    // An incomplete snapshot with nothing mounted leaves no cache to restore or retire.
    if(!snapshotComplete&&mounted.Count==0)return Task.FromResult(0);
    TimeSpan window=retention??DefaultRetention;
    if(window<=TimeSpan.Zero)throw new ArgumentOutOfRangeException(nameof(retention));
    DateTimeOffset cutoff=_clock.GetUtcNow()-window;
    HashSet<Guid> active=activeCatalogIds==null?[]:activeCatalogIds.ToHashSet();
    return WriteAsync(async(connection,token)=>{
      // Rows in state 1 are always selected so an interrupted retirement can be resumed or undone;
      // stale rows are added only for a complete snapshot. State-1 rows come first, then the
      // oldest sightings. Caches without a volumes row are never selected because of the inner
      // join.
      IEnumerable<OwnedCache> candidates=await Dapper.SqlMapper.QueryAsync<OwnedCache>(connection,new CommandDefinition("""
SELECT c.database_path AS DatabasePath,c.catalog_id AS CatalogId,c.volume_id AS VolumeId,
c.owner_token AS OwnerToken,c.last_used_utc AS LastUsedUtc,c.retirement_state AS RetirementState,v.last_seen_utc AS LastSeenUtc
FROM removable_catalog_caches c JOIN removable_catalog_volumes v ON v.volume_id=c.volume_id
WHERE c.retirement_state=1 OR (@Complete=1 AND v.last_seen_utc < @Cutoff AND c.last_used_utc < @Cutoff)
ORDER BY c.retirement_state DESC,v.last_seen_utc
""",new{Cutoff=Stamp(cutoff),Complete=snapshotComplete},cancellationToken:token)).ConfigureAwait(false);
      int count=0;
      foreach(OwnedCache cache in candidates)
      {
        token.ThrowIfCancellationRequested();
        // Rows with a blank volume or an unparseable or empty catalog id are ignored rather than
        // retired.
        if(string.IsNullOrWhiteSpace(cache.VolumeId)||!Guid.TryParse(cache.CatalogId,out Guid catalogId)||catalogId==Guid.Empty
           ||active.Contains(catalogId))continue;
        try
        {
          // A cache on a mounted volume is never retired; if it was mid-quarantine it is put back.
          if(mounted.Contains(cache.VolumeId))
          {
            if(cache.RetirementState==Quarantining)await RestoreMountedCacheAsync(connection,cache,token).ConfigureAwait(false);
            continue;
          }
          if(!snapshotComplete)continue;
          DateTimeOffset? lastSeen=ParseStamp(cache.LastSeenUtc),lastUsed=ParseStamp(cache.LastUsedUtc);
          // Age is rechecked because state-1 rows arrive regardless of age. With 90-day retention
          // and a volume seen 10 days ago, such a row is skipped and stays in state 1.
          if(lastSeen is null||lastSeen.Value>=cutoff||lastUsed is null||lastUsed.Value>=cutoff)continue;
          if(await RetireAsync(connection,cache,catalogId,invalidateProjectionAsync,canStillRetire,token).ConfigureAwait(false))count++;
        }
        catch(Exception ex) when(IsUnavailable(ex)){}
      }
      return count;
    },ct);
  }
  /// <summary>
  /// If the catalogs table still has one matching row, it only invalidates the projection and marks
  /// the row as quarantining, which the caller counts. Otherwise it checks the veto callback and
  /// the settings databases, then marks state 1 and re-reads the registry. Next it renames the
  /// folder to .retired-&lt;token&gt;, inspects it and checks the database. It commits state 2, or
  /// removes the row when nothing references it, and only then deletes the files.
  /// </summary>
  private async Task<bool> RetireAsync(SqliteConnection connection,OwnedCache cache,Guid catalogId,
    Func<Guid,CancellationToken,Task> invalidateProjectionAsync,Func<string,bool>? canStillRetire,
    CancellationToken ct)
  {
    if(!TryGetCacheDirectory(cache.DatabasePath,out string directory)
       ||!Guid.TryParseExact(cache.OwnerToken,"N",out _))return false;
    List<RegistryReference> references=await ReadRegistryReferencesAsync(connection,null,cache,ct).ConfigureAwait(false);
    if(references.Count!=0)
    {
      if(references.Count!=1||!MatchesRegistry(references[0],cache))return false;
      await invalidateProjectionAsync(catalogId,ct).ConfigureAwait(false);
      return await SetRetirementStateAsync(connection,cache,Quarantining,null,ct).ConfigureAwait(false);
    }
    if(canStillRetire!=null&&!canStillRetire(cache.CatalogId))return false;
    if(await HasExternalReferencesAsync(cache,Path.GetDirectoryName(cache.DatabasePath)!,ct).ConfigureAwait(false))return false;
    await invalidateProjectionAsync(catalogId,ct).ConfigureAwait(false);
    if(!await SetRetirementStateAsync(connection,cache,Quarantining,null,ct).ConfigureAwait(false))return false;
    // Re-read after marking state 1: a matching registry row that appeared meanwhile sends the row
    // back to state 0 instead of continuing.
    references=await ReadRegistryReferencesAsync(connection,null,cache,ct).ConfigureAwait(false);
    if(references.Count!=0)return references.Count==1&&MatchesRegistry(references[0],cache)
      &&await SetRetirementStateAsync(connection,cache,0,null,ct).ConfigureAwait(false);
    // On SQLite busy or lock errors the whole move-inspect-commit step is retried up to 10 times.
    const int maxBusyAttempts=10;int busyAttempts=0;
    while(true)
    {
      // The quarantine folder sits beside the cache folder under the managed root, so the move is
      // a rename on the same volume.
      string quarantine=Path.Combine(_managedCacheRoot,".retired-"+cache.OwnerToken);
      try
      {
        // An existing quarantine name means an earlier attempt left a folder behind, so nothing is
        // moved.
        if(!IsPlainDirectoryPath(directory)||!HasOwnerMarker(directory,cache.OwnerToken)
           ||AttributesIfPresent(quarantine).HasValue)return false;
        Directory.Move(directory,quarantine);
        // Inspecting after the move checks the exact content that will be deleted. An unexpected
        // entry throws IOException, which the busy handler does not catch. The folder then stays
        // under the quarantine name with the row in state 1, and that row is selected again on
        // later runs.
        CacheContents? contents=InspectCache(quarantine,cache,ct);if(contents==null)throw new IOException("The quarantined cache changed.");
        // The folder is moved back only if nothing has taken its original name, and the row stays
        // in state 1.
        if(!await IsDisposableDatabaseAsync(contents.DatabasePath,ct).ConfigureAwait(false))
        {
          if(!AttributesIfPresent(directory).HasValue)Directory.Move(quarantine,directory);
          await invalidateProjectionAsync(catalogId,ct).ConfigureAwait(false);
          return false;
        }
        ct.ThrowIfCancellationRequested();
        using SqliteTransaction transaction=connection.BeginTransaction();
        references=await ReadRegistryReferencesAsync(connection,transaction,cache,ct).ConfigureAwait(false);
        // A second or conflicting registry row found inside the transaction rolls back and undoes
        // the move.
        if(references.Count>1||references.Count==1&&!MatchesRegistry(references[0],cache))
        {
          transaction.Rollback();
          if(!AttributesIfPresent(directory).HasValue)Directory.Move(quarantine,directory);
          await invalidateProjectionAsync(catalogId,ct).ConfigureAwait(false);
          return false;
        }
        // With one matching registry row only state 2 is set, and the ownership row is kept.
        if(references.Count==1&&!await SetRetirementStateAsync(connection,cache,RegistryRetired,transaction,ct).ConfigureAwait(false))
          throw new IOException("The removable cache reference disappeared during retirement.");
        // With no registry row the ownership row is marked state 2 and deleted, but only while it
        // still carries the same token, so a concurrent re-registration stops the retirement.
        if(references.Count==0&&(!await SetRetirementStateAsync(connection,cache,RegistryRetired,transaction,ct).ConfigureAwait(false)
           ||!await RemoveOwnershipAsync(connection,cache,transaction,ct).ConfigureAwait(false)))
          throw new IOException("The removable cache ownership changed during retirement.");
        // Files are deleted only after the row change commits; the search-state cleanup that
        // follows runs while the registry's serialized block is still held.
        transaction.Commit();
        DeleteInspectedCache(quarantine,cache,contents,ct);
        await ClearSearchReadinessAsync(cache,ct).ConfigureAwait(false);
        return true;
      }
      catch(SqliteException ex) when(SqliteBusyRecovery.IsBusyOrLocked(ex))
      {
        busyAttempts++;
        try{if(!AttributesIfPresent(directory).HasValue)Directory.Move(quarantine,directory);}catch(IOException){}
        if(busyAttempts>=maxBusyAttempts)throw;
        // TickCount64&127 adds 0 to 127 ms of jitter, so each wait lasts 100 to 227 ms.
        await Task.Delay(TimeSpan.FromMilliseconds(100+(Environment.TickCount64&127)),ct).ConfigureAwait(false);
      }
    }
  }
  /// <summary>
  /// Matches on both path and token and reports true only when exactly one row changed, so a row
  /// re-registered under a new token is left alone.
  /// </summary>
  private static async Task<bool> SetRetirementStateAsync(SqliteConnection connection,
    OwnedCache cache,int state,SqliteTransaction? transaction,CancellationToken ct)
    =>await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("""
UPDATE removable_catalog_caches SET retirement_state=@State
WHERE database_path=@DatabasePath AND owner_token=@OwnerToken
""",new{State=state,cache.DatabasePath,cache.OwnerToken},transaction,cancellationToken:ct)).ConfigureAwait(false)==1;
  /// <summary>
  /// The extra retirement_state=2 condition means only a row already marked in the same transaction
  /// can be deleted.
  /// </summary>
  private static async Task<bool> RemoveOwnershipAsync(SqliteConnection connection,OwnedCache cache,
    SqliteTransaction? transaction,CancellationToken ct)
    =>await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("""
DELETE FROM removable_catalog_caches WHERE database_path=@DatabasePath AND owner_token=@OwnerToken AND retirement_state=2
""",cache,transaction,cancellationToken:ct)).ConfigureAwait(false)==1;
  /// <summary>
  /// Acts only when the catalogs table holds exactly one row matching this cache.
  /// </summary>
  private async Task RestoreMountedCacheAsync(SqliteConnection connection,OwnedCache cache,CancellationToken ct)
  {
    if(!TryGetCacheDirectory(cache.DatabasePath,out string directory)
       ||!Guid.TryParseExact(cache.OwnerToken,"N",out _))return;
    List<RegistryReference> references=await ReadRegistryReferencesAsync(connection,null,cache,ct).ConfigureAwait(false);
    if(references.Count!=1||!MatchesRegistry(references[0],cache))return;
    string quarantine=Path.Combine(_managedCacheRoot,".retired-"+cache.OwnerToken);
    await RestoreIfQuarantinedAsync(connection,cache,directory,quarantine).ConfigureAwait(false);
  }
  /// <summary>
  /// Does nothing unless the row is still in state 1; with no row, ExecuteScalar yields 0. If the
  /// original folder is gone, the quarantine is moved back when it is plain and its marker matches.
  /// If the original still exists, no quarantine may exist and the original's marker must match.
  /// Either way the row returns to state 0, and errors of the IsUnavailable kinds are ignored.
  /// </summary>
  private static async Task RestoreIfQuarantinedAsync(SqliteConnection connection,OwnedCache cache,
    string directory,string quarantine)
  {
    try
    {
      if(await Dapper.SqlMapper.ExecuteScalarAsync<int>(connection,new CommandDefinition("SELECT retirement_state FROM removable_catalog_caches WHERE database_path=@DatabasePath AND owner_token=@OwnerToken",cache)).ConfigureAwait(false)!=Quarantining)return;
      if(AttributesIfPresent(directory)==null)
      {
        if(!IsPlainDirectoryPath(quarantine)||!HasOwnerMarker(quarantine,cache.OwnerToken))return;
        Directory.Move(quarantine,directory);
      }
      else if(AttributesIfPresent(quarantine)!=null||!IsPlainDirectoryPath(directory)||!HasOwnerMarker(directory,cache.OwnerToken))return;
      await SetRetirementStateAsync(connection,cache,0,null,CancellationToken.None).ConfigureAwait(false);
    }
    catch(Exception ex) when(IsUnavailable(ex)){}
  }
  /// <summary>
  /// Reports true when attribution_items in the shared settings database names this catalog id or
  /// database path, or when operation_leases in the user settings database names the cache's
  /// journal.db or folder. Comparisons are case-insensitive, and a missing table counts as no
  /// reference.
  /// </summary>
  private async Task<bool> HasExternalReferencesAsync(OwnedCache cache,string folderPath,CancellationToken ct)
  {
    if(_sharedSettingsDatabasePath!=null)
    {
      await using SqliteConnection connection=ReadOnlyConnection(_sharedSettingsDatabasePath);
      await connection.OpenAsync(ct).ConfigureAwait(false);
      if(await HasTableAsync(connection,"attribution_items",ct).ConfigureAwait(false)
         &&await Dapper.SqlMapper.ExecuteScalarAsync<long>(connection,new CommandDefinition("""
SELECT EXISTS(SELECT 1 FROM attribution_items WHERE catalog_id=@CatalogId COLLATE NOCASE
    OR catalog_db_path=@DatabasePath COLLATE NOCASE)
""",cache,cancellationToken:ct)).ConfigureAwait(false)!=0)return true;
    }
    if(_userSettingsDatabasePath!=null)
    {
      await using SqliteConnection connection=ReadOnlyConnection(_userSettingsDatabasePath);
      await connection.OpenAsync(ct).ConfigureAwait(false);
      string journalPath=Path.Combine(Path.GetDirectoryName(cache.DatabasePath)!,"journal.db");
      if(await HasTableAsync(connection,"operation_leases",ct).ConfigureAwait(false)
         &&await Dapper.SqlMapper.ExecuteScalarAsync<long>(connection,new CommandDefinition("""
SELECT EXISTS(SELECT 1 FROM operation_leases WHERE journal_db_path=@Journal COLLATE NOCASE
    OR catalog_folder_path=@Folder COLLATE NOCASE)
""",new{Journal=journalPath,Folder=folderPath},cancellationToken:ct)).ConfigureAwait(false)!=0)return true;
    }
    return false;
  }
  /// <summary>
  /// Deletes this catalog's catalog_search_state rows in the shared settings database under that
  /// database's own serialized section. A settings path equal to the registry path throws, because
  /// this runs while the registry's serialized block is still held.
  /// </summary>
  private async Task ClearSearchReadinessAsync(OwnedCache cache,CancellationToken ct)
  {
    string? path=_sharedSettingsDatabasePath;if(path==null)return;
    if(Paths.Equals(path,_registryDatabasePath))throw new InvalidOperationException("Catalog retirement requires separate registry and shared settings databases.");
    await SqliteWriteCoordinator.RunSerializedAsync(path,async token=>{
      await using SqliteConnection connection=await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(path,token).ConfigureAwait(false);
      if(!await HasTableAsync(connection,"catalog_search_state",token).ConfigureAwait(false))return;
      await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("DELETE FROM catalog_search_state WHERE catalog_id=@CatalogId COLLATE NOCASE",cache,cancellationToken:token)).ConfigureAwait(false);
    },ct).ConfigureAwait(false);
  }
  /// <summary>
  /// Read-only with pooling off, so the file handle closes on dispose; DefaultTimeout is 2 seconds.
  /// </summary>
  private static SqliteConnection ReadOnlyConnection(string path)=>new(new SqliteConnectionStringBuilder
  {
    DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false,DefaultTimeout=2
  }.ToString());
  private static async Task<bool> HasTableAsync(SqliteConnection connection,string table,CancellationToken ct)
    =>await Dapper.SqlMapper.ExecuteScalarAsync<long>(connection,new CommandDefinition("SELECT EXISTS(SELECT 1 FROM sqlite_schema WHERE type='table' AND name=@Table)",new{Table=table},cancellationToken:ct)).ConfigureAwait(false)!=0L;
  /// <summary>
  /// Returns false for a blank volume, an empty catalog id or a path outside the managed layout;
  /// the stored path is always rebuilt as &lt;folder&gt;/catalog.db. Exactly one matching catalogs
  /// row and a plain folder are required. An existing row must be active, on the same volume and
  /// catalog, with a matching marker, and only its last use moves forward. Otherwise the folder may
  /// hold only matching catalog-id files, a new marker is written, and the row is inserted.
  /// </summary>
  public Task<bool> RegisterOwnedCacheAsync(string volumeId,Guid catalogId,string databasePath,CancellationToken ct=default)
  {
    if(string.IsNullOrWhiteSpace(volumeId)||catalogId==Guid.Empty||!TryGetCacheDirectory(databasePath,out string directory))
      return Task.FromResult(false);
    OwnedCache owner=new(){DatabasePath=Path.Combine(directory,CatalogFile),VolumeId=volumeId,
      CatalogId=catalogId.ToString(),LastUsedUtc=Stamp(_clock.GetUtcNow())};
    return WriteAsync(async(connection,token)=>{
      try
      {
        using SqliteTransaction transaction=connection.BeginTransaction();
        List<RegistryReference> references=await ReadRegistryReferencesAsync(connection,transaction,owner,token).ConfigureAwait(false);
        if(references.Count!=1||!MatchesRegistry(references[0],owner)||!IsPlainDirectoryPath(directory))return false;
        OwnedCache? existing=await Dapper.SqlMapper.QuerySingleOrDefaultAsync<OwnedCache>(connection,new CommandDefinition("SELECT "+OwnershipColumns+" FROM removable_catalog_caches c WHERE c.database_path=@DatabasePath",owner,transaction,cancellationToken:token)).ConfigureAwait(false);
        if(existing!=null)
        {
          if(existing.RetirementState!=0||existing.VolumeId!=volumeId
             ||!SameId(existing.CatalogId,owner.CatalogId)||!HasOwnerMarker(directory,existing.OwnerToken))return false;
          await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("""
UPDATE removable_catalog_caches SET last_used_utc=MAX(last_used_utc,@LastUsedUtc)
WHERE database_path=@DatabasePath
""",owner,transaction,cancellationToken:token)).ConfigureAwait(false);
        }
        else
        {
          foreach(string path in Directory.EnumerateFileSystemEntries(directory))
            if(!Paths.Equals(Path.GetFileName(path),CatalogIdFile)||!HasCatalogId(path,owner.CatalogId))return false;
          owner.OwnerToken=Guid.NewGuid().ToString("N");
          string marker=Path.Combine(directory,OwnerFile);
          // CreateNew fails if a marker already exists, and Flush(true) pushes the token to disk
          // before the row is committed.
          await using(FileStream stream=new(marker,FileMode.CreateNew,FileAccess.Write,FileShare.None))
          {
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(owner.OwnerToken),token).ConfigureAwait(false);
            stream.Flush(true);
          }
          await Dapper.SqlMapper.ExecuteAsync(connection,new CommandDefinition("""
INSERT INTO removable_catalog_caches(database_path,catalog_id,volume_id,owner_token,last_used_utc)
VALUES(@DatabasePath,@CatalogId,@VolumeId,@OwnerToken,@LastUsedUtc)
""",owner,transaction,cancellationToken:token)).ConfigureAwait(false);
        }
        transaction.Commit();return true;
      }
      catch(Exception ex) when(IsUnavailable(ex)){return false;}
    },ct);
  }
  /// <summary>
  /// Accepts only a fully qualified &lt;root&gt;/&lt;folder&gt;/catalog.db whose folder name is 40
  /// or 64 hex digits, and returns that folder. For example, &lt;root&gt;/abc/catalog.db fails the
  /// length test.
  /// </summary>
  private bool TryGetCacheDirectory(string? databasePath,out string directory)
  {
    directory=string.Empty;
    if(string.IsNullOrWhiteSpace(databasePath)||!Path.IsPathFullyQualified(databasePath))return false;
    try
    {
      string full=Path.GetFullPath(databasePath);
      if(!Paths.Equals(Path.GetFileName(full),CatalogFile))return false;
      string? parent=Path.GetDirectoryName(full);
      if(parent==null||!Paths.Equals(Path.GetDirectoryName(parent),_managedCacheRoot))return false;
      string name=Path.GetFileName(parent);
      if(name.Length is not(40 or 64)||!name.All(Uri.IsHexDigit))return false;
      directory=parent;return true;
    }
    catch(Exception ex) when(IsUnavailable(ex)){return false;}
  }
  /// <summary>
  /// Finds catalogs rows with the same catalog id, ignoring case, or the same db_path, which also
  /// ignores case on Windows. More than one row means the id and the path point to different
  /// registrations.
  /// </summary>
  private static async Task<List<RegistryReference>> ReadRegistryReferencesAsync(SqliteConnection connection,
    SqliteTransaction? transaction,OwnedCache cache,CancellationToken ct)
  {
    string comparison=OperatingSystem.IsWindows()?" COLLATE NOCASE":string.Empty;
    IEnumerable<RegistryReference> rows=await Dapper.SqlMapper.QueryAsync<RegistryReference>(connection,new CommandDefinition(
      "SELECT catalog_id AS CatalogId,volume_id AS VolumeId,db_path AS DatabasePath,folder_path AS FolderPath\n"+
      "FROM catalogs WHERE catalog_id=@CatalogId COLLATE NOCASE OR db_path=@DatabasePath"+comparison,
      cache,transaction,cancellationToken:ct)).ConfigureAwait(false);
    return rows.ToList();
  }
  /// <summary>
  /// Volume ids must match exactly, so a registry row with a null volume never matches.
  /// </summary>
  private static bool MatchesRegistry(RegistryReference reference,OwnedCache cache)
    =>SameId(reference.CatalogId,cache.CatalogId)&&reference.VolumeId==cache.VolumeId
      &&Paths.Equals(reference.DatabasePath,cache.DatabasePath);
  private static bool SameId(string left,string right)=>string.Equals(left,right,StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// Returns null only for a missing file or folder; other errors such as access denied propagate.
  /// </summary>
  private static FileAttributes? AttributesIfPresent(string path){
    try{return File.GetAttributes(path);}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}
  }
  /// <summary>
  /// Walks from the path up to the root, and every level must be a real directory that is not a
  /// reparse point. A symlinked or junctioned ancestor, or a missing path, gives false.
  /// </summary>
  private static bool IsPlainDirectoryPath(string path)
  {
    for(DirectoryInfo? current=new DirectoryInfo(path);current!=null;current=current.Parent)
    {
      FileAttributes? attributes=AttributesIfPresent(current.FullName);
      if(attributes==null||(attributes.Value&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=FileAttributes.Directory)return false;
    }
    return true;
  }
  private static bool IsPlainFile(string path)
  {
    FileAttributes? attributes=AttributesIfPresent(path);
    // Excludes directories, device entries and reparse points.
    return attributes!=null&&(attributes.Value&(FileAttributes.Directory|FileAttributes.Device|FileAttributes.ReparsePoint))==0;
  }
  private static bool HasOwnerMarker(string directory,string token)
  {
    string path=Path.Combine(directory,OwnerFile);
    // The length check runs before the read so an oversized file is never loaded; the content must
    // equal the token exactly.
    return Guid.TryParseExact(token,"N",out _)&&IsPlainFile(path)&&new FileInfo(path).Length==token.Length
      &&File.ReadAllText(path,System.Text.Encoding.ASCII)==token;
  }
  /// <summary>
  /// The file must be at most 128 bytes and parse as a GUID in any accepted format; its default
  /// string form is compared to the expected id ignoring case.
  /// </summary>
  private static bool HasCatalogId(string path,string expected)
    =>IsPlainFile(path)&&new FileInfo(path).Length<=128&&Guid.TryParse(File.ReadAllText(path),out Guid value)&&SameId(value.ToString(),expected);
  /// <summary>
  /// These exception types mean this one cache or call is skipped with false or no effect;
  /// cancellation and other exceptions still propagate.
  /// </summary>
  private static bool IsUnavailable(Exception ex)
    =>ex is IOException or UnauthorizedAccessException or SqliteException or ArgumentException or NotSupportedException;
}
