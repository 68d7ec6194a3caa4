/*
 * Keeps the whole library in one SQLite file: feed sources and their stories, a full-text index of
 * those stories, website monitors and their change history, keyword rules and their hits, saved
 * filters, software release tracking, AI notes, settings and notifications. The constructor only
 * sets up the connection. InitializeAsync opens it, builds or upgrades the schema and fills gaps
 * in the search index, so it has to run before the other methods. Writes that touch several tables
 * each run in one transaction, so stories, the stories_search index, duplicate groups and
 * notifications move together. Many writers also add notification rows, and PruneHistoryAsync and
 * OptimizeAsync trim that history. Most timestamps are stored as round-trip "O" strings, so SQL
 * cutoff checks on them are text comparisons of that format.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Pelvovo.Intelligence;

/// <summary>
/// Owns one SqliteConnection for its whole lifetime. Every public method builds its commands on
/// that connection, and Dispose releases it.
/// </summary>
public sealed class LibraryStore : IDisposable
{
    /// <summary>
    /// The one connection that all commands are created on. A transaction begun on it applies only
    /// to commands whose Transaction property is set to it.
    /// </summary>
    private readonly SqliteConnection _db;
    public string DatabasePath { get; }

    /// <summary>
    /// A path that is passed in is made absolute against the current directory. Without one, the
    /// file is library.db in PELVOVO_DATA_DIR, or in Pelvovo\Intelligence under local application
    /// data. The directory is created here, but the connection is only opened by InitializeAsync.
    /// </summary>
    public LibraryStore(string? databasePath = null)
    {
        if (databasePath is not null) { DatabasePath = Path.GetFullPath(databasePath); }
        else
        {
            // An empty PELVOVO_DATA_DIR counts as unset, and the per-user local application data
            // folder is used.
            var overrideDir = Environment.GetEnvironmentVariable("PELVOVO_DATA_DIR");
            var directory = overrideDir is { Length: > 0 }
                ? overrideDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvovo", "Intelligence");
            DatabasePath = Path.Combine(directory, "library.db");
        }
        // Creating a directory that already exists does nothing, so this is fine on every start.
        // The null-forgiving operator relies on DatabasePath being a full path that ends in a file
        // name.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        _db = new SqliteConnection($"Data Source={DatabasePath}");
        // Registers ci_contains(haystack, needle) for the filters in GetStoriesAsync. It returns 1
        // when the needle is null or empty, or when the haystack contains it ignoring case under
        // the current culture. A null haystack counts as empty. Otherwise it returns 0. For
        // example, ci_contains('Tech News','news') gives 1 and ci_contains(NULL,'x') gives 0. The
        // last argument marks the function deterministic.
        _db.CreateFunction("ci_contains", (string? haystack, string? needle) =>
            string.IsNullOrEmpty(needle) || (haystack ?? "").Contains(needle, StringComparison.CurrentCultureIgnoreCase) ? 1L : 0L, true);
    }

    /// <summary>
    /// Opens the connection, creates any missing tables, adds columns that older files lack, and
    /// then backfills the search index. Each step can be repeated without harm, so this runs on
    /// every start.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _db.OpenAsync();
        var cmd = _db.CreateCommand();
        // The connection uses WAL journal mode. Every statement is CREATE ... IF NOT EXISTS, so
        // existing tables and data are left alone. stories_search is an FTS5 table whose id column
        // is stored but not indexed. No triggers keep it in step: SaveStoriesAsync,
        // UpdateSourceAsync, UpdateStoryContentAsync, RemoveSourceAsync and CleanupOldStoriesAsync
        // update it by hand alongside stories.
        cmd.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS sources(id INTEGER PRIMARY KEY,name TEXT NOT NULL,url TEXT NOT NULL UNIQUE,last_error TEXT NOT NULL DEFAULT '',last_attempt_utc TEXT NOT NULL DEFAULT '',last_success_utc TEXT NOT NULL DEFAULT '',last_status_code INTEGER);
CREATE TABLE IF NOT EXISTS stories(id TEXT PRIMARY KEY,source_id INTEGER NOT NULL,title TEXT NOT NULL,summary TEXT NOT NULL,content TEXT NOT NULL,url TEXT NOT NULL,author TEXT NOT NULL,published_utc TEXT NOT NULL,is_read INTEGER NOT NULL DEFAULT 0,is_starred INTEGER NOT NULL DEFAULT 0,FOREIGN KEY(source_id) REFERENCES sources(id));
CREATE INDEX IF NOT EXISTS idx_stories_published ON stories(published_utc);
CREATE INDEX IF NOT EXISTS idx_stories_url ON stories(url);
CREATE VIRTUAL TABLE IF NOT EXISTS stories_search USING fts5(id UNINDEXED,title,summary,content,author,source_name);
CREATE TABLE IF NOT EXISTS website_monitors(id INTEGER PRIMARY KEY,name TEXT NOT NULL,url TEXT NOT NULL UNIQUE,latest_hash TEXT NOT NULL DEFAULT '',latest_text TEXT NOT NULL DEFAULT '',last_checked TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS website_changes(id INTEGER PRIMARY KEY,monitor_id INTEGER NOT NULL,changed_utc TEXT NOT NULL,previous_text TEXT NOT NULL,current_text TEXT NOT NULL,FOREIGN KEY(monitor_id) REFERENCES website_monitors(id));
CREATE TABLE IF NOT EXISTS notifications(id INTEGER PRIMARY KEY,kind TEXT NOT NULL,title TEXT NOT NULL,body TEXT NOT NULL,created_utc TEXT NOT NULL,is_read INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS keyword_rules(id INTEGER PRIMARY KEY,name TEXT NOT NULL,expression TEXT NOT NULL UNIQUE,is_enabled INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS keyword_matches(rule_id INTEGER NOT NULL,story_id TEXT NOT NULL,detected_utc TEXT NOT NULL,PRIMARY KEY(rule_id,story_id));
CREATE TABLE IF NOT EXISTS smart_filters(id INTEGER PRIMARY KEY,name TEXT NOT NULL,query TEXT NOT NULL DEFAULT '',author TEXT NOT NULL DEFAULT '',category TEXT NOT NULL DEFAULT '',unread_only INTEGER NOT NULL DEFAULT 0,starred_only INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS duplicate_groups(id INTEGER PRIMARY KEY,created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS software_projects(id INTEGER PRIMARY KEY,name TEXT NOT NULL,repository TEXT NOT NULL UNIQUE,latest_tag TEXT NOT NULL DEFAULT '',last_checked TEXT NOT NULL DEFAULT '',last_error TEXT NOT NULL DEFAULT '',monitor_type TEXT NOT NULL DEFAULT 'github',release_url TEXT NOT NULL DEFAULT '',version_regex TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS software_releases(id INTEGER PRIMARY KEY,project_id INTEGER NOT NULL,tag TEXT NOT NULL,title TEXT NOT NULL,body TEXT NOT NULL,url TEXT NOT NULL,published_utc TEXT NOT NULL,UNIQUE(project_id,tag),FOREIGN KEY(project_id) REFERENCES software_projects(id));
CREATE TABLE IF NOT EXISTS app_settings(key TEXT PRIMARY KEY,value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ai_notes(story_id TEXT PRIMARY KEY,summary TEXT NOT NULL DEFAULT '',category TEXT NOT NULL DEFAULT '',analysis TEXT NOT NULL DEFAULT '',translation TEXT NOT NULL DEFAULT '',updated_utc TEXT NOT NULL);
""";
        await cmd.ExecuteNonQueryAsync();
        // Each ALTER adds a column an older file may not have. Some of these columns, such as
        // last_attempt_utc and monitor_type, are already in the CREATE statements above. On a
        // fresh file those ALTERs fail with "duplicate column name", and TryMigrationAsync ignores
        // that error, so the whole list can run on every start.
        await TryMigrationAsync("ALTER TABLE sources ADD COLUMN category TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE sources ADD COLUMN last_attempt_utc TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE sources ADD COLUMN last_success_utc TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE sources ADD COLUMN last_status_code INTEGER");
        await TryMigrationAsync("ALTER TABLE stories ADD COLUMN duplicate_group_id INTEGER");
        await TryMigrationAsync("ALTER TABLE stories ADD COLUMN image_url TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE stories ADD COLUMN offline_saved INTEGER NOT NULL DEFAULT 0");
        await TryMigrationAsync("ALTER TABLE stories ADD COLUMN offline_path TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE website_monitors ADD COLUMN region_xpath TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE software_projects ADD COLUMN monitor_type TEXT NOT NULL DEFAULT 'github'");
        await TryMigrationAsync("ALTER TABLE software_projects ADD COLUMN release_url TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE software_projects ADD COLUMN version_regex TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE sources ADD COLUMN etag TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE sources ADD COLUMN last_modified TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE website_monitors ADD COLUMN last_error TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE smart_filters ADD COLUMN source TEXT NOT NULL DEFAULT ''");
        await TryMigrationAsync("ALTER TABLE smart_filters ADD COLUMN max_age_days INTEGER NOT NULL DEFAULT 0");
        await TryMigrationAsync("ALTER TABLE smart_filters ADD COLUMN image_only INTEGER NOT NULL DEFAULT 0");
        // Adds an index row, with the source's name, for every story that has none yet, for
        // example stories saved before the index existed. Because of the inner join, stories whose
        // source row is missing are not indexed here.
        var backfill = _db.CreateCommand();
        backfill.CommandText = "INSERT INTO stories_search(id,title,summary,content,author,source_name) SELECT st.id,st.title,st.summary,st.content,st.author,so.name FROM stories st JOIN sources so ON so.id=st.source_id WHERE NOT EXISTS(SELECT 1 FROM stories_search ss WHERE ss.id=st.id)";
        await backfill.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs one schema change. Only the "duplicate column name" error, which SQLite reports when
    /// the column already exists, is swallowed. Any other error propagates and stops
    /// InitializeAsync.
    /// </summary>
    private async Task TryMigrationAsync(string sql)
    {
        try { var cmd = _db.CreateCommand(); cmd.CommandText = sql; await cmd.ExecuteNonQueryAsync(); }
        catch (SqliteException error) when (error.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase)) { }
    }

    /// <summary>
    /// Returns every source sorted by category, then name. last_status_code is the only nullable
    /// column read, and it maps to null. The other text columns default to '', so GetString reads
    /// them directly.
    /// </summary>
    public async Task<List<FeedSource>> GetSourcesAsync()
    {
        var list = new List<FeedSource>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT id,name,url,category,last_error,last_attempt_utc,last_success_utc,last_status_code,etag,last_modified FROM sources ORDER BY category,name";
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new FeedSource { Id = reader.GetInt64(0), Name = reader.GetString(1), Url = reader.GetString(2), Category = reader.GetString(3), LastError = reader.GetString(4), LastAttemptUtc = reader.GetString(5), LastSuccessUtc = reader.GetString(6), LastStatusCode = reader.IsDBNull(7) ? null : reader.GetInt32(7), ETag = reader.GetString(8), LastModified = reader.GetString(9) });
        }
        return list;
    }

    /// <summary>
    /// Adds a source keyed by its URL. If the URL is already present, the UNIQUE constraint makes
    /// the insert a silent no-op: the existing row keeps its name and category, and the caller is
    /// not told. The Id on s is not used.
    /// </summary>
    public async Task SaveSourceAsync(FeedSource s)
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO sources(name,url,category) VALUES($n,$u,$cat) ON CONFLICT(url) DO NOTHING";
        command.Parameters.AddWithValue("$n", s.Name);
        command.Parameters.AddWithValue("$u", s.Url);
        command.Parameters.AddWithValue("$cat", s.Category);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Rewrites a source's name, URL and category. It also clears all of its fetch state: error,
    /// attempt and success times, status code, ETag and Last-Modified. In the same transaction it
    /// copies the new name into the index row of each of the source's stories, so searches on
    /// source_name follow the rename.
    /// </summary>
    public async Task UpdateSourceAsync(long id, FeedSource source)
    {
        using var tx = _db.BeginTransaction();
        var update = _db.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE sources SET name=$n,url=$u,category=$cat,last_error='',last_attempt_utc='',last_success_utc='',last_status_code=NULL,etag='',last_modified='' WHERE id=$id";
        update.Parameters.AddWithValue("$n", source.Name);
        update.Parameters.AddWithValue("$u", source.Url);
        update.Parameters.AddWithValue("$cat", source.Category);
        update.Parameters.AddWithValue("$id", id);
        // Zero rows changed means the id no longer exists. The exception leaves the transaction
        // uncommitted, and disposing it undoes nothing done so far. A new URL that matches another
        // source's URL breaks the UNIQUE constraint, and the update throws a SqliteException in
        // the same way.
        if (await update.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("Source no longer exists.");
        var refresh = _db.CreateCommand();
        refresh.Transaction = tx;
        refresh.CommandText = "UPDATE stories_search SET source_name=$n WHERE id IN (SELECT id FROM stories WHERE source_id=$id)";
        refresh.Parameters.AddWithValue("$n", source.Name);
        refresh.Parameters.AddWithValue("$id", id);
        await refresh.ExecuteNonQueryAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Deletes a source together with its stories and everything attached to them, all in one
    /// transaction, so a failure part way leaves nothing removed.
    /// </summary>
    public async Task RemoveSourceAsync(long id)
    {
        using var tx = _db.BeginTransaction();
        var command = _db.CreateCommand();
        command.Transaction = tx;
        // The order is required. Index rows, keyword matches and AI notes are found through
        // stories.source_id, so they must be deleted before the stories. The last statement
        // removes every duplicate group that no remaining story points to. A group that still has
        // one member elsewhere is kept.
        command.CommandText = "DELETE FROM stories_search WHERE id IN (SELECT id FROM stories WHERE source_id=$id); DELETE FROM keyword_matches WHERE story_id IN (SELECT id FROM stories WHERE source_id=$id); DELETE FROM ai_notes WHERE story_id IN (SELECT id FROM stories WHERE source_id=$id); DELETE FROM stories WHERE source_id=$id; DELETE FROM sources WHERE id=$id; DELETE FROM duplicate_groups WHERE id NOT IN (SELECT DISTINCT duplicate_group_id FROM stories WHERE duplicate_group_id IS NOT NULL)";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
        tx.Commit();
    }

    /// <summary>
    /// Unfiltered overload: a default StoryCriteria, sorted newest first.
    /// </summary>
    public Task<List<Story>> GetStoriesAsync(int offset = 0, int limit = 500) => GetStoriesAsync(new StoryCriteria(), offset, limit);

    /// <summary>
    /// Builds one WHERE clause from the criteria that are set, joining the conditions with AND.
    /// Every value goes in as a bound parameter, never into the SQL text. When no criterion is set,
    /// there is no WHERE clause and all stories qualify.
    /// </summary>
    public Task<List<Story>> GetStoriesAsync(StoryCriteria criteria, int offset = 0, int limit = 500)
    {
        var where = new List<string>();
        var binds = new List<(string Name, object Value)>();
        if (criteria.UnreadOnly) where.Add("st.is_read=0");
        if (criteria.StarredOnly) where.Add("st.is_starred=1");
        if (criteria.ImageOnly) where.Add("st.image_url<>''");
        if (criteria.SourceId is { } sourceId) { where.Add("st.source_id=$sid"); binds.Add(("$sid", sourceId)); }
        // The cutoff is the current UTC time minus MaxAgeDays, in "O" format, compared as text
        // with published_utc. With MaxAgeDays 7, only stories from the last seven days pass. A
        // value of 0 or less adds no age limit.
        if (criteria.MaxAgeDays > 0) { where.Add("st.published_utc>=$cutoff"); binds.Add(("$cutoff", DateTime.UtcNow.AddDays(-criteria.MaxAgeDays).ToString("O"))); }
        // Author, source name, category and free text are substring checks through ci_contains.
        // Whitespace-only values are skipped. The free-text check joins title, summary and content
        // with spaces, so one needle is looked for across all three fields.
        if (!string.IsNullOrWhiteSpace(criteria.Author)) { where.Add("ci_contains(st.author,$author)=1"); binds.Add(("$author", criteria.Author)); }
        if (!string.IsNullOrWhiteSpace(criteria.SourceName)) { where.Add("ci_contains(so.name,$sname)=1"); binds.Add(("$sname", criteria.SourceName)); }
        if (!string.IsNullOrWhiteSpace(criteria.Category)) { where.Add("ci_contains(so.category,$cat)=1"); binds.Add(("$cat", criteria.Category)); }
        if (!string.IsNullOrWhiteSpace(criteria.Text)) { where.Add("ci_contains(st.title||' '||st.summary||' '||st.content,$text)=1"); binds.Add(("$text", criteria.Text)); }
        // Search goes through the FTS index instead. If BuildMatch finds no usable term, the
        // result is an empty list, not an unfiltered one. For example, a search of "!!" returns
        // nothing.
        if (!string.IsNullOrWhiteSpace(criteria.Search))
        {
            var match = BuildMatch(criteria.Search);
            if (match is null) return Task.FromResult(new List<Story>());
            where.Add("st.id IN (SELECT id FROM stories_search WHERE stories_search MATCH $match)");
            binds.Add(("$match", match));
        }
        // Every ordering ends with st.id, so rows with equal keys keep the same order from call to
        // call and offset paging neither skips nor repeats them. Any other Sort value falls back
        // to newest first.
        var order = criteria.Sort switch
        {
            StorySort.SourceAndDate => "so.name,st.published_utc DESC,st.id",
            StorySort.CategoryAndDate => "so.category,so.name,st.published_utc DESC,st.id",
            StorySort.AuthorAndDate => "st.author,st.published_utc DESC,st.id",
            StorySort.Oldest => "st.published_utc ASC,st.id",
            _ => "st.published_utc DESC,st.id"
        };
        // With ListOnly set, only the first 400 characters of content are loaded, which keeps list
        // rows small. GetStoryContentAsync returns the full text.
        return GetStoriesCoreAsync(
            where.Count == 0 ? "" : "WHERE " + string.Join(" AND ", where),
            order, criteria.ListOnly ? "substr(st.content,1,400)" : "st.content",
            c => { foreach (var bind in binds) c.Parameters.AddWithValue(bind.Name, bind.Value); },
            offset, limit);
    }

    /// <summary>
    /// Runs the query built by GetStoriesAsync, its only caller, which supplies the WHERE and ORDER
    /// BY text and a callback that binds their parameters.
    /// </summary>
    private async Task<List<Story>> GetStoriesCoreAsync(string where, string order, string contentExpr,
        Action<SqliteCommand> bind, int offset, int limit)
    {
        var list = new List<Story>();
        var command = _db.CreateCommand();
        // The duplicate count column is 1 for a story in no group. For a grouped story it is the
        // number of stories in that group, itself included. For example, a story in a group with
        // two others reports 3.
        command.CommandText = "SELECT st.id,st.source_id,so.name,st.title,st.summary," + contentExpr + ",st.url,st.image_url,st.author,st.published_utc,st.is_read,st.is_starred,CASE WHEN st.duplicate_group_id IS NULL THEN 1 ELSE (SELECT COUNT(*) FROM stories s2 WHERE s2.duplicate_group_id=st.duplicate_group_id) END,st.offline_saved,st.offline_path FROM stories st JOIN sources so ON so.id=st.source_id " + where + " ORDER BY " + order + " LIMIT $limit OFFSET $offset";
        bind(command);
        // The limit is clamped to 1 through 2000, so a limit of 0 still returns one row. A
        // negative offset becomes 0.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 2000));
        command.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // published_utc is parsed with RoundtripKind, so the stored "O" text comes back with
            // the same DateTimeKind it was saved with. A value that cannot be parsed throws and
            // ends the whole read.
            list.Add(new Story { Id = reader.GetString(0), SourceId = reader.GetInt64(1), SourceName = reader.GetString(2), Title = reader.GetString(3), Summary = reader.GetString(4), Content = reader.GetString(5), Url = reader.GetString(6), ImageUrl = reader.GetString(7), Author = reader.GetString(8), PublishedUtc = DateTime.Parse(reader.GetString(9), null, DateTimeStyles.RoundtripKind), IsRead = reader.GetInt64(10) != 0, IsStarred = reader.GetInt64(11) != 0, DuplicateCount = (int)reader.GetInt64(12), OfflineSaved = reader.GetInt64(13) != 0, OfflinePath = reader.GetString(14) });
        }
        return list;
    }

    /// <summary>
    /// Turns free text into an FTS5 MATCH expression. It takes runs of letters and digits
    /// (underscore excluded), drops repeats ignoring case (keeping the first), keeps at most 12,
    /// and joins them with AND as quoted prefix terms. For example, "Rust, rust 1.80!" gives the
    /// terms Rust, 1 and 80, and the expression "Rust"* AND "1"* AND "80"*. Quoting each term means
    /// words such as OR or NEAR are searched as text, not read as operators. It returns null when
    /// no term remains.
    /// </summary>
    internal static string? BuildMatch(string query)
    {
        var terms = Regex.Matches(query ?? "", @"[^\W_]+", RegexOptions.CultureInvariant).Select(m => m.Value).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToArray();
        return terms.Length == 0 ? null : string.Join(" AND ", terms.Select(x => "\"" + x.Replace("\"", "\"\"") + "\"*"));
    }

    /// <summary>
    /// Full content of one story, or an empty string when the id is not found.
    /// </summary>
    public async Task<string> GetStoryContentAsync(string id)
    {
        var command = _db.CreateCommand();
        command.CommandText = "SELECT content FROM stories WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        return (string?)await command.ExecuteScalarAsync() ?? "";
    }

    /// <summary>
    /// Returns only matching story ids, best FTS rank first, capped at 1 through 50,000. An empty
    /// set comes back when the query has no usable term. The set compares ids ordinally, the same
    /// way the primary key does.
    /// </summary>
    public async Task<HashSet<string>> SearchStoryIdsAsync(string query, int limit = 10000)
    {
        var match = BuildMatch(query);
        if (match is null) return [];
        var command = _db.CreateCommand();
        command.CommandText = "SELECT id FROM stories_search WHERE stories_search MATCH $q ORDER BY rank LIMIT $limit";
        command.Parameters.AddWithValue("$q", match);
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50_000));
        var ids = new HashSet<string>(StringComparer.Ordinal);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// Saves one fetch's stories for a source in a single transaction and returns how many were
    /// new. A story whose id is already stored is ignored entirely, so saving the same feed again
    /// adds nothing. Each new story gets an index row and a duplicate check. At most one
    /// notification is added for the whole batch.
    /// </summary>
    public async Task<int> SaveStoriesAsync(long sourceId, List<Story> items)
    {
        var added = 0;
        using var tx = _db.BeginTransaction();
        foreach (var s in items)
        {
            var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR IGNORE INTO stories(id,source_id,title,summary,content,url,image_url,author,published_utc) VALUES($id,$sid,$t,$s,$c,$u,$img,$a,$d)";
            cmd.Parameters.AddWithValue("$id", s.Id);
            cmd.Parameters.AddWithValue("$sid", sourceId);
            cmd.Parameters.AddWithValue("$t", s.Title);
            cmd.Parameters.AddWithValue("$s", s.Summary);
            cmd.Parameters.AddWithValue("$c", s.Content);
            cmd.Parameters.AddWithValue("$u", s.Url);
            cmd.Parameters.AddWithValue("$img", s.ImageUrl);
            cmd.Parameters.AddWithValue("$a", s.Author);
            // The date is stored as an "O" string, which keeps text comparisons elsewhere in time
            // order and matches the form that the parsing code expects.
            cmd.Parameters.AddWithValue("$d", s.PublishedUtc.ToString("O"));
            // A non-zero row count means the story was really inserted. Only then are the index
            // and duplicate steps run, so ignored stories leave no trace.
            if (await cmd.ExecuteNonQueryAsync() != 0)
            {
                added++;
                var search = _db.CreateCommand();
                search.Transaction = tx;
                // The source_name stored here is the SourceName on the incoming story as the
                // caller set it, not a value read from the sources table.
                search.CommandText = "INSERT OR REPLACE INTO stories_search(id,title,summary,content,author,source_name) VALUES($id,$t,$s,$c,$a,$n)";
                search.Parameters.AddWithValue("$id", s.Id);
                search.Parameters.AddWithValue("$t", s.Title);
                search.Parameters.AddWithValue("$s", s.Summary);
                search.Parameters.AddWithValue("$c", s.Content);
                search.Parameters.AddWithValue("$a", s.Author);
                search.Parameters.AddWithValue("$n", s.SourceName);
                await search.ExecuteNonQueryAsync();
                var candidatesCommand = _db.CreateCommand();
                candidatesCommand.Transaction = tx;
                // Candidates are other stories with the same non-empty URL (SQL = compares text
                // case-sensitively), or stories published within three days either side of the new
                // one. URL matches come first, then the closest in time. At most 400 are read,
                // which bounds the work per new story. Only id, group, title, URL and date are
                // loaded here.
                candidatesCommand.CommandText = "SELECT id,duplicate_group_id,title,url,published_utc FROM stories WHERE id<>$newid AND ((url<>'' AND url=$u) OR julianday(published_utc) BETWEEN julianday($d)-3 AND julianday($d)+3) ORDER BY CASE WHEN url=$u THEN 0 ELSE 1 END,ABS(julianday(published_utc)-julianday($d)) LIMIT 400";
                candidatesCommand.Parameters.AddWithValue("$newid", s.Id);
                candidatesCommand.Parameters.AddWithValue("$u", s.Url);
                candidatesCommand.Parameters.AddWithValue("$d", s.PublishedUtc.ToString("O"));
                string? priorId = null;
                long? groupId = null;
                // The best match so far. It scores 2 for a URL match and 1 for any other likely
                // duplicate, and starts at 0, meaning nothing found yet.
                double bestScore = 0;
                using (var candidates = await candidatesCommand.ExecuteReaderAsync())
                {
                    while (await candidates.ReadAsync())
                    {
                        var candidate = new Story
                        {
                            Id = candidates.GetString(0),
                            Title = candidates.GetString(2),
                            Url = candidates.GetString(3),
                            PublishedUtc = DateTime.Parse(candidates.GetString(4), null, DateTimeStyles.RoundtripKind)
                        };
                        // This check ignores case, unlike the SQL filter. An empty URL never
                        // counts as a match, so stories without links are judged on their text.
                        var urlMatch = string.Equals(s.Url, candidate.Url, StringComparison.OrdinalIgnoreCase) && s.Url.Length > 0;
                        if (!urlMatch)
                        {
                            // A candidate whose title similarity is under 0.52 is dropped without
                            // further work. Between 0.52 and 0.70, the candidate's summary and the
                            // first 6000 characters of its content are loaded so
                            // AreLikelyDuplicates has more to compare. At 0.70 or above, only the
                            // title, URL and date are passed on.
                            var titleOnly = DuplicateDetector.TitleSimilarity(s.Title, candidate.Title);
                            if (titleOnly < 0.52) continue;
                            if (titleOnly < 0.70)
                            {
                                var contentCommand = _db.CreateCommand();
                                contentCommand.Transaction = tx;
                                contentCommand.CommandText = "SELECT summary,substr(content,1,6000) FROM stories WHERE id=$id";
                                contentCommand.Parameters.AddWithValue("$id", candidate.Id);
                                // This second reader runs on the same connection and transaction
                                // while the candidates reader is still open. It is disposed at the
                                // end of this block.
                                using var contentReader = await contentCommand.ExecuteReaderAsync();
                                if (await contentReader.ReadAsync())
                                {
                                    candidate.Summary = contentReader.GetString(0);
                                    candidate.Content = contentReader.GetString(1);
                                }
                            }
                        }
                        // DuplicateDetector makes the final decision for both kinds of candidate,
                        // URL matches included.
                        if (!DuplicateDetector.AreLikelyDuplicates(s, candidate)) continue;
                        var score = string.Equals(s.Url, candidate.Url, StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                        // The comparison is strict, so among equal scores the first candidate
                        // wins. Given the ordering, that is the first URL match, or else the
                        // nearest in time.
                        if (score <= bestScore) continue;
                        bestScore = score; priorId = candidate.Id;
                        // The chosen candidate's group id is read from the current row; null means
                        // it is in no group yet.
                        groupId = candidates.IsDBNull(1) ? null : candidates.GetInt64(1);
                    }
                }
                if (priorId is not null)
                {
                    // When the match has no group, a new group row is created and both stories
                    // join it. The new group's id comes from last_insert_rowid in the same
                    // command.
                    if (groupId is null)
                    {
                        var groupCmd = _db.CreateCommand();
                        groupCmd.Transaction = tx;
                        groupCmd.CommandText = "INSERT INTO duplicate_groups(created_utc) VALUES($d); SELECT last_insert_rowid()";
                        groupCmd.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
                        // A null scalar becomes 0, and the unboxing cast expects a long.
                        groupId = (long)(await groupCmd.ExecuteScalarAsync() ?? 0L);
                        var assign = _db.CreateCommand();
                        assign.Transaction = tx;
                        assign.CommandText = "UPDATE stories SET duplicate_group_id=$g WHERE id IN ($old,$new)";
                        assign.Parameters.AddWithValue("$g", groupId);
                        assign.Parameters.AddWithValue("$old", priorId);
                        assign.Parameters.AddWithValue("$new", s.Id);
                        await assign.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        // The match already has a group, so only the new story joins it, and the
                        // other members stay as they are. For example, if A and B are in group 5
                        // and new story C matches B, C gets group 5 and all three then report a
                        // count of 3.
                        var assign = _db.CreateCommand();
                        assign.Transaction = tx;
                        assign.CommandText = "UPDATE stories SET duplicate_group_id=$g WHERE id=$new";
                        assign.Parameters.AddWithValue("$g", groupId);
                        assign.Parameters.AddWithValue("$new", s.Id);
                        await assign.ExecuteNonQueryAsync();
                    }
                }
            }
        }
        if (added > 0)
        {
            var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            // The notification is titled with the source's name, and its body gives the count, for
            // example "3 new article(s) added to the library." If the source row is missing, the
            // INSERT ... SELECT adds nothing.
            cmd.CommandText = "INSERT INTO notifications(kind,title,body,created_utc) SELECT 'new-article','New publications · '||name,$body,$date FROM sources WHERE id=$id";
            cmd.Parameters.AddWithValue("$body", $"{added} new article(s) added to the library.");
            cmd.Parameters.AddWithValue("$date", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$id", sourceId);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
        return added;
    }

    /// <summary>
    /// Shared helper for single-row updates keyed by $id. $v is bound, as 1 or 0, only when a value
    /// is passed.
    /// </summary>
    private async Task ExecAsync(string sql, string id, bool? value = null)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        if (value is not null) command.Parameters.AddWithValue("$v", value.Value ? 1 : 0);
        await command.ExecuteNonQueryAsync();
    }

    public Task MarkReadAsync(string id) => ExecAsync("UPDATE stories SET is_read=1 WHERE id=$id", id);
    /// <summary>
    /// Replaces a story's content and copies the new text into its index row. The offline path and
    /// flag change only when offlineSaved is true. Passing false keeps any earlier offline state;
    /// it never clears it.
    /// </summary>
    public async Task UpdateStoryContentAsync(string id, string content, string offlinePath = "", bool offlineSaved = false)
    {
        var command = _db.CreateCommand();
        command.CommandText = "UPDATE stories SET content=$content,offline_path=CASE WHEN $saved=1 THEN $path ELSE offline_path END,offline_saved=CASE WHEN $saved=1 THEN 1 ELSE offline_saved END WHERE id=$id; UPDATE stories_search SET content=$content WHERE id=$id";
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$path", offlinePath);
        command.Parameters.AddWithValue("$saved", offlineSaved ? 1 : 0);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }
    public Task SetStarredAsync(string id, bool value) => ExecAsync("UPDATE stories SET is_starred=$v WHERE id=$id", id, value);

    /// <summary>
    /// Records a failed fetch attempt. Blank text still writes the attempt time and status code,
    /// and clears last_error. last_success_utc, ETag and Last-Modified are not touched.
    /// </summary>
    public async Task SetErrorAsync(long id, string e, int? statusCode = null) {
        var current = _db.CreateCommand(); current.CommandText = "SELECT last_error,name FROM sources WHERE id=$id"; current.Parameters.AddWithValue("$id", id);
        // The previous error and name are read first. When no row is found, the name falls back to
        // "Source" and the previous error to empty.
        var old = ""; var name = "Source"; using (var reader = await current.ExecuteReaderAsync()) if (await reader.ReadAsync()) { old = reader.GetString(0); name = reader.GetString(1); }
        var command = _db.CreateCommand();
        command.CommandText = "UPDATE sources SET last_error=$e,last_attempt_utc=$attempt,last_status_code=$status WHERE id=$id";
        command.Parameters.AddWithValue("$e", e);
        command.Parameters.AddWithValue("$attempt", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$status", (object?)statusCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
        // A notification is added only when the new error is non-blank and differs exactly from
        // the stored one. Repeated identical failures therefore notify once. A different message,
        // or the same message after a success has cleared it, notifies again.
        if (!string.IsNullOrWhiteSpace(e) && !string.Equals(old, e, StringComparison.Ordinal)) {
            var notice = _db.CreateCommand();
            notice.CommandText = "INSERT INTO notifications(kind,title,body,created_utc) VALUES('source-error',$t,$b,$d)";
            notice.Parameters.AddWithValue("$t", "Source update error · " + name); notice.Parameters.AddWithValue("$b", e); notice.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
            await notice.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Marks a successful fetch. It stores the ETag and Last-Modified values passed in, clears the
    /// error and status code, and sets the attempt and success times to the same instant.
    /// </summary>
    public async Task SetSuccessAsync(long id, string etag = "", string lastModified = "")
    {
        var command = _db.CreateCommand();
        command.CommandText = "UPDATE sources SET etag=$etag,last_modified=$lm,last_error='',last_attempt_utc=$date,last_success_utc=$date,last_status_code=NULL WHERE id=$id";
        command.Parameters.AddWithValue("$etag", etag);
        command.Parameters.AddWithValue("$lm", lastModified);
        command.Parameters.AddWithValue("$date", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns all monitors sorted by name. The stored hash and text are not loaded here.
    /// </summary>
    public async Task<List<WebsiteMonitor>> GetMonitorsAsync()
    {
        var list = new List<WebsiteMonitor>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT id,name,url,last_checked,region_xpath,last_error FROM website_monitors ORDER BY name";
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new WebsiteMonitor { Id = reader.GetInt64(0), Name = reader.GetString(1), Url = reader.GetString(2), LastChecked = reader.GetString(3), RegionXPath = reader.GetString(4), LastError = reader.GetString(5) });
        return list;
    }

    /// <summary>
    /// Records a failed check and its time. The last good hash and text stay in place, so the next
    /// successful check is compared against them.
    /// </summary>
    public async Task SetMonitorErrorAsync(long id, string error) { var c = _db.CreateCommand(); c.CommandText = "UPDATE website_monitors SET last_error=$e,last_checked=$d WHERE id=$id"; c.Parameters.AddWithValue("$e", error); c.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O")); c.Parameters.AddWithValue("$id", id); await c.ExecuteNonQueryAsync(); }

    /// <summary>
    /// Deletes notifications older than notificationDays, and for each monitor keeps only the
    /// newest changesPerMonitor change rows. Both deletions run in one transaction.
    /// </summary>
    public async Task PruneHistoryAsync(int notificationDays = 90, int changesPerMonitor = 50) {
        using var tx = _db.BeginTransaction();
        var c = _db.CreateCommand(); c.Transaction = tx;
        // ROW_NUMBER numbers each monitor's changes from its highest id down, so rows past $keep
        // are the oldest. For example, with $keep 50, a monitor with 53 changes loses its three
        // lowest ids. The notification cutoff is an "O" string compared as text.
        c.CommandText = "DELETE FROM notifications WHERE created_utc<$cut; DELETE FROM website_changes WHERE id IN (SELECT id FROM (SELECT id,ROW_NUMBER() OVER (PARTITION BY monitor_id ORDER BY id DESC) AS n FROM website_changes) WHERE n>$keep)";
        c.Parameters.AddWithValue("$cut", DateTime.UtcNow.AddDays(-notificationDays).ToString("O")); c.Parameters.AddWithValue("$keep", changesPerMonitor); await c.ExecuteNonQueryAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Adds a monitor keyed by URL. An existing URL is ignored silently, and its name and region
    /// are not updated.
    /// </summary>
    public async Task AddMonitorAsync(string name, string url, string regionXPath = "")
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO website_monitors(name,url,region_xpath) VALUES($n,$u,$x) ON CONFLICT(url) DO NOTHING";
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$u", url);
        command.Parameters.AddWithValue("$x", regionXPath);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Stores the result of one check and returns true only when the content changed. It returns
    /// false, writing nothing, when the id is not found.
    /// </summary>
    public async Task<bool> SaveMonitorCheckAsync(long id, string hash, string text)
    {
        using var tx = _db.BeginTransaction();
        var read = _db.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT latest_hash,latest_text FROM website_monitors WHERE id=$id";
        read.Parameters.AddWithValue("$id", id);
        using var reader = await read.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return false;
        var oldHash = reader.GetString(0);
        var oldText = reader.GetString(1);
        // The reader is closed here, not at the end of the method, so it is finished before the
        // update and inserts run on the same connection.
        await reader.DisposeAsync();
        // An empty stored hash means this is the first check. That check only sets the baseline,
        // with no history row or notification. For example, stored "" and new "abc" gives false,
        // while stored "abc" and new "def" gives true.
        var changed = oldHash.Length > 0 && oldHash != hash;
        var update = _db.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE website_monitors SET latest_hash=$h,latest_text=$t,last_checked=$d,last_error='' WHERE id=$id";
        update.Parameters.AddWithValue("$h", hash);
        update.Parameters.AddWithValue("$t", text);
        update.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$id", id);
        await update.ExecuteNonQueryAsync();
        if (changed)
        {
            var history = _db.CreateCommand();
            history.Transaction = tx;
            // A history row keeps both the previous and the new text. The notification takes its
            // title and URL from the monitor row.
            history.CommandText = "INSERT INTO website_changes(monitor_id,changed_utc,previous_text,current_text) VALUES($id,$d,$p,$c)";
            history.Parameters.AddWithValue("$id", id);
            history.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
            history.Parameters.AddWithValue("$p", oldText);
            history.Parameters.AddWithValue("$c", text);
            await history.ExecuteNonQueryAsync();
            var notification = _db.CreateCommand();
            notification.Transaction = tx;
            notification.CommandText = "INSERT INTO notifications(kind,title,body,created_utc) SELECT 'website-change',name,'Detected content changes at '||url,$d FROM website_monitors WHERE id=$id";
            notification.Parameters.AddWithValue("$id", id);
            notification.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
            await notification.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
        return changed;
    }

    /// <summary>
    /// Returns the newest 500 notifications by id, read and unread alike.
    /// </summary>
    public async Task<List<AppNotification>> GetNotificationsAsync()
    {
        var list = new List<AppNotification>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT id,kind,title,body,created_utc,is_read FROM notifications ORDER BY id DESC LIMIT 500";
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new AppNotification { Id = reader.GetInt64(0), Kind = reader.GetString(1), Title = reader.GetString(2), Body = reader.GetString(3), CreatedUtc = reader.GetString(4), IsRead = reader.GetInt64(5) != 0 });
        return list;
    }

    /// <summary>
    /// Returns the newest 100 change rows for one monitor, by id.
    /// </summary>
    public async Task<List<WebsiteChange>> GetWebsiteChangesAsync(long monitorId)
    {
        var list = new List<WebsiteChange>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT changed_utc,previous_text,current_text FROM website_changes WHERE monitor_id=$id ORDER BY id DESC LIMIT 100";
        command.Parameters.AddWithValue("$id", monitorId);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new WebsiteChange { ChangedUtc = reader.GetString(0), PreviousText = reader.GetString(1), CurrentText = reader.GetString(2) });
        return list;
    }

    public async Task MarkNotificationReadAsync(long id)
    {
        var command = _db.CreateCommand();
        command.CommandText = "UPDATE notifications SET is_read=1 WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns every rule, disabled ones included, sorted by name.
    /// </summary>
    public async Task<List<KeywordRule>> GetKeywordRulesAsync()
    {
        var list = new List<KeywordRule>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT id,name,expression,is_enabled FROM keyword_rules ORDER BY name";
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new KeywordRule { Id = reader.GetInt64(0), Name = reader.GetString(1), Expression = reader.GetString(2), IsEnabled = reader.GetInt64(3) != 0 });
        return list;
    }

    /// <summary>
    /// Runs one rule over every stored story. The rule is found by exact expression, and the method
    /// returns 0 when no rule has it. IsEnabled is not checked here. It returns how many new
    /// story-rule pairs were recorded. Pairs already stored are ignored, and no notifications are
    /// added, unlike EvaluateKeywordsAsync.
    /// </summary>
    public async Task<int> ApplyRuleToArchiveAsync(string expression)
    {
        var rules = await GetKeywordRulesAsync();
        var rule = rules.FirstOrDefault(x => x.Expression == expression);
        if (rule is null) return 0;
        var query = new KeywordExpression(rule.Expression);
        var found = 0;
        // Stories are read in pages of 500, newest first, and each page's hits are saved in their
        // own transaction. A page shorter than 500 ends the loop. With 1200 stories, that means
        // pages of 500, 500 and 200. With exactly 1000, a fourth page comes back empty and ends
        // it.
        for (var offset = 0;; offset += 500)
        {
            var page = await GetStoriesAsync(offset, 500);
            using var tx = _db.BeginTransaction();
            // The matched text joins title, summary, content, author and source name with spaces,
            // the same form EvaluateKeywordsAsync uses.
            foreach (var s in page.Where(s => query.IsMatch($"{s.Title} {s.Summary} {s.Content} {s.Author} {s.SourceName}")))
            {
                var c = _db.CreateCommand(); c.Transaction = tx;
                c.CommandText = "INSERT OR IGNORE INTO keyword_matches(rule_id,story_id,detected_utc) VALUES($r,$s,$d)";
                c.Parameters.AddWithValue("$r", rule.Id); c.Parameters.AddWithValue("$s", s.Id); c.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
                found += await c.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
            if (page.Count < 500) break;
        }
        return found;
    }

    /// <summary>
    /// Adds a rule keyed by its expression. An existing expression is ignored silently, and its
    /// name is not changed.
    /// </summary>
    public async Task AddKeywordRuleAsync(string name, string expression)
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO keyword_rules(name,expression) VALUES($n,$e) ON CONFLICT(expression) DO NOTHING";
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$e", expression);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Checks the given stories against every enabled rule in one transaction and returns how many
    /// new story-rule pairs were recorded. A pair already stored is ignored and produces no
    /// notification, so running the same stories twice adds nothing. The stories sequence is
    /// enumerated once per enabled rule.
    /// </summary>
    public async Task<int> EvaluateKeywordsAsync(IEnumerable<Story> stories)
    {
        var rules = await GetKeywordRulesAsync();
        var count = 0;
        using var tx = _db.BeginTransaction();
        foreach (var rule in rules.Where(x => x.IsEnabled))
        {
            var query = new KeywordExpression(rule.Expression);
            foreach (var story in stories)
            {
                if (!query.IsMatch($"{story.Title} {story.Summary} {story.Content} {story.Author} {story.SourceName}")) continue;
                var insert = _db.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = "INSERT OR IGNORE INTO keyword_matches(rule_id,story_id,detected_utc) VALUES($r,$s,$d)";
                insert.Parameters.AddWithValue("$r", rule.Id);
                insert.Parameters.AddWithValue("$s", story.Id);
                insert.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
                var changed = await insert.ExecuteNonQueryAsync();
                count += changed;
                // Only a newly inserted pair creates a notification. It is titled with the rule's
                // name and carries the story's title as its body.
                if (changed > 0)
                {
                    var notice = _db.CreateCommand();
                    notice.Transaction = tx;
                    notice.CommandText = "INSERT INTO notifications(kind,title,body,created_utc) VALUES('keyword-match',$t,$b,$d)";
                    notice.Parameters.AddWithValue("$t", "Keyword match · " + rule.Name);
                    notice.Parameters.AddWithValue("$b", story.Title);
                    notice.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
                    await notice.ExecuteNonQueryAsync();
                }
            }
        }
        await tx.CommitAsync();
        return count;
    }

    /// <summary>
    /// Returns the latest 500 hits for a rule, most recent first. Hits whose story or source no
    /// longer exists drop out through the inner joins.
    /// </summary>
    public async Task<List<KeywordHit>> GetKeywordHitsAsync(long ruleId)
    {
        var list = new List<KeywordHit>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT km.detected_utc,s.title,s.source_id,so.name,s.url FROM keyword_matches km JOIN stories s ON s.id=km.story_id JOIN sources so ON so.id=s.source_id WHERE km.rule_id=$id ORDER BY km.detected_utc DESC LIMIT 500";
        command.Parameters.AddWithValue("$id", ruleId);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new KeywordHit { DetectedUtc = reader.GetString(0), Title = reader.GetString(1), SourceName = reader.GetString(3), Url = reader.GetString(4) });
        return list;
    }

    /// <summary>
    /// Returns all saved filters sorted by name. The flag columns map from 0 and 1 to booleans.
    /// </summary>
    public async Task<List<SmartFilter>> GetSmartFiltersAsync()
    {
        var list = new List<SmartFilter>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT id,name,query,author,category,unread_only,starred_only,source,max_age_days,image_only FROM smart_filters ORDER BY name";
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new SmartFilter { Id = reader.GetInt64(0), Name = reader.GetString(1), Query = reader.GetString(2), Author = reader.GetString(3), Category = reader.GetString(4), UnreadOnly = reader.GetInt64(5) != 0, StarredOnly = reader.GetInt64(6) != 0, Source = reader.GetString(7), MaxAgeDays = (int)reader.GetInt64(8), ImageOnly = reader.GetInt64(9) != 0 });
        return list;
    }

    /// <summary>
    /// Always inserts a new row. Names are not unique, so saving the same filter twice gives two
    /// rows. The Id on f is not used.
    /// </summary>
    public async Task SaveSmartFilterAsync(SmartFilter f)
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO smart_filters(name,query,author,category,unread_only,starred_only,source,max_age_days,image_only) VALUES($n,$q,$a,$c,$u,$s,$source,$age,$image)";
        command.Parameters.AddWithValue("$n", f.Name);
        command.Parameters.AddWithValue("$q", f.Query);
        command.Parameters.AddWithValue("$a", f.Author);
        command.Parameters.AddWithValue("$c", f.Category);
        command.Parameters.AddWithValue("$u", f.UnreadOnly ? 1 : 0);
        command.Parameters.AddWithValue("$s", f.StarredOnly ? 1 : 0);
        command.Parameters.AddWithValue("$source", f.Source);
        // Age is clamped to 0 through 36500 days; 0 means no age limit when the filter is applied.
        command.Parameters.AddWithValue("$age", Math.Clamp(f.MaxAgeDays, 0, 36500));
        command.Parameters.AddWithValue("$image", f.ImageOnly ? 1 : 0);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteSmartFilterAsync(long id)
    {
        var command = _db.CreateCommand();
        command.CommandText = "DELETE FROM smart_filters WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null when the key has never been saved.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key)
    {
        var command = _db.CreateCommand();
        command.CommandText = "SELECT value FROM app_settings WHERE key=$k";
        command.Parameters.AddWithValue("$k", key);
        return (string?)await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Inserts a new key, or overwrites the value of an existing one.
    /// </summary>
    public async Task SaveSettingAsync(string key, string value)
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO app_settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        command.Parameters.AddWithValue("$k", key);
        command.Parameters.AddWithValue("$v", value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes stories older than olderThanDays that are read, not starred and not saved offline,
    /// along with their index rows, keyword matches and AI notes. Unread, starred or offline
    /// stories are kept at any age. utcNow lets the caller fix the reference time. For example,
    /// with 30 days, a read and unstarred story published 31 days ago is removed, and one published
    /// 29 days ago stays.
    /// </summary>
    public async Task<int> CleanupOldStoriesAsync(int olderThanDays, DateTime? utcNow = null)
    {
        // Values outside 1 through 36500 are rejected before anything is touched.
        if (olderThanDays is < 1 or > 36500)
            throw new ArgumentOutOfRangeException(nameof(olderThanDays));

        var cutoff = (utcNow ?? DateTime.UtcNow).AddDays(-olderThanDays).ToString("O");
        using var tx = _db.BeginTransaction();
        var count = _db.CreateCommand();
        count.Transaction = tx;
        count.CommandText = "SELECT COUNT(*) FROM stories WHERE published_utc<$cutoff AND is_read=1 AND is_starred=0 AND offline_saved=0";
        count.Parameters.AddWithValue("$cutoff", cutoff);
        // The count is taken inside the same transaction and with the same predicate as the
        // delete, so the returned number equals the stories actually removed.
        var removed = Convert.ToInt32(await count.ExecuteScalarAsync() ?? 0);

        var delete = _db.CreateCommand();
        delete.Transaction = tx;
        // As in RemoveSourceAsync, the dependent rows are deleted before the stories they are
        // found through. Groups left with no member are then dropped. A group reduced to one story
        // is kept, and that story then reports a count of 1.
        delete.CommandText = """
            DELETE FROM stories_search WHERE id IN (SELECT id FROM stories WHERE published_utc<$cutoff AND is_read=1 AND is_starred=0 AND offline_saved=0);
            DELETE FROM keyword_matches WHERE story_id IN (SELECT id FROM stories WHERE published_utc<$cutoff AND is_read=1 AND is_starred=0 AND offline_saved=0);
            DELETE FROM ai_notes WHERE story_id IN (SELECT id FROM stories WHERE published_utc<$cutoff AND is_read=1 AND is_starred=0 AND offline_saved=0);
            DELETE FROM stories WHERE published_utc<$cutoff AND is_read=1 AND is_starred=0 AND offline_saved=0;
            DELETE FROM duplicate_groups WHERE id NOT IN (SELECT DISTINCT duplicate_group_id FROM stories WHERE duplicate_group_id IS NOT NULL)
            """;
        delete.Parameters.AddWithValue("$cutoff", cutoff);
        await delete.ExecuteNonQueryAsync();
        await tx.CommitAsync();
        return removed;
    }

    /// <summary>
    /// Maintenance pass. It first prunes history with the default limits, then checkpoints and
    /// truncates the WAL file, asks FTS5 to merge the search index, and finally runs VACUUM to
    /// rewrite the database file. No transaction is open at this point, which VACUUM requires.
    /// </summary>
    public async Task OptimizeAsync()
    {
        await PruneHistoryAsync(90, 50);
        var checkpoint = _db.CreateCommand();
        checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        await checkpoint.ExecuteNonQueryAsync();
        var searchOptimize = _db.CreateCommand();
        searchOptimize.CommandText = "INSERT INTO stories_search(stories_search) VALUES('optimize')";
        await searchOptimize.ExecuteNonQueryAsync();
        var vacuum = _db.CreateCommand();
        vacuum.CommandText = "VACUUM";
        await vacuum.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null when the story has no note.
    /// </summary>
    public async Task<AiNote?> GetAiNoteAsync(string storyId)
    {
        var command = _db.CreateCommand();
        command.CommandText = "SELECT summary,category,analysis,translation,updated_utc FROM ai_notes WHERE story_id=$id";
        command.Parameters.AddWithValue("$id", storyId);
        using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new AiNote { Summary = reader.GetString(0), Category = reader.GetString(1), Analysis = reader.GetString(2), Translation = reader.GetString(3), UpdatedUtc = reader.GetString(4) };
    }

    /// <summary>
    /// Upserts a story's note field by field. An empty field in note keeps the stored value, and a
    /// non-empty one replaces it. updated_utc is refreshed every time. For example, with a stored
    /// summary of "A", saving only a translation leaves "A" in place.
    /// </summary>
    public async Task SaveAiNoteAsync(string storyId, AiNote note)
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO ai_notes(story_id,summary,category,analysis,translation,updated_utc) VALUES($id,$s,$c,$a,$t,$d) ON CONFLICT(story_id) DO UPDATE SET summary=CASE WHEN $s<>'' THEN $s ELSE ai_notes.summary END,category=CASE WHEN $c<>'' THEN $c ELSE ai_notes.category END,analysis=CASE WHEN $a<>'' THEN $a ELSE ai_notes.analysis END,translation=CASE WHEN $t<>'' THEN $t ELSE ai_notes.translation END,updated_utc=$d";
        command.Parameters.AddWithValue("$id", storyId);
        command.Parameters.AddWithValue("$s", note.Summary);
        command.Parameters.AddWithValue("$c", note.Category);
        command.Parameters.AddWithValue("$a", note.Analysis);
        command.Parameters.AddWithValue("$t", note.Translation);
        command.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns stories published at or after sinceUtc, newest first. The limit is passed through
    /// unclamped. The text comparison is against the "O" strings that SaveStoriesAsync writes. The
    /// duplicate and offline fields stay at their defaults.
    /// </summary>
    public async Task<List<Story>> GetStoriesSinceAsync(DateTime sinceUtc, int limit = 100)
    {
        var list = new List<Story>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT st.id,st.source_id,so.name,st.title,st.summary,st.content,st.url,st.image_url,st.author,st.published_utc,st.is_read,st.is_starred FROM stories st JOIN sources so ON so.id=st.source_id WHERE st.published_utc >= $date ORDER BY st.published_utc DESC LIMIT $limit";
        command.Parameters.AddWithValue("$date", sinceUtc.ToString("O"));
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new Story
            {
                Id = reader.GetString(0), SourceId = reader.GetInt64(1), SourceName = reader.GetString(2),
                Title = reader.GetString(3), Summary = reader.GetString(4), Content = reader.GetString(5),
                Url = reader.GetString(6), ImageUrl = reader.GetString(7), Author = reader.GetString(8),
                PublishedUtc = DateTime.Parse(reader.GetString(9), null, DateTimeStyles.RoundtripKind),
                IsRead = reader.GetInt64(10) != 0, IsStarred = reader.GetInt64(11) != 0
            });
        }
        return list;
    }

    /// <summary>
    /// Collects dashboard figures: row counts, the latest tracked release, activity per hour and
    /// per day over the last week, and the site changes and keyword matches of the last 24 hours
    /// before utcNow.
    /// </summary>
    public async Task<DashboardSnapshot> GetDashboardSnapshotAsync(DateTime utcNow)
    {
        var snapshot = new DashboardSnapshot
        {
            Sources = await ScalarAsync("SELECT COUNT(*) FROM sources"),
            Articles = await ScalarAsync("SELECT COUNT(*) FROM stories"),
            Unread = await ScalarAsync("SELECT COUNT(*) FROM stories WHERE is_read=0"),
            MonitoredSites = await ScalarAsync("SELECT COUNT(*) FROM website_monitors"),
            SoftwareProjects = await ScalarAsync("SELECT COUNT(*) FROM software_projects")
        };
        var latest = _db.CreateCommand();
        latest.CommandText = "SELECT name||' · '||latest_tag FROM software_projects WHERE latest_tag<>'' ORDER BY last_checked DESC LIMIT 1";
        // The latest release is taken from the project checked most recently that has a tag, shown
        // as "name · tag". Placeholder text is used when no project has a tag yet.
        snapshot.LatestRelease = (string?)await latest.ExecuteScalarAsync() ?? "No release checks yet";
        // There are 24 hourly and 7 daily buckets, oldest first, so the last bucket of each holds
        // the most recent activity.
        snapshot.HourlyActivity = Enumerable.Repeat(0, 24).ToList();
        snapshot.DailyActivity = Enumerable.Repeat(0, 7).ToList();

        var activity = _db.CreateCommand();
        activity.CommandText = "SELECT published_utc FROM stories WHERE published_utc >= $d";
        activity.Parameters.AddWithValue("$d", utcNow.AddDays(-7).ToString("O"));
        using (var reader = await activity.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Rows whose date cannot be parsed are skipped, not counted.
                if (!DateTime.TryParse(reader.GetString(0), null, DateTimeStyles.RoundtripKind, out var published))
                    continue;
                // The hours are truncated into a bucket. A story 0.5 hours old goes to bucket 23,
                // and one 23.9 hours old to bucket 0. Future dates give negative hours and are not
                // counted.
                var hours = (utcNow - published).TotalHours;
                if (hours >= 0 && hours < 24)
                    snapshot.HourlyActivity[23 - (int)hours]++;
                // The day distance compares local dates, as the chart's day labels are local. 0
                // means the same day and goes to bucket 6.
                var days = (utcNow.ToLocalTime().Date - published.ToLocalTime().Date).Days;
                if (days >= 0 && days < 7)
                    snapshot.DailyActivity[6 - days]++;
            }
        }

        // Both counts use the same "O" cutoff, 24 hours before utcNow, compared as text.
        var since = utcNow.AddDays(-1).ToString("O");
        var changes = _db.CreateCommand();
        changes.CommandText = "SELECT COUNT(*) FROM website_changes WHERE changed_utc >= $d";
        changes.Parameters.AddWithValue("$d", since);
        snapshot.SiteChanges = await ReadIntAsync(changes);

        var matches = _db.CreateCommand();
        matches.CommandText = "SELECT COUNT(*) FROM keyword_matches WHERE detected_utc >= $d";
        matches.Parameters.AddWithValue("$d", since);
        snapshot.KeywordMatches = await ReadIntAsync(matches);
        return snapshot;
    }

    /// <summary>
    /// Runs a COUNT query and converts the result to int. A null result becomes 0.
    /// </summary>
    private async Task<int> ScalarAsync(string sql)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt32(await command.ExecuteScalarAsync() ?? 0);
    }

    /// <summary>
    /// Same conversion for a command that already has its parameters bound.
    /// </summary>
    private static async Task<int> ReadIntAsync(SqliteCommand command) =>
        Convert.ToInt32(await command.ExecuteScalarAsync() ?? 0);

    /// <summary>
    /// Copies the live database to destinationPath with SQLite's online backup, on a thread-pool
    /// thread. The target is made absolute and its directory created. It must not be the live file;
    /// that comparison ignores case.
    /// </summary>
    public async Task BackupToAsync(string destinationPath)
    {
        var target = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (string.Equals(target, DatabasePath, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Backup destination must differ from the active database.", nameof(destinationPath));
        // Any existing file at the target is deleted first, so the backup starts from an empty
        // file.
        if (File.Exists(target)) File.Delete(target);
        await Task.Run(async () =>
        {
            // Pooling=False means the target file is released when this connection closes, not
            // held by a pool.
            await using var destination = new SqliteConnection($"Data Source={target};Pooling=False");
            await destination.OpenAsync();
            _db.BackupDatabase(destination);
            await destination.CloseAsync();
        });
    }

    /// <summary>
    /// Replaces the live database's content with a backup file. It first checks that the file
    /// exists, is not the live file, passes integrity_check, and has a table named sources.
    /// </summary>
    public async Task RestoreFromAsync(string backupPath)
    {
        var source = Path.GetFullPath(backupPath);
        if (!File.Exists(source))
            throw new FileNotFoundException("Backup file was not found.", source);
        if (string.Equals(source, DatabasePath, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a backup file, not the active database.", nameof(backupPath));

        // The backup is opened read-only and unpooled, so checking it cannot change it and the
        // file is released afterwards.
        await using var input = new SqliteConnection($"Data Source={source};Mode=ReadOnly;Pooling=False");
        await input.OpenAsync();
        var integrity = input.CreateCommand();
        integrity.CommandText = "PRAGMA integrity_check";
        // integrity_check returns the single row "ok" when healthy, and error text otherwise.
        if (!string.Equals(await integrity.ExecuteScalarAsync() as string, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The selected backup failed SQLite integrity_check.");
        var shape = input.CreateCommand();
        shape.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='sources'";
        // Exactly one table named sources is used as the sign that the file is a library database.
        if (Convert.ToInt32(await shape.ExecuteScalarAsync()) != 1)
            throw new InvalidDataException("This file is not a PELVOVO library backup.");
        // Copies the backup over the database of the open connection, so later calls on this
        // instance see the restored data.
        await Task.Run(() => input.BackupDatabase(_db));
    }

    /// <summary>
    /// Returns the first row of integrity_check, which is "ok" for a healthy file, or a placeholder
    /// if nothing comes back.
    /// </summary>
    public async Task<string> CheckIntegrityAsync()
    {
        var command = _db.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        return (string?)await command.ExecuteScalarAsync() ?? "No integrity result";
    }

    /// <summary>
    /// Returns all tracked projects sorted by name.
    /// </summary>
    public async Task<List<SoftwareProject>> GetSoftwareProjectsAsync()
    {
        var list = new List<SoftwareProject>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT id,name,repository,latest_tag,last_checked,last_error,monitor_type,release_url,version_regex FROM software_projects ORDER BY name";
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new SoftwareProject { Id = reader.GetInt64(0), Name = reader.GetString(1), Repository = reader.GetString(2), LatestTag = reader.GetString(3), LastChecked = reader.GetString(4), LastError = reader.GetString(5), MonitorType = reader.GetString(6), ReleaseUrl = reader.GetString(7), VersionRegex = reader.GetString(8) });
        return list;
    }

    /// <summary>
    /// Adds a project with the default "github" monitor type. An existing repository value is
    /// ignored silently.
    /// </summary>
    public async Task AddSoftwareProjectAsync(string name, string repository)
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO software_projects(name,repository) VALUES($n,$r) ON CONFLICT(repository) DO NOTHING";
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$r", repository);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Adds a project checked through a release page, matched with versionRegex.
    /// </summary>
    public async Task AddReleasePageProjectAsync(string name, string url, string versionRegex)
    {
        var command = _db.CreateCommand();
        command.CommandText = "INSERT INTO software_projects(name,repository,monitor_type,release_url,version_regex) VALUES($n,$r,'release-page',$u,$x) ON CONFLICT(repository) DO NOTHING";
        command.Parameters.AddWithValue("$n", name);
        // The repository column is unique, so release-page projects store "page:" plus the URL
        // there. Adding the same URL twice is ignored, just as a repeated repository is. For
        // example, URL U is stored as "page:U".
        command.Parameters.AddWithValue("$r", "page:" + url);
        command.Parameters.AddWithValue("$u", url);
        command.Parameters.AddWithValue("$x", versionRegex);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Saves one release and makes its tag the project's latest_tag. Returns true only when the
    /// release row is new, the project already had a non-empty tag, and that tag differs. The first
    /// release recorded for a project sets the baseline silently.
    /// </summary>
    public async Task<bool> SaveSoftwareReleaseAsync(long projectId, SoftwareRelease release)
    {
        using var tx = _db.BeginTransaction();
        var read = _db.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT latest_tag FROM software_projects WHERE id=$id";
        read.Parameters.AddWithValue("$id", projectId);
        // The previous tag is read before the update below overwrites it. A missing project reads
        // as an empty tag.
        var old = (string?)await read.ExecuteScalarAsync() ?? "";
        var insert = _db.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = "INSERT OR IGNORE INTO software_releases(project_id,tag,title,body,url,published_utc) VALUES($p,$tag,$title,$body,$url,$date)";
        insert.Parameters.AddWithValue("$p", projectId);
        insert.Parameters.AddWithValue("$tag", release.Tag);
        insert.Parameters.AddWithValue("$title", release.Title);
        insert.Parameters.AddWithValue("$body", release.Body);
        insert.Parameters.AddWithValue("$url", release.Url);
        // PublishedUtc is stored as the string given. GetSoftwareReleasesAsync sorts these strings
        // as text.
        insert.Parameters.AddWithValue("$date", release.PublishedUtc);
        var inserted = await insert.ExecuteNonQueryAsync() > 0;
        var update = _db.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE software_projects SET latest_tag=$tag,last_checked=$date,last_error='' WHERE id=$id";
        update.Parameters.AddWithValue("$tag", release.Tag);
        update.Parameters.AddWithValue("$date", DateTime.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$id", projectId);
        // This runs even when the tag already existed. latest_tag is then reset to that tag, and
        // last_checked and last_error are refreshed.
        await update.ExecuteNonQueryAsync();
        // For example, with old "v1", the new tag "v2" gives true. With old "" and a new "v1", the
        // result is false. A tag already stored gives false, because nothing was inserted.
        var isNew = inserted && old.Length > 0 && old != release.Tag;
        if (isNew)
        {
            var notice = _db.CreateCommand();
            notice.Transaction = tx;
            notice.CommandText = "INSERT INTO notifications(kind,title,body,created_utc) SELECT 'software-release',name||' · '||$tag,$body,$date FROM software_projects WHERE id=$id";
            notice.Parameters.AddWithValue("$tag", release.Tag);
            notice.Parameters.AddWithValue("$body", release.Title);
            notice.Parameters.AddWithValue("$date", DateTime.UtcNow.ToString("O"));
            notice.Parameters.AddWithValue("$id", projectId);
            await notice.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
        return isNew;
    }

    /// <summary>
    /// Records a failed check and its time. The stored latest_tag is kept.
    /// </summary>
    public async Task SetSoftwareErrorAsync(long id, string error)
    {
        var command = _db.CreateCommand();
        command.CommandText = "UPDATE software_projects SET last_checked=$date,last_error=$e WHERE id=$id";
        command.Parameters.AddWithValue("$date", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$e", error);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the newest 100 releases for one project, by published_utc in text order.
    /// </summary>
    public async Task<List<SoftwareRelease>> GetSoftwareReleasesAsync(long projectId)
    {
        var list = new List<SoftwareRelease>();
        var command = _db.CreateCommand();
        command.CommandText = "SELECT tag,title,body,url,published_utc FROM software_releases WHERE project_id=$id ORDER BY published_utc DESC LIMIT 100";
        command.Parameters.AddWithValue("$id", projectId);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(new SoftwareRelease { Tag = reader.GetString(0), Title = reader.GetString(1), Body = reader.GetString(2), Url = reader.GetString(3), PublishedUtc = reader.GetString(4) });
        return list;
    }

    /// <summary>
    /// Releases the connection. Every method depends on it, so the instance cannot be used
    /// afterwards.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
