namespace BrineVel.ClientUpdater;

/// <summary>
/// 背景客户端升级的终态。Go 更新器在清理前只消费这个显式结果契约，
/// 避免把“未知是否回滚”的 Inno/自定义 runner 状态误报为 runner 缺失。
/// </summary>
/// <param name="Success">升级已成功，或在明确未落盘的可回滚阶段结束回退窗口。</param>
/// <param name="Message">Go 可直接写入更新日志的有限、非敏感诊断信息。</param>
/// <param name="EnvironmentRestricted">仅在 post-ready 启动握手窗口成功拉起新 App 后为 true。</param>
internal sealed record ClientUpdateOutcome(
    bool Success,
    string Message,
    bool EnvironmentRestricted = false);

/// <summary>供可测试的 Inno 背景升级编排注入的窄边界。</summary>
/// <param name="WaitForParent">等待（并校验）旧客户端真正退出。</param>
/// <param name="VerifyInstaller">校验参数中固定的安装包大小与 SHA-256。</param>
/// <param name="Install">在旧客户端退出后执行覆盖安装，返回 Inno 进程退出码。</param>
/// <param name="StartNew">启动已通过真实 release 目录/文件版本校验的新客户端。</param>
/// <param name="RestartOld">仅在 Inno 返回码清晰且未进入文件覆盖状态时恢复旧客户端。</param>
internal sealed record ClientUpdateOperations(
    Func<Task> WaitForParent,
    Func<Task> VerifyInstaller,
    Func<Task<int>> Install,
    Action StartNew,
    Action RestartOld);
