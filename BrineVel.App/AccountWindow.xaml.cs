/*
 * Wraps an AccountView in a standalone window. The constructor builds the view from the account
 * runtime and the optional model-preparation delegate, places it in AccountHost, and ties the
 * view's CloseView to the window's Closed event. Every other member forwards straight to that
 * view, so callers can switch modes, clear feedback and toggle signed-in visibility through the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using BrineVel.Auth;

namespace BrineVel.App;

/// <summary>整个账户流程共用的独立登录/账户窗口。</summary>
public partial class AccountWindow : Window
{
    /// <summary>初始化整个应用共用的独立账户窗口。</summary>
    internal AccountWindow(AppAccountRuntime runtime,
        Func<Task<bool>>? prepareModel = null)
    {
        InitializeComponent();
        // InitializeComponent has to run first, because AccountHost comes from the XAML and is not
        // set until then.
        AccountContent = new AccountView(runtime, prepareModel);
        AccountHost.Child = AccountContent;
        // Ends the hosted view along with the window, whichever way the window gets closed.
        Closed += (_, _) => AccountContent.CloseView();
    }

    /// <summary>账户界面本身。</summary>
    internal AccountView AccountContent { get; }

    /// <summary>账户界面的登录/创建表单滚动区域。</summary>
    internal ScrollViewer AuthenticationFormScrollViewer =>
        AccountContent.AuthenticationFormScrollViewer;

    /// <summary>账户界面的注册按钮。</summary>
    internal Button RegisterButton => AccountContent.RegisterButton;

    /// <summary>账户界面的提示区域。</summary>
    internal Border FeedbackBorder => AccountContent.FeedbackBorder;

    /// <summary>账户界面的提示文字。</summary>
    internal TextBlock FeedbackText => AccountContent.FeedbackText;

    /// <summary>切换登录或创建账户模式。</summary>
    internal void SelectAuthenticationMode(bool register) =>
        AccountContent.SelectAuthenticationMode(register);

    /// <summary>清空账户表单及模型数据的隔离提示。</summary>
    internal void ClearFeedback() => AccountContent.ClearFeedback();

    /// <summary>按登录状态切换认证界面和账户摘要。</summary>
    internal void ApplyAuthenticationVisibility(bool signedIn) =>
        AccountContent.ApplyAuthenticationVisibility(signedIn);

    /// <summary>计算独立账户窗口内认证界面与账户摘要的可见性。</summary>
    internal static (Visibility Authentication, Visibility Content, Visibility Feedback)
        AuthenticationVisibility(bool signedIn) =>
        AccountView.AuthenticationVisibility(signedIn);
}
