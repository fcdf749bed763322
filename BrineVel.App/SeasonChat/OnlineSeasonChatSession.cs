/*
 * Keeps a local copy of the season chat state for one signed-in user. A dispatcher timer pulses
 * the account service every two seconds with this connection's id, sequence and current room, and
 * the reply replaces room members, counts, profiles, the current room's messages and unread
 * mentions. Join, Leave and Dispose increment _sequence, so a reply to an earlier pulse is dropped
 * when it arrives. Pulses and sends queue on _wire, so only one of them is in flight at a time.
 * Replies are applied only while Current holds.
 */
using BrineVel.Auth;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace BrineVel.App.SeasonChat;
internal sealed class OnlineSeasonChatSession:ISeasonChatSession,IDisposable
{
 /// <summary>
 /// _connectionId tags every pulse, send, mention read and disconnect from this instance; _counts
 /// can exceed the member array length because it keeps the larger of the server's count and the
 /// members returned.
 /// </summary>
 readonly string _connectionId=Guid.NewGuid().ToString("D");readonly ProductAccountSession _account;readonly Dictionary<string,ChatMember[]> _members=new(),_participants=new();readonly Dictionary<string,int> _counts=new();
 /// <summary>
 /// _readMentions holds mention ids read locally, so later pulses keep filtering them out even if
 /// the server still returns them.
 /// </summary>
 readonly CancellationTokenSource _lifetime=new();readonly SemaphoreSlim _wire=new(1,1);readonly HashSet<string> _readMentions=new();
 readonly Dictionary<string,ChatMember> _profiles=new();readonly Dictionary<string,ChatMessage[]> _messages=new();
 /// <summary>
 /// Maps a JSON key of room, text and distinct mention ids to a request id, so retrying an
 /// identical message after a failure reuses the same id; an entry is removed only after a
 /// successful send.
 /// </summary>
 readonly Dictionary<string,string> _pendingIds=new();
 readonly System.Windows.Threading.DispatcherTimer _timer;bool _refreshing,_disposed;long _sequence;
 ChatMention[] _mentions=Array.Empty<ChatMention>();
 internal bool RefreshPending=>_refreshing;
 public string UserId{get;}public string? CurrentRoom{get;private set;}public string Status{get;private set;}="正在连接聊天室…";public bool Available{get;private set;}
 public event EventHandler? Changed;public IReadOnlyList<ChatMention> Mentions=>_mentions;
 internal OnlineSeasonChatSession(ProductAccountSession account,string userId,System.Windows.Threading.Dispatcher dispatcher,bool start=true)
 {
  _account=account;UserId=userId;
  _timer=new(TimeSpan.FromSeconds(2),System.Windows.Threading.DispatcherPriority.Background,async(_,_)=>await RefreshAsync(),dispatcher);
  // The DispatcherTimer constructor that takes a callback starts the timer, so it is stopped at
  // once and restarted only when start is true, together with an immediate first refresh.
  _timer.Stop();if(start){_timer.Start();_=RefreshAsync();}
 }
 /// <summary>
 /// False after Dispose, sign-out or a switch to another account; late results are discarded while
 /// it is false.
 /// </summary>
 bool Current=>!_disposed&&_account.Snapshot.IsAuthenticated&&_account.Snapshot.Profile?.UserId==UserId;
 public IReadOnlyList<ChatMember> Members(string roomId)=>_members.GetValueOrDefault(roomId,Array.Empty<ChatMember>());public int MemberCount(string roomId)=>_counts.GetValueOrDefault(roomId);public IReadOnlyList<ChatMember> Participants(string roomId)=>_participants.GetValueOrDefault(roomId,Array.Empty<ChatMember>());
 public IReadOnlyList<ChatMessage> Messages(string roomId)=>_messages.GetValueOrDefault(roomId,Array.Empty<ChatMessage>());
 public ChatMember? Profile(string userId)=>_profiles.GetValueOrDefault(userId);
 static ChatMember Member(SeasonChatMember value)=>new(value.UserId,value.Profile);
 static ChatMessage Message(SeasonChatMessage value)=>new(value.Id,value.RoomId,value.AuthorId,value.Text,value.MentionIds,value.SentAt.ToLocalTime());
 SeasonChatStateWrite State=>new(_connectionId,_sequence,CurrentRoom);
 /// <summary>
 /// Eight-second token linked to _lifetime, so Dispose also cancels calls still in flight.
 /// </summary>
 System.Threading.CancellationTokenSource Deadline()
 {
  CancellationTokenSource token=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
  token.CancelAfter(TimeSpan.FromSeconds(8));return token;
 }
 internal async Task RefreshAsync()
 {
  // Timer ticks that land while a pulse is running are dropped rather than queued.
  if(!Current || _refreshing)return;
  _refreshing=true;
  // The state is captured before any await so its sequence can be compared with _sequence once the
  // reply arrives.
  var state=State;
  try
  {
   SeasonChatSnapshot value;
   using(var timeout=Deadline())
   {
    await _wire.WaitAsync(timeout.Token);
    try{value=await _account.PulseChatAsync(UserId,state,timeout.Token);}
    finally{_wire.Release();}
    if(!Current || state.Sequence!=_sequence)return;
    // The server must echo the sent sequence and room; a null collection counts as a failure and
    // goes through the catch, which marks the chat unavailable.
    if(value.Sequence!=_sequence || value.RoomId!=CurrentRoom || value.Rooms==null || value.Profiles==null || value.Participants==null || value.Messages==null || value.Mentions==null)throw new InvalidOperationException("聊天室返回了无效状态，请稍后重试。");
    _members.Clear();_counts.Clear();
    // Rooms with no matching catalog task are discarded; a room reporting Count 3 with 5 members
    // stores 5.
    foreach(var room in value.Rooms.Where(r=>SeasonTaskCatalog.Tasks.Any(t=>t.Id==r.RoomId)))
    {
     _members[room.RoomId]=room.Members.Select(Member).ToArray();
     _counts[room.RoomId]=Math.Max(room.Count,room.Members.Length);
    }
    _profiles.Clear();
    foreach(var profile in value.Profiles)_profiles[profile.UserId]=Member(profile);
    // Only the current room's messages and participants are replaced; other rooms keep their last
    // arrays.
    if(CurrentRoom is string roomId)
    {
     _messages[roomId]=value.Messages.Where(m=>m.RoomId==roomId).Select(Message).ToArray();
     _participants[roomId]=value.Participants.Select(Member).ToArray();
    }
    _mentions=value.Mentions.Where(m=>!_readMentions.Contains(m.Message.Id) && SeasonTaskCatalog.Tasks.Any(t=>t.Id==m.Message.RoomId))
     .Select(m=>new ChatMention(Message(m.Message),m.AuthorName)).ToArray();
    Available=true;Status="聊天室已连接";Changed?.Invoke(this,EventArgs.Empty);
   }
  }catch(Exception error){if(Current){Available=false;_members.Clear();_counts.Clear();Status=Friendly(error);Changed?.Invoke(this,EventArgs.Empty);}}
  // Runs in finally, after _refreshing is cleared and also after the early return for a stale
  // pulse, so a Join or Leave during the pulse gets its own refresh rather than being skipped.
  finally{_refreshing=false;if(Current && state.Sequence!=_sequence)_=RefreshAsync();}
 }
 public void Join(string roomId)
 {
  if(!Current || !Available)throw new InvalidOperationException(Status);
  if(!SeasonTaskCatalog.Tasks.Any(t=>t.Id==roomId))throw new InvalidOperationException("任务聊天室不存在。");
  // Incrementing the sequence makes any pulse in flight stale; if RefreshAsync returns at once
  // because one is running, that pulse's finally starts a new one.
  CurrentRoom=roomId;_sequence++;Changed?.Invoke(this,EventArgs.Empty);_=RefreshAsync();
 }
 public void Leave()
 {
  if(_disposed || CurrentRoom is null)return;
  // The member list is updated before the server confirms: a room of 4 that lists this user drops
  // to 3, with the count never going below 0.
  if(_members.TryGetValue(CurrentRoom,out var members) && members.Any(m=>m.UserId==UserId))
  {
   _members[CurrentRoom]=members.Where(m=>m.UserId!=UserId).ToArray();
   _counts[CurrentRoom]=Math.Max(0,MemberCount(CurrentRoom)-1);
  }
  CurrentRoom=null;_sequence++;Changed?.Invoke(this,EventArgs.Empty);_=RefreshAsync();
 }
 public async Task SendAsync(string text,IReadOnlyCollection<string> mentionIds)
 {
  if(!Current || !Available || CurrentRoom is not string room)throw new InvalidOperationException("请先连接并进入聊天室。");
  var sequence=_sequence;
  var ids=mentionIds.Distinct().ToArray();
  var key=JsonSerializer.Serialize(new{room,text,ids});
  if(!_pendingIds.TryGetValue(key,out var requestId))_pendingIds[key]=requestId=Guid.NewGuid().ToString("D");
  try
  {
   using(var timeout=Deadline())
   {
    await _wire.WaitAsync(timeout.Token);
    try
    {
     // Checked again after the pulse below, because a Leave or Join can happen during either
     // await.
     if(!Current || _sequence!=sequence)throw new InvalidOperationException("你已离开这个聊天室，消息尚未发送。");
     // The pulse first sends this room under the captured sequence, then the message is sent under
     // the same sequence.
     await _account.PulseChatAsync(UserId,new(_connectionId,sequence,room),timeout.Token);
     if(!Current || _sequence!=sequence)throw new InvalidOperationException("你已离开这个聊天室，消息尚未发送。");
     await _account.SendChatAsync(UserId,new(_connectionId,sequence,room,requestId,text,ids),timeout.Token);
    }
    finally{_wire.Release();}
    _pendingIds.Remove(key);
    // Runs after _wire is released, because RefreshAsync waits on _wire itself.
    await RefreshAsync();
   }
  }catch(Exception error){throw new InvalidOperationException(Friendly(error),error);}
 }
 public async Task<ChatMember?> LoadProfileAsync(string userId,CancellationToken cancellationToken)
 {
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token,cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(8));
  var result=await _account.GetPublicUserPresentationAsync(UserId,userId,timeout.Token);
  // Returns null if the account changed while the request was running.
  return Current ? new ChatMember(userId,result) : null;
 }
 /// <summary>
 /// Runs without waiting; failures show up only through Status and Changed.
 /// </summary>
 public void ReadMention(string messageId)=>_=ReadMentionAsync(messageId);
 async Task ReadMentionAsync(string messageId)
 {
  try
  {using var timeout=Deadline();await _account.ReadChatMentionAsync(UserId,_connectionId,messageId,timeout.Token);if(Current){_readMentions.Add(messageId);_mentions=_mentions.Where(m=>m.Message.Id!=messageId).ToArray();Changed?.Invoke(this,EventArgs.Empty);}}
  catch(Exception error){if(Current){Status=Friendly(error);Changed?.Invoke(this,EventArgs.Empty);}}
 }
 /// <summary>
 /// The first matching arm wins, so 404 and 503 are handled before the general
 /// ProductAccountException arm, and a timed-out deadline is reported as a network break.
 /// </summary>
 internal static string Friendly(Exception error)=>error switch
 {
  ProductAccountException {StatusCode:HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable}=>"聊天室暂时不可用，正在自动重试。",
  ProductAccountException {Code:"profile_content_rejected" or "content_rejected"}=>"消息包含不允许使用的内容，请修改后发送。",
  ProductAccountException e=>e.Message,HttpRequestException or OperationCanceledException=>"网络暂时中断，消息未确认发送；可稍后重试。",InvalidOperationException e=>e.Message,_=>"聊天室操作未完成，请稍后重试。"
 };
 public void Dispose()
 {
  if(_disposed)return;_disposed=true;_sequence++;CurrentRoom=null;Available=false;_timer.Stop();_lifetime.Cancel();
  // Changed is set to null so subscribers receive no events after disposal.
  _members.Clear();_counts.Clear();_readMentions.Clear();_profiles.Clear();_messages.Clear();_participants.Clear();_mentions=Array.Empty<ChatMention>();Changed=null;
  // Sends a state whose sequence was already incremented and whose room is null.
  _=DisconnectAsync(State);
 }
 async Task DisconnectAsync(SeasonChatStateWrite state)
 {
  // Uses its own three-second token, because _lifetime is already cancelled at this point.
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
  try{await _account.DisconnectChatAsync(UserId,state,timeout.Token);}catch(Exception){}
 }
}
