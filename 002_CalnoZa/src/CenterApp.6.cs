/*
 * Backs up, restores, deletes, exports and imports user dictionary snapshots, running each backend
 * call on a pool thread so the window stays responsive. The shared DictBusy flag makes the backup,
 * restore, export and import actions turn away a second request with a toast while one is running,
 * and it is cleared once the work ends. The awaited methods resume on the UI context to update
 * messages, while the two click handlers use ContinueWith and marshal back through the window
 * dispatcher. After backup or delete the snapshot list is fetched again and re-rendered; after
 * restore or import the dictionary view is reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

namespace CalnoZa {
    internal partial class CenterApp {
        private async Task DictBackupAction() {
            if (DictBusy) { Toast("任务进行中，请稍候"); return; }
            DictBusy = true;
            SetMsg(DictError, null); SetMsg(DictOk, null);
            try {
                // Counts and backs up every dictionary returned by DictList; if one backup throws,
                // the rest are skipped and only the error message is shown.
                int c = await Task.Run(() => { int n = 0; foreach (var d in Backend.DictList()) { Backend.DictBackup(Convert.ToString(d["name"])); n++; } return n; });
                SetMsg(DictOk, "已备份 " + c + " 个用户词典");
                // The list is fetched again so the new snapshots appear.
                var snaps = await Task.Run(() => Backend.DictSnapshots());
                this.RenderSnaps(snaps);
            } catch (Exception ex) { SetMsg(DictError, ex.Message); }
            finally { DictBusy = false; }
        }

        private async Task DictDeleteSnapshotAction(string file, long ts) {
            // Cancelling the dialog returns before any backend work starts.
            if (!await this.ConfirmAsync("删除快照", "快照时间：" + FmtTime(ts) + "\n删除后无法恢复，只会移除这份本机快照。", "删除快照")) return;
            try {
                await Task.Run(() => Backend.DictDeleteSnapshot(file));
                this.Toast("快照已删除");
                var snaps = await Task.Run(() => Backend.DictSnapshots());
                this.RenderSnaps(snaps);
            } catch (Exception ex) { SetMsg(DictError, ex.Message); }
        }

        private async Task DictBackupAction(string name) {
            if (DictBusy) { Toast("任务进行中，请稍候"); return; }
            DictBusy = true;
            // Only the success message is cleared here; DictError keeps any earlier text.
            SetMsg(DictOk, null);
            try {
                await Task.Run(() => Backend.DictBackup(name));
                SetMsg(DictOk, "已备份：" + name);
                this.RenderSnaps(await Task.Run(() => Backend.DictSnapshots()));
            } catch (Exception ex) { SetMsg(DictError, ex.Message); }
            finally { DictBusy = false; }
        }

        private async Task DictRestoreAction(string file, long ts) {
            if (!await this.ConfirmAsync("恢复快照",
                "快照时间：" + FmtTime(ts) + "\n快照中的词条将合并进当前用户词典，不会覆盖已有词条。", "恢复快照")) return;
            if (DictBusy) { Toast("任务进行中，请稍候"); return; }
            DictBusy = true;
            try {
                await Task.Run(() => Backend.DictRestore(file));
                this.Toast("快照已恢复");
                // DictLoaded is cleared before LoadDict so the merged entries are read again.
                DictLoaded = false; LoadDict();
            } catch (Exception ex) { SetMsg(DictError, ex.Message); }
            finally { DictBusy = false; }
        }
        private void DictExportClick(string name, string dest) {
            if (DictBusy) { Toast("任务进行中，请稍候"); return; }
            DictBusy = true;
            SetMsg(DictOk, null);
            // The continuation runs off the UI thread, so BeginInvoke moves the flag reset and the
            // messages onto the dispatcher; InnerException unwraps the task's AggregateException.
            Task.Run(() => Backend.DictExport(name, dest))
                .ContinueWith(t => this.Win.Dispatcher.BeginInvoke(
                    new Action(() => { DictBusy = false; if (t.IsFaulted) SetMsg(DictError, t.Exception.InnerException.Message); else this.Toast("已导出到 " + dest); })));
        }
        private void DictImportClick(string target, string src) {
            if (DictBusy) { Toast("任务进行中，请稍候"); return; }
            DictBusy = true;
            SetMsg(DictOk, null);
            Task.Run(() => Backend.DictImport(target, src))
                .ContinueWith(t => this.Win.Dispatcher.BeginInvoke(new Action(() => {
                    DictBusy = false;
                    if (t.IsFaulted) { SetMsg(DictError, t.Exception.InnerException.Message); return; }
                    string imported = "";
                    // If the result is not a dictionary with a "count" key, imported stays
                    // empty and the shorter message is shown.
                    var dict = t.Result as Dictionary<string, object>;
                    if (dict != null && dict.ContainsKey("count")) imported = Convert.ToString(dict["count"]);
                    // For example, a count of 12 into target "main" shows "导入完成：合并 12 条词条到 main".
                    SetMsg(DictOk, imported.Length > 0 ? string.Format("导入完成：合并 {0} 条词条到 {1}", imported, target) : "导入完成：" + target);
                    DictLoaded = false; LoadDict();
                })));
        }
    }
}
