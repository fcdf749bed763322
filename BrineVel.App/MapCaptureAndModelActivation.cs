/*
 * Provides four pieces used around map recognition and model activation: capture leases, saved
 * recognition preferences, an activation gate and UI wording for model preparation. Each lease
 * takes frames from a shared MapGameCapture and reports statistics counted only from when the
 * lease was created. Preferences are loaded with out-of-range values corrected and saved through a
 * temporary file. The gate allows one activation at a time and refuses to start while recognition
 * is requested or running. The UI policy turns preparation snapshots and identity errors into
 * messages and retry decisions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrineVel.Core;
using BrineVel.ClientObservability;
using BrineVel.Auth;
using BrineVel.Platform.Windows;
using BrineVel.Inference;
using BrineVel.Recognition;
using BrineVel.Economy;
using BrineVel.PriceSync;
namespace BrineVel.App;
internal sealed class MapCaptureLease : IDisposable
{
    private readonly MapGameCapture owner; private readonly WgcCaptureStatistics baseline; private int released; internal LatestFrameExchange Frames{get;}=new();
    internal volatile bool DetectFloorHints;
    internal MapCaptureLease(MapGameCapture owner,WgcCaptureStatistics baseline,MapCapturePurpose purpose){this.owner=owner;this.baseline=baseline;Purpose=purpose;}
    internal MapCapturePurpose Purpose{get;}internal object SourceIdentity=>owner;internal GamePageObservation Page=>owner.Latest;internal CaptureGeometrySnapshot Geometry=>owner.Geometry;
    /// <summary>
    /// Each counter is the owner's total minus the baseline taken when the lease was created, so a
    /// lease created when the owner had copied 100 frames reports 50 once the owner reaches 150.
    /// </summary>
    internal WgcCaptureStatistics Statistics{get{var s=owner.Statistics;return s with{CopiedFrames=s.CopiedFrames-baseline.CopiedFrames,ReceivedFrames=s.ReceivedFrames-baseline.ReceivedFrames,DroppedFrames=s.DroppedFrames-baseline.DroppedFrames,CallbackExceptions=s.CallbackExceptions-baseline.CallbackExceptions,FrameArrivedEntries=s.FrameArrivedEntries-baseline.FrameArrivedEntries,TargetClosedCount=s.TargetClosedCount-baseline.TargetClosedCount};}}
    /// <summary>
    /// Start does nothing, and Stop is the same as Dispose.
    /// </summary>
    internal void Start(){}
    internal void Stop(){Dispose();}
    /// <summary>
    /// The interlocked exchange lets only the first Dispose or Stop call release the lease to its
    /// owner and dispose Frames; later calls return immediately.
    /// </summary>
    public void Dispose(){if(Interlocked.Exchange(ref released,1)!=0)return;owner.Release(this);Frames.Dispose();}
}
internal sealed class MapRecognitionPreferences
{
    public string[] Categories {get;set;}=Array.Empty<string>(); public string? ViewId{get;set;} public bool Sidebar{get;set;}=true;public bool SidebarLeft{get;set;}
    public bool MinimapEnabled{get;set;}=true; public bool AutomaticFloor{get;set;}=true; public bool ShowNames{get;set;}=true; public bool Cluster{get;set;}=true;
    public double MarkerSize{get;set;}=28;public double Opacity{get;set;}=90; public int? DisplayMode{get;set;}
    /// <summary>
    /// A file that holds JSON null gives defaults. Blank and duplicate categories are removed. A
    /// MarkerSize of 55 becomes 40, and NaN becomes 28. A DisplayMode of 3 becomes null. IO, access
    /// and JSON errors return defaults, and any other exception propagates.
    /// </summary>
    internal static MapRecognitionPreferences Load(string path){try{var p=JsonSerializer.Deserialize<MapRecognitionPreferences>(File.ReadAllText(path))??new();p.Categories=(p.Categories??Array.Empty<string>()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToArray();p.MarkerSize=double.IsFinite(p.MarkerSize)?Math.Clamp(p.MarkerSize,20,40):28;p.Opacity=double.IsFinite(p.Opacity)?Math.Clamp(p.Opacity,40,100):90;if(p.DisplayMode is not (>=0 and <=2))p.DisplayMode=null;return p;}catch(Exception e) when(e is IOException or UnauthorizedAccessException or JsonException){return new();}}
    /// <summary>
    /// The JSON is written to a temporary file with a unique name and then moved over the target
    /// with overwrite. The finally block deletes the temporary file if the write or the move
    /// failed.
    /// </summary>
    internal void Save(string path){Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(this,new JsonSerializerOptions{WriteIndented=true}));File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
}
internal sealed class ModelActivationGate
{
    private int _activationInProgress;

    public bool IsActivationInProgress => Volatile.Read(ref _activationInProgress) != 0;

    public IDisposable Enter(Func<bool> recognitionRequestedOrRunning)
    {
        ArgumentNullException.ThrowIfNull(recognitionRequestedOrRunning);
        // The compare-exchange sets the flag from 0 to 1 for exactly one caller. Any concurrent
        // caller gets model_update_in_progress instead.
        if (Interlocked.CompareExchange(ref _activationInProgress, 1, 0) != 0)
            throw new ProductAccountException("model_update_in_progress", "已有模型更新或激活正在进行。");
        try
        {
            if (recognitionRequestedOrRunning())
                throw new ProductAccountException("model_update_deferred_recognition_running", "识别运行期间不会替换模型；请先关闭识别，再检查更新。");
            return new Lease(this);
        }
        catch
        {
            // If the predicate throws or reports that recognition is running, no lease exists yet,
            // so the flag must be cleared here or the gate would stay closed.
            Volatile.Write(ref _activationInProgress, 0);
            throw;
        }
    }

    public async Task<T> RunAsync<T>(Func<bool> recognitionRequestedOrRunning, Func<CancellationToken, Task<T>> activate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(activate);
        // The lease is disposed when activate completes or throws, and also when the cancellation
        // check below throws.
        using var lease = Enter(recognitionRequestedOrRunning);
        cancellationToken.ThrowIfCancellationRequested();
        return await activate(cancellationToken).ConfigureAwait(false);
    }

    private sealed class Lease : IDisposable
    {
        private ModelActivationGate? _owner;

        public Lease(ModelActivationGate owner) => _owner = owner;

        public void Dispose()
        {
            // Exchanging the owner reference for null makes a repeated Dispose do nothing, so it
            // cannot clear a flag set by a later Enter.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null) Volatile.Write(ref owner._activationInProgress, 0);
        }
    }
}
internal sealed record ModelPreparationUpdateNotice(string Message,bool CanRetry);
internal static class ModelPreparationUiPolicy
{
    /// <summary>
    /// The checks run in a fixed order: login errors, then device revoked, then a busy snapshot,
    /// then missing entitlement, failure, missing configuration, expired license, ready, and
    /// suspended. For example, a busy snapshot with entitlement_required shows the busy text.
    /// </summary>
    internal static string RecognitionMessage(ModelPreparationSnapshot snapshot,string? identityError,bool modelReady,bool configured,bool runtimeSuspended=false)=>identityError is "login_required" or "authentication_required"?"请在设置中登录后启用识别":identityError=="device_revoked"?"设备已撤销，请在设置中检查账号":snapshot.IsBusy?snapshot.State switch{ModelPreparationState.RestoringLocal=>"正在加载本地模型，请稍后",ModelPreparationState.Downloading=>"模型下载中，请稍后，完成后即可开启识别",_=>"正在检查并准备模型，请稍后"}:identityError=="entitlement_required"?"当前账号暂无有效模型授权，请在设置中检查":snapshot.State==ModelPreparationState.Failed?"模型下载或加载失败，请重试，或前往模型管理重新下载":!configured||snapshot.State==ModelPreparationState.ConfigurationMissing?"模型安全配置未就绪，请更新完整客户端":identityError=="license_expired"?"模型许可已到期，请联网重试":modelReady?"可以开始识别":runtimeSuspended?"模型已休眠，开启识别时自动恢复":"模型尚未准备完成，请前往模型管理下载或重试";
    /// <summary>
    /// A suspended runtime without an allowed model may still be requested, but only when
    /// preparation is Idle.
    /// </summary>
    internal static bool CanRequestRecognition(bool identityAllowed,bool modelAllowed,bool configured,ModelPreparationSnapshot snapshot,bool runtimeSuspended)=>identityAllowed&&configured&&!snapshot.IsBusy&&(modelAllowed||(runtimeSuspended&&snapshot.State==ModelPreparationState.Idle));
    /// <summary>
    /// Applies only to a ready snapshot with no error code. A stored activation reports that the
    /// model is already current, and either download source reports that the update finished. Every
    /// other case returns null.
    /// </summary>
    public static string? GetCompletedUpdateMessage(ModelPreparationSnapshot snapshot,ModelDeliverySource? source)=>snapshot.IsReady&&string.IsNullOrWhiteSpace(snapshot.ErrorCode)&&source is ModelDeliverySource.StoredActivation?"已是最新版本":snapshot.IsReady&&string.IsNullOrWhiteSpace(snapshot.ErrorCode)&&source is ModelDeliverySource.VerifiedDownloadCache or ModelDeliverySource.NetworkDownload?"更新完成":null;
    /// <summary>
    /// A ready snapshot that carries an error code means the current model still works. Client
    /// upgrade and recognition-running notices disable retry, and unknown codes are embedded in a
    /// message that allows retry.
    /// </summary>
    public static ModelPreparationUpdateNotice? GetReadyUpdateNotice(ModelPreparationSnapshot snapshot)=>snapshot.IsReady&&!string.IsNullOrWhiteSpace(snapshot.ErrorCode)?snapshot.ErrorCode switch{
        "client_upgrade_required"=>new("当前模型仍可正常使用；服务器新模型需要升级客户端后才能启用。",false),
        "network_or_tls_failed"=>new("当前模型仍可正常使用；服务器更新检查失败（网络或安全连接异常），可点击重试。",true),
        "cancelled"=>new("当前模型仍可正常使用；服务器更新检查已取消，可点击重试。",true),
        "model_update_deferred_recognition_running"=>new("当前模型与识别仍在正常运行；请先关闭识别，再检查模型更新。",false),
        _=>new($"当前模型仍可正常使用；服务器更新未启用（{snapshot.ErrorCode}），可点击重试。",true)
    }:null;
}
