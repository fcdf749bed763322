/*
 * Defines records that map installer releases and announcements to snake_case JSON keys. It also
 * defines a store that keeps the fetched announcements and a read revision for each id in a JSON
 * file under local application data. The constructor loads that file only if it passes size,
 * schema, count, validation and unique-id checks; otherwise the store starts empty.
 * ReplaceFromServer and MarkRead each build a new snapshot and persist it through a temp file that
 * is then moved over the target.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading.Channels; using System.Threading.Tasks;
namespace BrineVel.App;
sealed record ClientInstallerRelease([property:System.Text.Json.Serialization.JsonPropertyName("id")]string Id,[property:System.Text.Json.Serialization.JsonPropertyName("revision")]int Revision,[property:System.Text.Json.Serialization.JsonPropertyName("version")]string Version,[property:System.Text.Json.Serialization.JsonPropertyName("download_url")]string DownloadUrl,[property:System.Text.Json.Serialization.JsonPropertyName("archive_size_bytes")]long ArchiveSizeBytes,[property:System.Text.Json.Serialization.JsonPropertyName("sha256")]string Sha256,[property:System.Text.Json.Serialization.JsonPropertyName("published_at")]DateTimeOffset PublishedAt,[property:System.Text.Json.Serialization.JsonPropertyName("notes")]string Notes);
sealed record ClientAnnouncement([property:System.Text.Json.Serialization.JsonPropertyName("id")]string Id,[property:System.Text.Json.Serialization.JsonPropertyName("revision")]int Revision,[property:System.Text.Json.Serialization.JsonPropertyName("title")]string Title,[property:System.Text.Json.Serialization.JsonPropertyName("content")]string Content,[property:System.Text.Json.Serialization.JsonPropertyName("version")]string Version,[property:System.Text.Json.Serialization.JsonPropertyName("pinned")]bool Pinned,[property:System.Text.Json.Serialization.JsonPropertyName("published_at")]DateTimeOffset PublishedAt,[property:System.Text.Json.Serialization.JsonPropertyName("updated_at")]DateTimeOffset UpdatedAt);
/// <summary>
/// This record has no JsonPropertyName attributes, so it is stored with its C# property names, and
/// SchemaVersion must stay 1 for the constructor to accept it.
/// </summary>
sealed record ClientAnnouncementSnapshot(int SchemaVersion,DateTimeOffset FetchedAt,ClientAnnouncement[] Items,Dictionary<string,int> ReadRevisions);
sealed class ClientAnnouncementStore { readonly string _path; ClientAnnouncementSnapshot _snapshot=new(1,default,Array.Empty<ClientAnnouncement>(),new(StringComparer.Ordinal));
 /// <summary>
 /// Any file that is missing, larger than 8 MiB, of another schema, holding more than 100 items or
 /// read entries, failing validation, or containing duplicate ids is skipped without error. Only
 /// the listed exception types are swallowed.
 /// </summary>
 internal ClientAnnouncementStore(string? path=null){_path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrineVel","client-announcements.json");try{if(!File.Exists(_path)||new FileInfo(_path).Length>8L*1048576)return;var loaded=JsonSerializer.Deserialize<ClientAnnouncementSnapshot>(File.ReadAllText(_path));if(loaded is null||loaded.SchemaVersion!=1||loaded.Items is null||loaded.Items.Length>100||loaded.ReadRevisions is null||loaded.ReadRevisions.Count>100)return;foreach(var announcement in loaded.Items)ClientCommunicationService.ValidateAnnouncement(announcement);if(loaded.Items.Select(item=>item.Id).Distinct(StringComparer.Ordinal).Count()!=loaded.Items.Length)return;_snapshot=loaded;}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException or ClientSupportException){}}
 internal IReadOnlyList<ClientAnnouncement> Items=>_snapshot.Items;
 internal DateTimeOffset FetchedAt=>_snapshot.FetchedAt;
 internal int UnreadCount=>_snapshot.Items.Count(IsUnread);
 /// <summary>
 /// An item counts as unread if it was never read or was read at a lower revision. For example,
 /// read revision 2 with item revision 3 gives unread.
 /// </summary>
 internal bool IsUnread(ClientAnnouncement item)=>!_snapshot.ReadRevisions.TryGetValue(item.Id,out int readRevision)||readRevision<item.Revision;
 /// <summary>
 /// Unlike loading, invalid server data throws here. Read revisions are pruned to ids still
 /// present, so a removed announcement's read state is dropped. _snapshot is assigned before Save,
 /// so if Save throws, memory is updated but the file is not.
 /// </summary>
 internal void ReplaceFromServer(IReadOnlyList<ClientAnnouncement> items,DateTimeOffset fetchedAt){if(items.Count>100)throw ClientCommunicationService.InvalidMetadata();foreach(var item in items)ClientCommunicationService.ValidateAnnouncement(item);if(items.Select(item=>item.Id).Distinct(StringComparer.Ordinal).Count()!=items.Count)throw ClientCommunicationService.InvalidMetadata();var read=_snapshot.ReadRevisions.Where(pair=>items.Any(item=>item.Id==pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.Ordinal);var next=new ClientAnnouncementSnapshot(1,fetchedAt,items.ToArray(),read);_snapshot=next;Save(next);}
 /// <summary>
 /// An entry is recorded only when both its id and revision match the current snapshot. If a stale
 /// copy at revision 2 is shown while the store holds revision 3, the entry is ignored and the item
 /// stays unread. Save runs first, so a failed write leaves memory unchanged.
 /// </summary>
 internal void MarkRead(IEnumerable<ClientAnnouncement> displayed){var read=new Dictionary<string,int>(_snapshot.ReadRevisions,StringComparer.Ordinal);foreach(var item in displayed)if(_snapshot.Items.Any(current=>current.Id==item.Id&&current.Revision==item.Revision))read[item.Id]=item.Revision;var next=_snapshot with{ReadRevisions=read};Save(next);_snapshot=next;}
 /// <summary>
 /// The file is written to a uniquely named temp file and then moved over the target with
 /// overwrite. The finally block deletes the temp file if the write or the move failed.
 /// </summary>
 void Save(ClientAnnouncementSnapshot value){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,JsonSerializer.Serialize(value));File.Move(temp,_path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
