/*
 * Startup, settings, login, logout and auto-login handlers run each Backend call on a worker
 * thread through Task.Run, then update the window after the await. Status is shared state: each
 * handler that talks to the backend's account side replaces it with the returned dictionary and
 * then calls RenderStatus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace CalnoZa {
internal partial class CenterApp {
    /// <summary>启动时：接管旧的 web 端、激活输入法服务（未运行则静默拉起 CalnoZaServer），
    /// 刷新状态；有保存的账号但未登录时自动登录；再做一次自动查新，必要时同步词库。</summary>
    private async void StartActivateHidden() {
        await Task.Run(delegate {
            Backend.RetireWebCenter();
            // A failed activate call is swallowed so that launching the server below is still
            // attempted.
            try { Backend.Bridge("activate"); } catch { }
            try {
                // The server is launched only when no process with this name is running, and with
                // no console window.
                if (Process.GetProcessesByName("CalnoZaServer").Length == 0) {
                    string exe = Path.Combine(Backend.InstallDir, "CalnoZaServer.exe");
                    if (File.Exists(exe)) {
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Backend.InstallDir });
                    }
                }
            } catch { }
        });
        await RefreshStatus();
        // Auto-login is tried only when the status reports a saved account that is not yet logged
        // in; its result replaces Status.
        if (Status != null && Convert.ToBoolean(Status["saved_account"]) && !Convert.ToBoolean(Status["logged_in"])) {
            try {
                Status = await Task.Run(delegate { return Backend.AutoLogin(); });
                RenderStatus();
            } catch (Exception ex) { SetMsg(LoginError, ex.Message); }
        }
        Dictionary<string, object> info = await Task.Run(delegate { return Backend.MaybeAutoCheck(); });
        if (info != null) HandleAutoUpdateInfo(info);
        // If the dictionary view has not finished loading, PendingSync defers the sync instead of
        // running it now.
        if (initialSync && initialView == "dict") {
            if (DictLoaded) SyncUserDataAction(); else PendingSync = true;
        }
    }

    /// <summary>保存输入设置；失败时重新拉取设置并应用主题。</summary>
    private async void SaveInputSettings() {
        // The current Settings reference is taken before the await, so the lambda saves that
        // dictionary.
        Dictionary<string, object> s = Settings;
        bool failed = false;
        try { await Task.Run(delegate { Backend.SaveInputSettings(s, false); }); }
        catch { failed = true; }
        // After a failed save, settings are reloaded from the backend so the window shows what is
        // actually stored.
        if (failed) {
            Settings = NormalizeSettings(await Task.Run(delegate { return Backend.GetInputSettings(); }));
            ApplyThemeFromSettings();
        }
    }

    private async Task RefreshStatus() {
        Status = await Task.Run(delegate { return Backend.GetStatus(""); });
        RenderStatus();
    }

    private async void LoginAction() {
        await Login();
    }

    // The dictionary view's sync; the deep link and the start-up routine call it.
    private Task SyncUserDataAction() {
        return SyncDicts();
    }

    private async void LogoutAction() {
        bool ok = await ConfirmAsync("退出登录", "将清除本机保存的登录令牌与密码，输入法打字不受影响。确定退出登录吗？", "退出登录");
        // Cancelling the confirmation leaves the saved credentials untouched.
        if (!ok) return;
        Status = await Task.Run(delegate { return Backend.Logout(); });
        RenderStatus();
        Toast("已退出登录，本机凭据已清除");
    }

    /// <summary>切换「下次自动登录」；失败时恢复勾选状态并显示错误。</summary>
    private async void AutoLoginAction() {
        bool want = CloudAutoLogin.IsChecked == true;
        // The checkbox stays disabled while the request is pending, which blocks repeated toggles.
        CloudAutoLogin.IsEnabled = false;
        try {
            Status = await Task.Run(delegate { return Backend.SetAutoLogin(want); });
            RenderStatus();
            SetMsg(CloudOk, want ? "已开启下次自动登录" : "已关闭下次自动登录");
            SetMsg(CloudError, null);
        } catch (Exception ex) {
            CloudAutoLogin.IsChecked = !want;
            CloudAutoLogin.IsEnabled = true;
            SetMsg(CloudError, ex.Message);
        }
    }
}
}
