/*
 * Plain data types for feeds, stories, saved filters, release tracking, AI notes, dashboard
 * counts, site monitoring and notifications. Most of them format themselves for display through
 * label properties or ToString overrides. Most timestamps are kept as strings and parsed with
 * DateTimeOffset.TryParse only when shown, falling back to the raw text when parsing fails. Story
 * is the only type here that raises change notifications, and then only for its read and starred
 * flags.
 */
using System.ComponentModel;
namespace Pelvovo.Intelligence;

public sealed class FeedSource
{
 public long Id { get; set; }
 public string Name {get;set;}="";
 public string Url {get;set;}="";
 public string Category {get;set;}="";
 public string LastError {get;set;}="";
 public string ETag {get;set;}="";
 public string LastModified {get;set;}="";
 public string LastAttemptUtc {get;set;}="";
 public string LastSuccessUtc {get;set;}="";
 public int? LastStatusCode {get;set;}
 /// <summary>
 /// Chooses Russian text when AppLanguage.Current equals "Русский" and English otherwise. A blank
 /// LastSuccessUtc gives the "no fetch yet" text, and a value that parses is shown in local time
 /// with the short "g" pattern.
 /// </summary>
 public string LastSuccessLabel=>string.IsNullOrWhiteSpace(LastSuccessUtc)?AppLanguage.Current=="Русский"?"Успешной загрузки ещё не было":"No successful fetch yet":(AppLanguage.Current=="Русский"?"Успешно: ":"Last success: ")+(DateTimeOffset.TryParse(LastSuccessUtc,out var t)?t.ToLocalTime().ToString("g"):LastSuccessUtc);
 /// <summary>
 /// Unlike LastSuccessLabel, a blank attempt time yields an empty string rather than a placeholder,
 /// so nothing is shown for a source that was never tried.
 /// </summary>
 public string LastAttemptLabel=>string.IsNullOrWhiteSpace(LastAttemptUtc)?"":(AppLanguage.Current=="Русский"?"Проверка: ":"Last attempt: ")+(DateTimeOffset.TryParse(LastAttemptUtc,out var at)?at.ToLocalTime().ToString("g"):LastAttemptUtc);
 /// <summary>
 /// The category is appended only when it is not blank, e.g. "Tech News  ·  Science" versus just
 /// "Tech News".
 /// </summary>
 public override string ToString() => string.IsNullOrWhiteSpace(Category) ? Name : Name + "  ·  " + Category;
}

public sealed class Story:INotifyPropertyChanged
{
 bool _isRead,_isStarred;
 public string Id {get;set;}="";
 public long SourceId {get;set;}
 public string SourceName {get;set;}="";
 public string Title {get;set;}="";
 public string Summary {get;set;}="";
 public string Content {get;set;}="";
 public string Url {get;set;}="";
 public string ImageUrl {get;set;}="";
 public string Author {get;set;}="";
 public DateTime PublishedUtc {get;set;}
 /// <summary>
 /// Both setters return early when the value is unchanged, so listeners hear only real changes;
 /// every other Story property raises no notification at all.
 /// </summary>
 public bool IsRead {get=>_isRead;set{if(_isRead==value)return;_isRead=value;Raise(nameof(IsRead));}}
 public bool IsStarred {get=>_isStarred;set{if(_isStarred==value)return;_isStarred=value;Raise(nameof(IsStarred));}}
 public event PropertyChangedEventHandler? PropertyChanged; void Raise(string name)=>PropertyChanged?.Invoke(this,new(name));
 public bool OfflineSaved {get;set;}
 public string OfflinePath {get;set;}="";
 /// <summary>
 /// Starts at 1, meaning the story stands alone. DuplicateLabel stays empty until the count exceeds
 /// 1, so a count of 3 reads "3 related sources".
 /// </summary>
 public int DuplicateCount {get;set;}=1;
 public string DuplicateLabel=>DuplicateCount>1 ? $"{DuplicateCount} related sources" : "";
 /// <summary>
 /// ToLocalTime treats a DateTime whose Kind is Unspecified as UTC, so values stored without a kind
 /// are still shifted to local time.
 /// </summary>
 public string TimeLabel=>PublishedUtc.ToLocalTime().ToString("dd MMM · HH:mm");
}

public sealed class SmartFilter
{
 public long Id {get;set;}
 public string Name {get;set;}="";
 public string Query {get;set;}="";
 public string Author {get;set;}="";
 public string Category {get;set;}="";
 public string Source {get;set;}="";
 public int MaxAgeDays {get;set;}
 public bool ImageOnly {get;set;}
 public bool UnreadOnly {get;set;}
 public bool StarredOnly {get;set;}
 /// <summary>
 /// The story list criteria this filter stands for: Query searches title, summary and content, and
 /// Source matches part of the source name.
 /// </summary>
 public StoryCriteria ToCriteria()=>new(){Text=Query,SourceName=Source,Author=Author,Category=Category,MaxAgeDays=MaxAgeDays,ImageOnly=ImageOnly,UnreadOnly=UnreadOnly,StarredOnly=StarredOnly};
 public override string ToString()=>Name;
}


public sealed class SoftwareProject
{
 public long Id {get;set;}
 public string Name {get;set;}="";
 public string Repository {get;set;}="";
 public string MonitorType {get;set;}="github";
 public string ReleaseUrl {get;set;}="";
 public string VersionRegex {get;set;}="";
 public string LatestTag {get;set;}="";
 public string LastChecked {get;set;}="";
 public string LastError {get;set;}="";
 /// <summary>
 /// A "release-page" project is identified by its ReleaseUrl; any other MonitorType, including the
 /// default "github", uses Repository.
 /// </summary>
 public string SourceLabel=>MonitorType=="release-page"?ReleaseUrl:Repository;
 /// <summary>
 /// Shows the latest tag once one is set, otherwise the source label, e.g. "Tool  ·  owner/repo"
 /// while LatestTag is blank.
 /// </summary>
 public override string ToString()=>string.IsNullOrWhiteSpace(LatestTag)?Name+"  ·  "+SourceLabel:Name+"  ·  "+LatestTag;
}

public sealed class SoftwareRelease
{
 public string Tag {get;set;}="";
 public string Title {get;set;}="";
 public string Body {get;set;}="";
 public string Url {get;set;}="";
 public string PublishedUtc {get;set;}="";
 public override string ToString()=>$"{Tag}  ·  {Title}  ·  {PublishedUtc}";
}

public sealed class AiNote
{
 public string Summary {get;set;}="";
 public string Category {get;set;}="";
 public string Analysis {get;set;}="";
 public string Translation {get;set;}="";
 public string UpdatedUtc {get;set;}="";
}

public sealed class DashboardSnapshot
{
 public int Sources { get; set; }
 public int Articles { get; set; }
 public int Unread { get; set; }
 public int MonitoredSites { get; set; }
 public int SiteChanges { get; set; }
 public int KeywordMatches { get; set; }
 public int SoftwareProjects { get; set; }
 public string LatestRelease { get; set; } = "No release checks yet";
 public List<int> HourlyActivity { get; set; } = new();
 public List<int> DailyActivity { get; set; } = new();
}

public sealed class WebsiteMonitor
{
 public long Id {get;set;}
 public string Name {get;set;}="";
 public string Url {get;set;}="";
 public string RegionXPath {get;set;}="";
 public string LastChecked {get;set;}="";
 public string LastError {get;set;}="";
 /// <summary>
 /// Shows the last check in local time (raw when it fails to parse) and the last error, if any.
 /// </summary>
 public override string ToString()=>Name+"  ·  "+(DateTimeOffset.TryParse(LastChecked,out var t)?t.ToLocalTime().ToString("g"):LastChecked)+(string.IsNullOrWhiteSpace(LastError)?"":"  ·  "+LastError);
}

public sealed class WebsiteChange
{
 public string ChangedUtc {get;set;}="";
 public string PreviousText {get;set;}="";
 public string CurrentText {get;set;}="";
 /// <summary>
 /// Falls back to the raw ChangedUtc text when it does not parse as a date.
 /// </summary>
 public override string ToString()=>DateTimeOffset.TryParse(ChangedUtc,out var t)?t.ToLocalTime().ToString("dd MMM · HH:mm"):ChangedUtc;
}

public sealed class AppNotification
{
 public long Id {get;set;}
 public string Kind {get;set;}="";
 public string Title {get;set;}="";
 public string Body {get;set;}="";
 public string CreatedUtc {get;set;}="";
 public bool IsRead {get;set;}
 /// <summary>
 /// Unread rows start with a dot, so they stand out in the Notifications Center.
 /// </summary>
 public override string ToString()=>(IsRead?"    ":"●  ")+(DateTimeOffset.TryParse(CreatedUtc,out var t)?t.ToLocalTime().ToString("dd MMM HH:mm"):CreatedUtc)+"  ·  "+Title+"  —  "+Body;
}
