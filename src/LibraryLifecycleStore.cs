/*
 * Keeps each title's processing state per library root in a SQLite file. One table holds a JSON
 * snapshot of each LibraryTitleState, plus its state as an integer for filtering and counting. A
 * second table maps each media file path to its title key. BeginScan rebuilds a root's rows from a
 * scan, and Read, Find and Counts query them. Every write goes through Write inside a transaction,
 * each method opens its own connection, and the constructor creates the tables.
 */
using System.Text.Json; using Microsoft.Data.Sqlite; using SolriRen.Models; namespace SolriRen;
internal sealed class LibraryLifecycleStore {
 /// <summary>
 /// Pooling is enabled only for the default cache path; a path given by the caller gets unpooled
 /// connections.
 /// </summary>
 readonly string _path; readonly bool _pooling;
 public LibraryLifecycleStore(string? path=null){_path=path??LibraryCache.GetCachePath();_pooling=path==null;using var db=Open();using var c=db.CreateCommand();
 // IF NOT EXISTS lets this run on every construction; title_key is unique across all roots, and
 // the (root,path) key maps a file to one title per root.
 c.CommandText=@"CREATE TABLE IF NOT EXISTS library_title_state (
 title_key TEXT PRIMARY KEY, root TEXT NOT NULL, processing_state INTEGER NOT NULL, snapshot TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS idx_library_title_root ON library_title_state(root,processing_state);
CREATE TABLE IF NOT EXISTS library_title_files (
 root TEXT NOT NULL, path TEXT NOT NULL, title_key TEXT NOT NULL,
 PRIMARY KEY(root,path));";c.ExecuteNonQuery();}
 SqliteConnection Open(){var db=new SqliteConnection($"Data Source={_path};Default Timeout=10;Pooling={_pooling}");db.Open();return db;}
 /// <summary>
 /// A movie yields its MoviePath even when it is blank; a series yields its episode paths with
 /// blank ones dropped.
 /// </summary>
 internal static IEnumerable<string> Paths(SeriesStructure s)=>s.IsMovie?new[]{s.MoviePath}:s.Episodes.Select(x=>x.Path).Where(x=>!string.IsNullOrWhiteSpace(x));
 /// <summary>
 /// Sorting makes the result independent of episode order, e.g.
 /// "A.mkv:1024:&lt;ticks&gt;|b.mkv:2048:&lt;ticks&gt;"; a change in size or write time, or an
 /// added or removed file, changes it, and a path that cannot be inspected becomes "path:missing".
 /// </summary>
 internal static string Fingerprint(SeriesStructure s)=>string.Join("|",Paths(s).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).Select(path=>{try{var fi=new FileInfo(path);return $"{path}:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}";}catch{return path+":missing";}}));
 public void BeginScan(string root,LibraryScanResult scan){
  var structures=scan.Series.Select(x=>new SeriesStructure{SeriesTitle=x.SeriesTitle,Episodes=x.Episodes.Select(e=>new EpisodeInfo{Path=e.FilePath,SeasonNumber=e.SeasonNumber,EpisodeNumber=e.EpisodeNumber,Status=1}).ToList()}).Concat(scan.AllMovies.Select(m=>new SeriesStructure{MediaType="movie",SeriesTitle=m.Title,MoviePath=m.FilePath,ReleaseYear=m.Year})).ToList();
  var existing=Read(root).ToDictionary(x=>x.Key,StringComparer.OrdinalIgnoreCase);using var db=Open();using var tx=db.BeginTransaction();
  // All rows for the root go first, so titles absent from this scan disappear; if anything throws
  // before Commit, the transaction keeps the old rows.
  using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText="DELETE FROM library_title_files WHERE root=@root; DELETE FROM library_title_state WHERE root=@root";c.Parameters.AddWithValue("@root",root);c.ExecuteNonQuery();}
  // Key example: root "d:\lib" and series "Show" give "D:\LIB|TV|SHOW". A saved snapshot is reused
  // only when its fingerprint matches; otherwise a fresh state starts from the new structure.
  foreach(var s in structures){var key=root.ToUpperInvariant()+"|"+((s.IsMovie?"movie|"+s.MoviePath:"tv|"+s.SeriesTitle).ToUpperInvariant());var fp=Fingerprint(s);var exists=existing.TryGetValue(key,out var saved)&&saved.Fingerprint==fp;var st=exists?saved!:new LibraryTitleState{Key=key,Structure=s,Fingerprint=fp};
   // A user's rejection carries over while the title and release year still match: the new
   // structure is attached and the rejection is applied again.
   if(saved?.MatchRejectedByUser==true&&string.Equals(saved.RequestedTitle,s.SeriesTitle,StringComparison.OrdinalIgnoreCase)&&saved.Structure.ReleaseYear==s.ReleaseYear){st.Structure=s;RejectSuggestedMatch(st);}
   // E.g. "D:\lib\Show\S01E01.mkv" gives "Show"; with no path the folder is empty.
   st.RequestedTitle=s.SeriesTitle;st.RequestedFolder=Path.GetFileName(Path.GetDirectoryName(Paths(s).FirstOrDefault()??"")??"")??"";
   // A Ready title whose metadata or cached poster no longer passes IsReady drops back to
   // Processing.
   if(st.State==LibraryProcessingState.Ready&&!IsReady(st.Metadata,st.Poster))st.State=LibraryProcessingState.Processing;
   // INSERT OR REPLACE leaves a path that is listed under two titles mapped to the later one.
   Write(db,tx,root,st);foreach(var path in Paths(s)){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT OR REPLACE INTO library_title_files(root,path,title_key) VALUES(@root,@path,@key)";c.Parameters.AddWithValue("@root",root);c.Parameters.AddWithValue("@path",path);c.Parameters.AddWithValue("@key",key);c.ExecuteNonQuery();}}
  tx.Commit();
 }
 public List<LibraryTitleState> Read(string root,LibraryProcessingState? filter=null){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT snapshot FROM library_title_state WHERE root=@root AND (@state IS NULL OR processing_state=@state)";c.Parameters.AddWithValue("@state",filter.HasValue?(int)filter.Value:(object)DBNull.Value);c.Parameters.AddWithValue("@root",root);using var r=c.ExecuteReader();var list=new List<LibraryTitleState>();while(r.Read()){try{var item=JsonSerializer.Deserialize<LibraryTitleState>(r.GetString(0));if(item!=null)list.Add(item);}catch(JsonException){}}return list;}
 /// <summary>
 /// Only the structure's first path is looked up; a missing mapping or unreadable JSON returns
 /// null.
 /// </summary>
 public LibraryTitleState? Find(string root,SeriesStructure structure){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT s.snapshot FROM library_title_files f JOIN library_title_state s ON s.title_key=f.title_key WHERE f.root=@root AND f.path=@path LIMIT 1";c.Parameters.AddWithValue("@root",root);c.Parameters.AddWithValue("@path",Paths(structure).FirstOrDefault()??"");var json=c.ExecuteScalar() as string;if(json==null)return null;try{return JsonSerializer.Deserialize<LibraryTitleState>(json);}catch(JsonException){return null;}}
 /// <summary>
 /// States with no rows are absent from the dictionary, not present with 0.
 /// </summary>
 public Dictionary<LibraryProcessingState,int> Counts(string root){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT processing_state,COUNT(*) FROM library_title_state WHERE root=@root GROUP BY processing_state";c.Parameters.AddWithValue("@root",root);using var r=c.ExecuteReader();var d=new Dictionary<LibraryProcessingState,int>();while(r.Read())d[(LibraryProcessingState)r.GetInt32(0)]=r.GetInt32(1);return d;}
 /// <summary>
 /// Ends a finished sync for the root: a title still on its way (New, Identifying, Processing,
 /// Enriching) becomes Ready when its metadata and poster pass IsReady, otherwise RetryPending.
 /// Ready, unidentified and retry states are left as they are.
 /// </summary>
 public void MarkCompletedAll(string root){var open=Read(root).Where(x=>x.State is LibraryProcessingState.New or LibraryProcessingState.Identifying or LibraryProcessingState.Processing or LibraryProcessingState.Enriching).ToList();if(open.Count==0)return;using var db=Open();using var tx=db.BeginTransaction();foreach(var item in open){var ready=IsReady(item.Metadata,item.Poster);item.State=ready?LibraryProcessingState.Ready:LibraryProcessingState.RetryPending;item.Reason=ready?"":"Identification or metadata could not finish; retry with Sync.";Write(db,tx,root,item);}tx.Commit();}
 public void Save(string root,LibraryTitleState item){using var db=Open();using var tx=db.BeginTransaction();Write(db,tx,root,item);tx.Commit();}
 /// <summary>
 /// processing_state is written from item.State beside the snapshot, so the indexed column and the
 /// JSON agree.
 /// </summary>
 static void Write(SqliteConnection db,SqliteTransaction tx,string root,LibraryTitleState item){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT OR REPLACE INTO library_title_state(title_key,root,processing_state,snapshot) VALUES(@key,@root,@state,@snapshot)";c.Parameters.AddWithValue("@key",item.Key);c.Parameters.AddWithValue("@root",root);c.Parameters.AddWithValue("@snapshot",JsonSerializer.Serialize(item));c.Parameters.AddWithValue("@state",(int)item.State);c.ExecuteNonQuery();}
 /// <summary>
 /// Changes the item in place only; the caller must write it back, as BeginScan does.
 /// </summary>
 internal static void RejectSuggestedMatch(LibraryTitleState item){item.MatchRejectedByUser=true;item.State=LibraryProcessingState.Unidentified;item.Reason="None of the suggested matches was accepted.";item.Metadata=null;item.Poster="";item.Structure.SeriesId="";}
 /// <summary>
 /// Only a received response with neither a remote nor a local match gives Unidentified; e.g.
 /// (false,false,false) gives RetryPending.
 /// </summary>
 internal static LibraryProcessingState ClassifyUnresolved(bool responseReceived,bool matched,bool localMatch)=>!responseReceived||matched||localMatch?LibraryProcessingState.RetryPending:LibraryProcessingState.Unidentified;
 /// <summary>
 /// Null metadata fails because the lifted TmdbId &gt; 0 comparison is false; the poster must be
 /// non-blank and must pass MediaImageCache.IsValidCachedFile.
 /// </summary>
 internal static bool IsReady(ResolvedSeries? metadata,string poster)=>metadata?.TmdbId>0&&!string.IsNullOrWhiteSpace(metadata.Title)&&!string.IsNullOrWhiteSpace(poster)&&MediaImageCache.IsValidCachedFile(poster);
}
