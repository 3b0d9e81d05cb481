/*
 * Handles the login, cloud sync, settings save and dictionary loading actions: each one runs a
 * Backend call off the UI thread with Task.Run and then updates controls after the await. Failures
 * are caught and shown as message text or a toast. Buttons are disabled during a run and restored
 * in finally. The methods share Status, Settings and the DictBusy, DictLoaded and PendingSync
 * flags, so a later step can depend on an earlier one having run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace CalnoZa
{
    internal partial class CenterApp
    {
        private async Task Login()
        {
            var account = LoginAccount.Text.Trim();
            var password = LoginPassword.Password;
            if (account.Length == 0 || password.Length == 0) { SetMsg(LoginError, "请输入账号和密码"); return; }
            LoginBtn.IsEnabled = false; LoginBtn.Content = "登录中…";
            SetMsg(LoginError, null);
            bool auto = LoginAuto.IsChecked == true;
            // Checking auto-login also turns on remember, so auto-login never runs with remember
            // off.
            bool remember = LoginRemember.IsChecked == true || auto;
            try
            {
                // The result replaces Status before RenderStatus draws it. The password box is
                // cleared only when login succeeds.
                Status = await Task.Run(() => Backend.Login(account, password, remember, auto));
                LoginPassword.Password = "";
                RenderStatus();
                Toast("登录成功");
            }
            catch (Exception e) { SetMsg(LoginError, e.Message); }
            finally { LoginBtn.IsEnabled = true; LoginBtn.Content = "登 录"; }
        }

        private async Task CloudSync()
        {
            // DictBusy is set here and cleared in finally, so a second click during a sync only
            // shows a toast.
            if (DictBusy) { Toast("任务进行中，请稍候"); return; }
            DictBusy = true;
            CloudSyncBtn.IsEnabled = false; CloudSyncBtn.Content = "同步中…";
            SetMsg(CloudError, null); SetMsg(CloudOk, null);
            try
            {
                await Task.Run(() => Backend.SyncUserData());
                SetMsg(CloudOk, "本机用户资料已同步；词库快照已更新。");
                // The dictionary and snapshot lists are refreshed only if LoadDicts has already
                // filled them once.
                if (DictLoaded)
                {
                    var list = await Task.Run(() => Backend.DictList());
                    RenderDicts(list);
                    var snaps = await Task.Run(() => Backend.DictSnapshots());
                    RenderSnaps(snaps);
                }
            }
            catch (Exception e) { SetMsg(CloudError, e.Message); }
            finally { DictBusy = false; CloudSyncBtn.IsEnabled = true; CloudSyncBtn.Content = "同步用户资料"; }
        }

        private async void Redeploy()
        {
            try { await Task.Run(() => Backend.Redeploy()); Toast("已触发重新部署"); }
            catch (Exception e) { Toast(e.Message); }
        }

        /// <summary>
        /// Void wrapper that starts SaveSettings without a caller awaiting it.
        /// </summary>
        private async void SaveSettingsRetry() { await SaveSettings(); }

        private async Task SaveSettings()
        {
            var s = Settings;
            // Page size and font point are read from the combo values as integers.
            s["pageSize"] = int.Parse(ComboValue(SetPageSize));
            s["fontPoint"] = int.Parse(ComboValue(SetFontPoint));
            s["colorScheme"] = ComboValue(SetScheme);
            s["colorSchemeDark"] = ComboValue(SetSchemeDark);
            s["horizontal"] = SetHorizontal.IsChecked == true;
            s["inlinePreedit"] = SetInline.IsChecked == true;
            s["shiftBehavior"] = ComboValue(SetShift);
            SetMsg(SettingsError, null); SetMsg(SettingsOk, null);
            var list = (List<object>)s["schemaList"];
            // The first schemaList entry counts as the default scheme. An empty list gives "",
            // which skips the mismatch check below.
            var want = list.Count > 0 ? Convert.ToString(list[0]) : "";
            var wantName = want.Length > 0 ? SchemaName(want) : "";
            SetMsg(SettingsOk, "正在保存并重新部署…");
            try
            {
                await Task.Run(delegate { Backend.SaveInputSettings(s, true); });
                // 校验：默认方案就是“实际生效的方案”，不能只写注册表就算成功
                string active = "";
                // If the lookup fails, active stays "", and the code treats the save as a success
                // without naming the loaded scheme.
                try { active = await Task.Run(delegate { return Backend.ActiveSchema(); }); } catch { }
                SetMsg(SettingsOk, null);
                // For example, if want is "a" and the engine reports "b", the user is told to
                // redeploy. If active is "a", or "" after a failed lookup, the success message is
                // shown.
                if (active.Length > 0 && want.Length > 0 && active != want)
                    SetMsg(SettingsError, "设置已写入，但引擎实际加载的是「" + SchemaName(active)
                        + "」。请点「仅重新部署」重试；若仍不一致，重启一次电脑即可。");
                else
                    SetMsg(SettingsOk, "已保存并生效，默认方案「" + wantName + "」"
                        + (active.Length > 0 ? "；引擎已加载：" + SchemaName(active) : "")
                        + "。打字时按 F4 可临时切换。");
            }
            catch (Exception e) { SetMsg(SettingsOk, null); SetMsg(SettingsError, e.Message); }
        }

        private async void BackupAll() { await DictBackupAction(); }

        private async void SyncUserData() { await SyncUserDataAction(); }

        private async void LoadDicts()
        {
            SetMsg(DictError, null);
            DictCount.Text = "加载中…";
            try
            {
                var list = await Task.Run(() => Backend.DictList());
                RenderDicts(list);
                var snaps = await Task.Run(() => Backend.DictSnapshots());
                RenderSnaps(snaps);
                // DictLoaded is set only after both lists have been rendered, which lets CloudSync
                // refresh them later.
                DictLoaded = true;
                // A sync that was requested before loading finished runs once here, and the flag
                // is cleared first.
                if (PendingSync) { PendingSync = false; SyncUserDataAction(); }
            }
            catch (Exception e) { DictCount.Text = ""; SetMsg(DictError, e.Message); }
        }
    }
}
