/*
 * Runs two user-triggered flows from the settings window: syncing user data and refreshing the
 * dictionary and snapshot lists, and checking for, installing or skipping an update. Each backend
 * call runs on the thread pool through Task.Run, and the code after each await updates controls
 * back on the calling context. DictBusy and Updating act as re-entry flags that are set before the
 * work starts. DoCheck stores its result in UpdateInfo, which SkipVersion reads, so skipping does
 * nothing until a check has returned. The Prefs key "skipped_version" links the two flows:
 * SkipVersion writes it, and DoCheck hides the card when the offered version matches it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace CalnoZa
{
    internal partial class CenterApp
    {
        private async Task SyncDicts()
        {
            // A second request while a sync runs only shows a toast and returns, leaving DictBusy
            // to the finally block of the run already in progress.
            if (DictBusy)
            {
                Toast("任务进行中，请稍候");
                return;
            }
            DictBusy = true;
            // Both message areas are cleared first, so a result or error from an earlier run does
            // not stay on screen.
            SetMsg(DictOk, null);
            SetMsg(DictError, null);
            try
            {
                // The result is treated as optional: only a dictionary carrying "syncDir" adds the
                // folder to the message; any other shape still reports success.
                object result = await Task.Run<object>(() => Backend.SyncUserData());
                string dir = "";
                var map = result as Dictionary<string, object>;
                if (map != null && map.ContainsKey("syncDir")) dir = Convert.ToString(map["syncDir"]);
                SetMsg(DictOk, dir.Length > 0 ? "同步完成：" + dir : "同步完成");
                // The two lists are fetched one after the other once the sync has succeeded, and
                // any exception along the way jumps to the catch block and skips the rest.
                List<Dictionary<string, object>> dicts = await Task.Run(() => Backend.DictList());
                RenderDicts(dicts);
                List<Dictionary<string, object>> snaps = await Task.Run(() => Backend.DictSnapshots());
                RenderSnaps(snaps);
            }
            catch (Exception error)
            {
                SetMsg(DictError, error.Message);
            }
            finally
            {
                // Resetting the flag in finally lets the user start a new sync even when a step
                // has thrown.
                DictBusy = false;
            }
        }

        /// <summary>
        /// The handler is async void to match the WPF event signature, and DoCheck catches its own
        /// exceptions.
        /// </summary>
        private async void CheckUpdateHandler(object sender, RoutedEventArgs e)
        {
            await DoCheck(false);
        }

        private async void SkipVersionHandler(object sender, RoutedEventArgs e)
        {
            await SkipVersion();
        }

        /// <summary>
        /// When silent is true, the "checking" label, the up-to-date message and error text are not
        /// shown, but the button is still disabled and the card is still updated.
        /// </summary>
        private async Task DoCheck(bool silent)
        {
            SetMsg(UpdateError, null);
            UptodateCard.Visibility = Visibility.Collapsed;
            BtnCheckUpdate.IsEnabled = false;
            if (!silent) BtnCheckUpdate.Content = "检查中…";
            try
            {
                Dictionary<string, object> info = await Task.Run(() => Backend.CheckUpdate());
                // UpdateInfo is stored before any key is read, so SkipVersion sees this result
                // even if a lookup below throws.
                UpdateInfo = info;
                bool hasUpdate = Convert.ToBoolean(info["hasUpdate"]);
                string skipped = Convert.ToString(Prefs["skipped_version"]);
                // For example, with hasUpdate true, version "2.1", skipped_version "2.1" and
                // forceUpdate false, the card is hidden and the badge is cleared. If forceUpdate
                // is true, the card renders despite the skip.
                if (hasUpdate && skipped == Convert.ToString(info["version"]) && !Convert.ToBoolean(info["forceUpdate"]))
                {
                    UpdateCard.Visibility = Visibility.Collapsed;
                    ShowUpdateBadge(false);
                }
                else
                {
                    RenderUpdateCard();
                }
                if (!hasUpdate && !silent) SetMsg(UpdateOk, "已是最新版本 " + Backend.ImeVersion());
            }
            catch (Exception error)
            {
                if (!silent) SetMsg(UpdateError, error.Message);
            }
            finally
            {
                // The label is reset here even in silent mode, where it was never changed.
                BtnCheckUpdate.IsEnabled = true;
                BtnCheckUpdate.Content = "检查更新";
            }
        }

        private async void InstallUpdateHandler(object sender, RoutedEventArgs e)
        {
            // The flag, the disabled buttons and a progress bar reset to zero width are all set
            // before the download starts on the thread pool.
            if (Updating) return;
            Updating = true;
            BtnInstall.IsEnabled = false;
            BtnSkip.IsEnabled = false;
            ProgressWrap.Visibility = Visibility.Visible;
            ProgressFill.Width = 0;
            ProgressText.Text = "准备中…";
            SetMsg(UpdateError, null);
            try
            {
                await Task.Run(() => BeginUpdateDownload());
            }
            catch (Exception error)
            {
                // Only a failure to start the download clears Updating and re-enables the buttons
                // here.
                Updating = false;
                BtnInstall.IsEnabled = true;
                BtnSkip.IsEnabled = true;
                SetMsg(UpdateError, error.Message);
            }
        }

        private async Task SkipVersion()
        {
            // Without a completed check there is no version to skip.
            if (UpdateInfo == null) return;
            string version = Convert.ToString(UpdateInfo["version"]);
            // The skip is recorded locally before the backend call, so a failing call still leaves
            // the version skipped for this session; its error is shown on the card.
            Prefs["skipped_version"] = version;
            // The stored auto_check value is passed on unchanged, because the backend call takes
            // both settings together.
            bool auto = Convert.ToBoolean(Prefs["auto_check"]);
            try { await Task.Run(() => Backend.SetUpdatePrefs(auto, version)); }
            catch (Exception error) { SetMsg(UpdateError, error.Message); return; }
            // The card is hidden only after the backend call has succeeded.
            UpdateCard.Visibility = Visibility.Collapsed;
            ShowUpdateBadge(false);
            Toast("已跳过版本 " + version);
        }
    }
}
