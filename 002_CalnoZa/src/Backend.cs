/*
 * Serves as the static backend for an input method's settings and account app. The static
 * constructor fixes the per-user data folder, install folder and device id once. Every HTTP call
 * goes through Envelope, which turns each reply into an ApiResult carrying either data or a
 * failure kind and code; member, IME and update calls layer their own headers and paths on top.
 * Login state is kept on disk: DPAPI-encrypted token.bin and creds.bin, a session.json written
 * only after the entitlement signature verifies, and member.json for profile fields. Enterprise
 * calls check session.json's time window before reaching the service, settings are written as JSON
 * and YAML patches and then applied through a redeploy, and dictionary and deploy work runs
 * through an external bridge executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CalnoZa
{
    /// <summary>Native data layer: edition handling, session cache, account login, token refresh, device registration, entitlement handshake, stats upload, input preference files, schema switching and redeploy.</summary>
    static class Backend
    {
        /// <summary>
        /// Reported as updaterVersion and in the updater User-Agent, and returned by ImeVersion
        /// when the companion version file gives no value.
        /// </summary>
        public const string CenterVersion = "1.1.0";
        /// <summary>
        /// Sent as the X-Product-Id header on every Envelope call and as the update code, and also
        /// used as the default colorScheme value.
        /// </summary>
        public const string ProductId = "calnoza";

        /// <summary>
        /// Used only when the matching environment variable is empty; TrimBase strips trailing
        /// slashes from an override, so the paths appended later, which all start with "/", never
        /// produce a double slash.
        /// </summary>
        const string DefaultMemberBase = "https://api.jalrotor.com/app-api";
        const string DefaultImeBase = "https://api.jalrotor.com/app-api/ime";
        /// <summary>
        /// HMAC key for VerifyEntitlement unless IME_MOCK_SECRET is set; the server's signature
        /// must be computed with the same key, or every entitlement fails verification and
        /// session.json is never written.
        /// </summary>
        const string DefaultSecret = "REPLACE_WITH_ENTITLEMENT_SECRET";

        /// <summary>
        /// UploadStats drops any event object that has one of these keys, whatever its value, and
        /// counts it in client_rejected instead of sending it.
        /// </summary>
        static readonly string[] Forbidden = new string[] {
            "text", "content", "commitText", "rawKeys", "keystrokeSequence",
            "selectedWord", "candidate", "preedit", "windowTitle"
        };

        /// <summary>
        /// Schema ids used when settings.json has no schemaList; when these defaults are saved, the
        /// first id becomes the previously selected schema.
        /// </summary>
        public static readonly string[] DefaultSchemas = new string[] {
            "luna_pinyin_simp", "pinyin_simp", "double_pinyin_flypy", "double_pinyin",
            "double_pinyin_mspy", "double_pinyin_abc", "double_pinyin_pyjj",
            "double_pinyin_st", "wubi86", "wubi_pinyin", "luna_pinyin",
            "wubi_trad", "stroke"
        };

        /// <summary>
        /// These public statics are assigned by the static constructor and not reassigned anywhere
        /// else in this class.
        /// </summary>
        public static string UserDir;
        public static string InstallDir;
        public static string MemberBase;
        public static string ImeBase;
        /// <summary>
        /// Persisted in device.id, so the same id is sent across runs in X-IME-Device, device
        /// registration, stats uploads and update requests.
        /// </summary>
        public static string DeviceId;
        static string Secret;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that large stats batches, settings or bridge
        /// output do not exceed the serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// In-memory form of token.bin. ExpiresMs is stored and loaded, but no code here compares
        /// it with the clock; an expired access token is handled when the server answers 401 and
        /// InvokeIme refreshes it.
        /// </summary>
        sealed class Tokens
        {
            public string Access;
            public string Refresh;
            public long ExpiresMs;
        }

        /// <summary>
        /// Runs before any Backend member is used. Order matters: UserDir is resolved and created
        /// before LoadDeviceId, because that method reads and writes device.id inside it.
        /// </summary>
        static Backend()
        {
            // This setting applies to every HttpWebRequest in the process, including the
            // dictionary and update downloads that bypass Envelope.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // UserDir resolution order: IME_USER_DIR, then the HKCU registry values, then
            // %APPDATA%\CalnoZa. Each later source is consulted only when the earlier one is null
            // or empty.
            UserDir = Environment.GetEnvironmentVariable("IME_USER_DIR");
            if (string.IsNullOrEmpty(UserDir)) UserDir = RegUserDir();
            if (string.IsNullOrEmpty(UserDir)) UserDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalnoZa");
            MemberBase = TrimBase(Environment.GetEnvironmentVariable("IME_MEMBER_BASE"), DefaultMemberBase);
            ImeBase = TrimBase(Environment.GetEnvironmentVariable("IME_API_BASE"), DefaultImeBase);
            Secret = Environment.GetEnvironmentVariable("IME_MOCK_SECRET");
            if (string.IsNullOrEmpty(Secret)) Secret = DefaultSecret;
            Directory.CreateDirectory(UserDir);
            DeviceId = LoadDeviceId();
            InstallDir = FindInstallDir();
        }

        /// <summary>
        /// Returns def for a null or empty override, otherwise the override without trailing
        /// slashes; for example "…/app-api/" becomes "…/app-api".
        /// </summary>
        static string TrimBase(string v, string def)
        {
            return string.IsNullOrEmpty(v) ? def : v.TrimEnd('/');
        }

        /// <summary>IME version from the installed components\companion list in version.json (falls back to the center version).</summary>
        public static string ImeVersion()
        {
            try
            {
                var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"companion\version.json");
                if (File.Exists(p))
                {
                    var d = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
                    if (d != null && d.ContainsKey("imeVersion")) return Convert.ToString(d["imeVersion"]);
                }
            }
            catch { }
            // Reached when the file is missing, has no imeVersion key, or cannot be read or
            // parsed, because the catch swallows the error.
            return CenterVersion;
        }

        // ---------- Edition handling ----------
        static string RegUserDir()
        {
            try
            {
                // Reads HKCU Software\CalnoZa. UserDir is preferred and RimeUserDir is tried next;
                // a value that is missing or not a string yields null, which leads the constructor
                // to the AppData fallback.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\CalnoZa"))
                {
                    if (k != null)
                    {
                        var dir = k.GetValue("UserDir") as string;
                        if (string.IsNullOrEmpty(dir)) dir = k.GetValue("RimeUserDir") as string;
                        return dir;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The first two constants are IPC message ids; the rest are bit flags combined in
        /// GetOptionState's result. For example, a reply of 9 (1|8) means ASCII mode and simplified
        /// output are both set.
        /// </summary>
        public const uint IpcToggleOption = 0x8011;
        public const uint IpcGetOptionState = 0x8012;
        public const uint StateAsciiMode = 1;
        public const uint StateAsciiPunct = 2;
        public const uint StateFullShape = 4;
        public const uint StateSimplified = 8;
        public const uint StateTradAvailable = 16;

        /// <summary>One 12-byte LE IPC message on the per-user pipe; null on timeout, connection failure or bad reply.</summary>
        static uint? PipeTransact(uint msg, uint w, uint l)
        {
            try
            {
                // The pipe name is prefixed with the current Windows user name, so the client
                // connects to the instance serving this user's session.
                using (var p = new NamedPipeClientStream(".", Environment.UserName + @"\CalnoZaNamedPipe", PipeDirection.InOut))
                {
                    // Waits at most 600 ms. A TimeoutException or any other failure lands in the
                    // outer catch, and the method returns null.
                    p.Connect(600);
                    // ReadMode is set after Connect because a named pipe only accepts a read-mode
                    // change once it is connected.
                    p.ReadMode = PipeTransmissionMode.Message;
                    // Request layout: bytes 0–3 hold msg, 4–7 hold w and 8–11 hold l,
                    // little-endian on Windows. Toggling option 2 therefore sends 11 80 00 00 | 02
                    // 00 00 00 | 00 00 00 00.
                    var req = new byte[12];
                    BitConverter.GetBytes((int)msg).CopyTo(req, 0);
                    BitConverter.GetBytes(w).CopyTo(req, 4);
                    BitConverter.GetBytes(l).CopyTo(req, 8);
                    p.Write(req, 0, 12);
                    p.Flush();
                    var reply = new byte[4];
                    int got = 0;
                    // Read may return fewer bytes than asked for, so the loop gathers exactly
                    // four. A return of 0 means the pipe closed early; the count stays below 4 and
                    // the method yields null.
                    while (got < 4)
                    {
                        int n = p.Read(reply, got, 4 - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    return got == 4 ? (uint?)BitConverter.ToUInt32(reply, 0) : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 0 when the pipe call fails, which cannot be told apart from a reply in which
        /// every flag is clear.
        /// </summary>
        public static uint GetOptionState()
        {
            var r = PipeTransact(IpcGetOptionState, 0, 0);
            return r.HasValue ? r.Value : 0;
        }

        /// <summary>
        /// True whenever a 4-byte reply arrives; the reply's value is not examined.
        /// </summary>
        public static bool ToggleOption(uint option)
        {
            return PipeTransact(IpcToggleOption, option, 0).HasValue;
        }

        /// <summary>
        /// Search order: IME_INSTALL_DIR; then this executable's folder or its parent, if either
        /// holds CalnoZaDeployer.exe; then HKLM values in the 64-bit and 32-bit registry views; and
        /// finally Program Files\CalnoZa.
        /// </summary>
        static string FindInstallDir()
        {
            var dir = Environment.GetEnvironmentVariable("IME_INSTALL_DIR");
            if (!string.IsNullOrEmpty(dir)) return dir;
            var parent = Directory.GetParent(AppDomir());
            // Directory.GetParent returns null at a drive root, so that candidate becomes null and
            // is skipped by the null check.
            foreach (var candidate in new string[] { Path.Combine(AppDomir(), "CalnoZaDeployer.exe"), parent == null ? null : Path.Combine(parent.FullName, "CalnoZaDeployer.exe") })
            {
                if (candidate != null && File.Exists(candidate)) return Path.GetDirectoryName(candidate);
            }
            // Both registry views are tried, 64-bit first, so a value written under either
            // redirection is found.
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var k = hklm.OpenSubKey(@"Software\CalnoZa"))
                    {
                        if (k != null)
                        {
                            foreach (var name in new string[] { "CalnoZaRoot", "InstallDir" })
                            {
                                var p = k.GetValue(name) as string;
                                // A registry path counts only if CalnoZaDeployer.exe exists in it.
                                // A value pointing to an empty folder is passed over and the next
                                // name or view is tried.
                                if (!string.IsNullOrEmpty(p) && File.Exists(Path.Combine(p, "CalnoZaDeployer.exe"))) return p;
                            }
                        }
                    }
                }
                catch { }
            }
            // This fallback is not checked for existence; when nothing is installed there,
            // Redeploy and Bridge report the missing executable later.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CalnoZa");
        }

        /// <summary>
        /// BaseDirectory normally ends with a backslash, and Directory.GetParent on such a path
        /// returns the same folder. Trimming the backslash makes FindInstallDir's parent the real
        /// parent folder.
        /// </summary>
        static string AppDomir()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        }

        /// <summary>
        /// Reuses the trimmed, non-empty content of device.id. Otherwise it writes a new GUID
        /// without a BOM. A failure of that write escapes the static constructor and surfaces as a
        /// TypeInitializationException on first use of Backend.
        /// </summary>
        static string LoadDeviceId()
        {
            var f = Path.Combine(UserDir, "device.id");
            try
            {
                if (File.Exists(f))
                {
                    var v = File.ReadAllText(f).Trim();
                    if (v.Length > 0) return v;
                }
            }
            catch { }
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(f, id, new UTF8Encoding(false));
            return id;
        }

        // ---------- Envelope HTTP helpers ----------
        static long NowSecs()
        {
            // All session, cursor and update timestamps here are Unix seconds, matching the
            // expiresAt and graceUntil values the server sends.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Returns null for a missing file, a read error or malformed JSON, and callers treat null
        /// as "not present".
        /// </summary>
        static Dictionary<string, object> ReadJsonFile(string p)
        {
            try
            {
                if (!File.Exists(p)) return null;
                return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the parent folder, then replaces the whole file with compact JSON written as
        /// UTF-8 without a BOM.
        /// </summary>
        static void WriteJsonFile(string p, object o)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, Json.Serialize(o), new UTF8Encoding(false));
        }

        /// <summary>Encrypt with Windows DPAPI (CurrentUser scope: only this Windows account on this machine can decrypt).</summary>
        static void ProtectSecret(string p, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // No extra entropy is supplied, so decryption requires only the same Windows user
            // account; any previous file content is overwritten.
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(p, cipher);
        }

        /// <summary>Returns the plaintext, or null when the file is missing or cannot be decrypted (treated as not logged in).</summary>
        static string UnprotectSecret(string p)
        {
            try
            {
                if (!File.Exists(p)) return null;
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(p), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }

        /// <summary>
        /// Errors are ignored, so ClearAuth and Login continue even if one file cannot be deleted.
        /// </summary>
        static void RemoveSecret(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); }
            catch { }
        }

        /// <summary>Credential files live in the auth\ subfolder; a file left in its pre-migration location is moved over on first use.</summary>
        static string SecretPath(string name)
        {
            var authDir = Path.Combine(UserDir, "auth");
            var p = Path.Combine(authDir, name);
            var legacy = Path.Combine(UserDir, name);
            try
            {
                // The legacy file is moved only when the auth\ copy is absent. If the move fails,
                // the catch ignores it and the auth\ path is still returned, so readers find no
                // file there.
                if (!File.Exists(p) && File.Exists(legacy))
                {
                    Directory.CreateDirectory(authDir);
                    File.Move(legacy, p);
                }
            }
            catch { }
            return p;
        }

        /// <summary>
        /// Classifies every outcome into one ApiResult. No response (DNS, connect failure, timeout)
        /// gives kind "transport" with code 0. A body that is an envelope yields Ok or kind
        /// "envelope" with the business code. Any other body yields kind "status" with the HTTP
        /// code. So HTTP 401 with a plain body gives status/401, and an envelope with code 401
        /// gives envelope/401; IsUnauthorized accepts either.
        /// </summary>
        static ApiResult Envelope(string method, string url, object body, Dictionary<string, string> headers, int timeoutSec)
        {
            HttpWebRequest req;
            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                // timeoutSec is in seconds; for example, 20 becomes 20000 ms for both the connect
                // timeout and the read/write timeout.
                req.Timeout = timeoutSec * 1000;
                req.ReadWriteTimeout = timeoutSec * 1000;
                req.Headers["X-Product-Id"] = ProductId;
                // Caller headers are applied after X-Product-Id, so a caller entry with the same
                // name replaces it.
                if (headers != null) foreach (var kv in headers) req.Headers[kv.Key] = kv.Value;
                if (body != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    var bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
                    // ContentLength must be the UTF-8 byte count, not the character count; Chinese
                    // text takes three bytes per character.
                    req.ContentLength = bytes.Length;
                    using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    // Even an HTTP 200 counts as a failure when the body is not a JSON object with
                    // a code key; the raw text becomes the message.
                    return ParseEnvelope(text, 200) ?? Fail("status", 200, text);
                }
            }
            catch (WebException ex)
            {
                // A WebException without a response means the request never got an HTTP reply, so
                // no status or body is available.
                if (ex.Response == null) return Fail("transport", 0, ex.Message);
                int status = 0;
                string text = "";
                // Reading the error body is best effort; if it fails, status and text keep
                // whatever was read, and the text may stay empty.
                try
                {
                    status = (int)((HttpWebResponse)ex.Response).StatusCode;
                    using (var sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
                }
                catch { }
                // For error statuses the envelope's own code decides the result, so the caller
                // sees the business code rather than the HTTP status when the server sent an
                // envelope.
                var parsed = ParseEnvelope(text, status);
                if (parsed != null) return parsed;
                return Fail("status", status, text);
            }
            catch (Exception ex)
            {
                return Fail("transport", 0, ex.Message);
            }
        }

        /// <summary>
        /// Returns null to mean "not an envelope" (not JSON, not an object, or no code key). Code 0
        /// gives Ok with data, which may be null. Any other code gives an envelope failure carrying
        /// msg.
        /// </summary>
        static ApiResult ParseEnvelope(string text, int status)
        {
            try
            {
                var j = Json.Deserialize<Dictionary<string, object>>(text);
                if (j == null || !j.ContainsKey("code")) return null;
                long code = Convert.ToInt64(j["code"]);
                if (code != 0) return Fail("envelope", code, Convert.ToString(j.ContainsKey("msg") ? j["msg"] : ""));
                return new ApiResult { Ok = true, Data = j.ContainsKey("data") ? j["data"] : null };
            }
            catch { return null; }
        }

        /// <summary>
        /// Msg is never null, so EnvErrorText and exception messages can concatenate it directly.
        /// </summary>
        static ApiResult Fail(string kind, long code, string msg)
        {
            return new ApiResult { Ok = false, Kind = kind, Code = code, Msg = msg ?? "" };
        }

        /// <summary>
        /// Formats by kind: envelope failures show the business code, status failures show the HTTP
        /// code, and every other kind (transport, decode) falls through to the network-error text.
        /// </summary>
        public static string EnvErrorText(ApiResult r)
        {
            if (r.Kind == "envelope") return string.Format("业务错误 {0}: {1}", r.Code, r.Msg);
            if (r.Kind == "status") return string.Format("HTTP {0}: {1}", r.Code, r.Msg);
            return "网络错误: " + r.Msg;
        }

        /// <summary>
        /// Matches code 401 whether it came from the HTTP status or from an envelope's business
        /// code.
        /// </summary>
        static bool IsUnauthorized(ApiResult r)
        {
            return !r.Ok && r.Code == 401;
        }

        /// <summary>Credential-level failures: bad token, bad account or disabled account</summary>
        static bool IsAuthFailure(ApiResult r)
        {
            if (r.Ok) return false;
            if (r.Code == 401) return true;
            // All other failures (transport, 5xx, 429, decode) are treated as transient by the
            // callers, so saved credentials are kept.
            return r.Code == 1004000020 || r.Code == 1004000000
                || r.Code == 1004000001 || r.Code == 1004000002;
        }

        /// <summary>
        /// Maps known business codes to user-facing text. 429 matches whether it arrived as an HTTP
        /// status or an envelope code, since both are stored in Code; anything else falls back to
        /// EnvErrorText.
        /// </summary>
        static string FriendlyAuthError(ApiResult r)
        {
            switch (r.Code)
            {
                case 1004000000:
                case 1004000001:
                    return "账号或密码错误";
                case 1004000002:
                    return "账号已被禁用，请联系客服";
                case 1004000015:
                    return "该账号未设置密码，请先通过「忘记密码」设置后再登录";
                case 1004000020:
                    return "登录已失效，请重新登录";
                case 429:
                    return "尝试次数过多，账号已临时锁定，请 15 分钟后再试";
            }
            return EnvErrorText(r);
        }

        // ---------- Token / credential store ----------
        static Tokens LoadTokens()
        {
            // Null when token.bin is missing, cannot be decrypted or is empty, and GetStatus then
            // reports logged_in as false.
            var txt = UnprotectSecret(SecretPath("token.bin"));
            if (string.IsNullOrEmpty(txt)) return null;
            try
            {
                var j = Json.Deserialize<Dictionary<string, object>>(txt);
                if (j != null && j.ContainsKey("access") && Convert.ToString(j["access"]).Length > 0)
                    return new Tokens { Access = Convert.ToString(j["access"]), Refresh = j.ContainsKey("refresh") ? Convert.ToString(j["refresh"]) : "",
                        ExpiresMs = j.ContainsKey("expires_ms") ? Convert.ToInt64(j["expires_ms"]) : 0 };
            }
            catch { }
            // When the decrypted text is not JSON with a non-empty access key, the whole trimmed
            // text is used as a bare access token with no refresh token, so InvokeIme cannot
            // refresh it after a 401.
            var t = txt.Trim();
            if (t.Length > 0) return new Tokens { Access = t, Refresh = "", ExpiresMs = 0 };
            return null;
        }

        /// <summary>
        /// Expects ParseAuth output, where all three keys are always present, and stores them under
        /// the short names that LoadTokens reads back.
        /// </summary>
        static void SaveTokens(Dictionary<string, object> auth)
        {
            var d = new Dictionary<string, object>
            {
                { "access", Convert.ToString(auth["accessToken"]) },
                { "refresh", Convert.ToString(auth["refreshToken"]) },
                { "expires_ms", Convert.ToInt64(auth["expiresTime"]) }
            };
            ProtectSecret(SecretPath("token.bin"), Json.Serialize(d));
        }

        /// <summary>
        /// Holds {account, password, auto_login} as written by Login or SetAutoLogin. Returns null
        /// when the file is missing, undecryptable or not valid JSON.
        /// </summary>
        static Dictionary<string, object> LoadCreds()
        {
            var txt = UnprotectSecret(SecretPath("creds.bin"));
            if (string.IsNullOrEmpty(txt)) return null;
            try { return Json.Deserialize<Dictionary<string, object>>(txt); }
            catch { return null; }
        }

        /// <summary>
        /// Removes token and credential files from both auth\ and the UserDir root, plus
        /// session.json and member.json. GetStatus then reports logged_in false and state
        /// NotLoggedIn, while device.id and the settings files are kept.
        /// </summary>
        static void ClearAuth()
        {
            RemoveSecret(SecretPath("token.bin"));
            RemoveSecret(SecretPath("creds.bin"));
            RemoveSecret(Path.Combine(UserDir, "token.bin"));
            RemoveSecret(Path.Combine(UserDir, "creds.bin"));
            foreach (var name in new string[] { "session.json", "member.json" })
            {
                try { var p = Path.Combine(UserDir, name); if (File.Exists(p)) File.Delete(p); }
                catch { }
            }
        }

        // ---------- Member service calls ----------
        static ApiResult MemberCall(string method, string path, object body, string token)
        {
            // The token is optional; login and refresh calls pass null, so those requests carry no
            // Authorization header. Member calls use a 20-second timeout.
            var headers = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(token)) headers["Authorization"] = "Bearer " + token;
            return Envelope(method, MemberBase + path, body, headers, 20);
        }

        /// <summary>
        /// Throws when accessToken is missing or empty. Other fields default to "" or 0, so callers
        /// can always index all five keys of the returned dictionary.
        /// </summary>
        static Dictionary<string, object> ParseAuth(object data)
        {
            var d = data as Dictionary<string, object>;
            if (d == null || !d.ContainsKey("accessToken") || Convert.ToString(d["accessToken"]).Length == 0)
                throw new Exception("登录响应缺少 accessToken");
            return new Dictionary<string, object>
            {
                { "userId", Convert.ToString(d.ContainsKey("userId") ? d["userId"] : "") },
                { "uh", Convert.ToString(d.ContainsKey("uh") ? d["uh"] : "") },
                { "accessToken", Convert.ToString(d["accessToken"]) },
                { "refreshToken", Convert.ToString(d.ContainsKey("refreshToken") ? d["refreshToken"] : "") },
                { "expiresTime", Convert.ToInt64(d.ContainsKey("expiresTime") ? d["expiresTime"] : (object)0) }
            };
        }

        // ---------- Device registration, entitlement handshake ----------
        static ApiResult RefreshTokens(Tokens tokens)
        {
            // Sends only the refresh token, with no bearer header. On success, Data is replaced by
            // ParseAuth's dictionary. A reply missing accessToken becomes kind "decode" with code
            // 0, which IsAuthFailure treats as transient.
            var r = MemberCall("POST", "/member/auth/refresh-token",
                new Dictionary<string, object> { { "refreshToken", tokens.Refresh } }, null);
            if (!r.Ok) return r;
            try { return new ApiResult { Ok = true, Data = ParseAuth(r.Data) }; }
            catch (Exception ex) { return Fail("decode", 0, ex.Message); }
        }

        /// <summary>Cached session {authorized, licenseId, expiresAt, graceUntil, serverTime, features, signature, userId, deviceId, updatedAt} or null</summary>
        static Dictionary<string, object> ReadSession()
        {
            return ReadJsonFile(Path.Combine(UserDir, "session.json"));
        }

        /// <summary>
        /// Worked case: expiresAt 1000 and graceUntil 1000 + 3·86400 = 260200. At now 500 the state
        /// is Authorized, at now 5000 it is Grace, and at now 300000 it is Expired. A session whose
        /// authorized flag is false is Expired whatever the times.
        /// </summary>
        static string AuthState(Dictionary<string, object> sess, long now)
        {
            if (sess == null) return "NotLoggedIn";
            if (!Convert.ToBoolean(sess["authorized"])) return "Expired";
            if (now < Convert.ToInt64(sess["expiresAt"])) return "Authorized";
            if (now < Convert.ToInt64(sess["graceUntil"])) return "Grace";
            return "Expired";
        }

        /// <summary>
        /// Any state other than the first three, including Expired, maps to the expired label.
        /// </summary>
        static string StateLabel(string s)
        {
            switch (s)
            {
                case "NotLoggedIn": return "未登录";
                case "Authorized": return "已授权";
                case "Grace": return "离线宽限";
                default: return "授权过期";
            }
        }

        /// <summary>{state, logged_in, enterprise_allowed=(Authorized|Grace), typing_allowed=true (TSF direct mode), license_id, user_id, uh, nickname, saved_account, auto_login, device_id, expires_at, grace_until, server_time, now, features, notice}</summary>
        public static Dictionary<string, object> GetStatus(string notice)
        {
            var sess = ReadSession();
            long now = NowSecs();
            string st = AuthState(sess, now);
            var member = ReadJsonFile(Path.Combine(UserDir, "member.json"));
            var tokens = LoadTokens();
            var creds = LoadCreds();
            // logged_in depends only on token.bin, while state depends on session.json, so a login
            // whose entitlement chain failed shows logged_in true with the not-logged-in state
            // label. saved_account checks only that creds.bin exists, while auto_login needs it to
            // decrypt.
            return new Dictionary<string, object>
            {
                { "state", StateLabel(st) },
                { "logged_in", tokens != null },
                { "enterprise_allowed", st == "Authorized" || st == "Grace" },
                { "typing_allowed", true },
                { "license_id", sess != null ? Convert.ToString(sess["licenseId"]) : "" },
                { "user_id", sess != null ? Convert.ToString(sess["userId"]) : "" },
                { "uh", member != null && member.ContainsKey("uh") ? Convert.ToString(member["uh"]) : "" },
                { "nickname", member != null && member.ContainsKey("nickname") ? Convert.ToString(member["nickname"]) : "" },
                { "saved_account", File.Exists(SecretPath("creds.bin")) },
                { "auto_login", creds != null && creds.ContainsKey("auto_login") && Convert.ToBoolean(creds["auto_login"]) },
                { "device_id", DeviceId },
                { "expires_at", sess != null ? Convert.ToInt64(sess["expiresAt"]) : 0L },
                { "grace_until", sess != null ? Convert.ToInt64(sess["graceUntil"]) : 0L },
                { "server_time", sess != null ? Convert.ToInt64(sess["serverTime"]) : 0L },
                { "now", now },
                { "features", sess != null && sess.ContainsKey("features") ? sess["features"] : null },
                { "notice", notice ?? "" }
            };
        }

        // ---------- HMAC verification of the signed entitlement ----------
        /// <summary>Canonical JSON: keys in insertion order, embedded as-is into the signature, no spaces</summary>
        static string CanonicalJson(object v)
        {
            // Types are checked in a set order: string before IEnumerable, so a string is not
            // emitted as an array of characters, and Dictionary before IEnumerable, so an object
            // is not emitted as a list of pairs.
            if (v == null) return "null";
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is string) return JsonString((string)v);
            if (v is int || v is long) return Convert.ToString(v);
            // Whole-valued doubles print as integers, so 5.0 gives "5", matching how a long
            // prints. Fractions use the invariant culture, so 0.5 gives "0.5" on any locale.
            if (v is double || v is decimal || v is float)
            {
                double d = Convert.ToDouble(v);
                if (d == Math.Floor(d) && !double.IsInfinity(d)) return ((long)d).ToString();
                return d.ToString(CultureInfo.InvariantCulture);
            }
            var dict = v as Dictionary<string, object>;
            if (dict != null)
            {
                var sb = new StringBuilder("{");
                bool first = true;
                foreach (var kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonString(kv.Key)).Append(':').Append(CanonicalJson(kv.Value));
                }
                return sb.Append('}').ToString();
            }
            // Arrays produced by the deserializer land here; their items are emitted in
            // enumeration order with no spaces.
            var arr = v as IEnumerable;
            if (arr != null)
            {
                var sb = new StringBuilder("[");
                bool first = true;
                foreach (var item in arr)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(CanonicalJson(item));
                }
                return sb.Append(']').ToString();
            }
            // Any other type is emitted as a JSON string of its Convert.ToString text.
            return JsonString(Convert.ToString(v));
        }

        static string JsonString(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Rebuilds the signed payload in a fixed key order — authorized, licenseId, expiresAt,
        /// graceDays, serverTime, features — rather than the server's order. For example,
        /// {"authorized":true,"licenseId":"L1","expiresAt":100,"graceDays":3,"serverTime":50,"features":null}
        /// is the exact text that gets HMAC-SHA256'd. A missing key throws KeyNotFoundException out
        /// to the caller.
        /// </summary>
        static bool VerifyEntitlement(Dictionary<string, object> ent)
        {
            var payload = new Dictionary<string, object>
            {
                { "authorized", Convert.ToBoolean(ent["authorized"]) },
                { "licenseId", Convert.ToString(ent["licenseId"]) },
                { "expiresAt", Convert.ToInt64(ent["expiresAt"]) },
                { "graceDays", Convert.ToInt64(ent["graceDays"]) },
                { "serverTime", Convert.ToInt64(ent["serverTime"]) },
                { "features", ent.ContainsKey("features") ? ent["features"] : null }
            };
            string canonical = CanonicalJson(payload);
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            {
                byte[] mac = h.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                var sb = new StringBuilder();
                foreach (byte b in mac) sb.Append(b.ToString("x2"));
                // The MAC is formatted as lowercase hex and compared case-sensitively, so the
                // signature must be sent as lowercase hex to match.
                return sb.ToString() == Convert.ToString(ent["signature"]);
            }
        }

        // ---------- IME API call (token refresh + one 401 retry) ----------
        static ApiResult ImeCallRaw(string method, string path, object body, string token)
        {
            // Every IME service call carries the device id header, whether or not a token is
            // supplied.
            var headers = new Dictionary<string, string> { { "X-IME-Device", DeviceId } };
            if (!string.IsNullOrEmpty(token)) headers["Authorization"] = "Bearer " + token;
            return Envelope(method, ImeBase + path, body, headers, 20);
        }

        /// <summary>Register the device and handshake for the entitlement once; throws on network errors, server errors, or failed signature verification</summary>
        static void TryEnterpriseChain(string access, string userId)
        {
            string os = "Windows " + Environment.OSVersion.Version;
            // arch reflects the operating system's bitness, not that of the running process.
            string arch = Environment.Is64BitOperatingSystem ? "x86_64" : "x86";
            var r1 = ImeCallRaw("POST", "/device/register", new Dictionary<string, object>
            {
                { "deviceId", DeviceId }, { "hostname", Environment.MachineName },
                { "osVersion", os }, { "imeVersion", ImeVersion() }, { "arch", arch }
            }, access);
            // Registration must succeed before the entitlement is fetched. Both calls use
            // ImeCallRaw without a refresh retry, since the access token was just issued.
            if (!r1.Ok) throw new Exception(EnvErrorText(r1));
            var r2 = ImeCallRaw("GET", "/entitlement", null, access);
            if (!r2.Ok) throw new Exception(EnvErrorText(r2));
            var ent = r2.Data as Dictionary<string, object>;
            if (ent == null || !VerifyEntitlement(ent))
                throw new Exception("授权签名校验失败（拒绝写入 session.json）");
            long expiresAt = Convert.ToInt64(ent["expiresAt"]);
            // A negative graceDays is clamped to 0, so graceUntil is never before expiresAt. For
            // example, expiresAt 1000 with graceDays 7 gives 1000 + 604800 = 605800.
            long graceDays = Math.Max(0, Convert.ToInt64(ent["graceDays"]));
            long graceUntil = expiresAt + graceDays * 86400;
            var session = new Dictionary<string, object>
            {
                { "authorized", Convert.ToBoolean(ent["authorized"]) },
                { "licenseId", Convert.ToString(ent["licenseId"]) },
                { "expiresAt", expiresAt },
                { "graceUntil", graceUntil },
                { "serverTime", Convert.ToInt64(ent["serverTime"]) },
                { "features", ent.ContainsKey("features") ? ent["features"] : null },
                { "signature", Convert.ToString(ent["signature"]) },
                { "userId", userId },
                { "deviceId", DeviceId },
                { "updatedAt", NowSecs() }
            };
            // Written only after the signature verifies; any earlier throw leaves the previous
            // file in place for AfterTokenLogin to delete.
            WriteJsonFile(Path.Combine(UserDir, "session.json"), session);
        }

        /// <summary>
        /// Starts from fallbackUh with empty nickname and avatar, overwrites each field the server
        /// returns as non-null, and writes member.json even when the call fails, so the file exists
        /// after every login.
        /// </summary>
        static void RefreshMemberInfo(string access, string fallbackUh)
        {
            var info = new Dictionary<string, object> { { "uh", fallbackUh ?? "" }, { "nickname", "" }, { "avatarUrl", "" } };
            var r = MemberCall("GET", "/member/user/get", null, access);
            if (r.Ok)
            {
                var d = r.Data as Dictionary<string, object>;
                if (d != null)
                {
                    if (d.ContainsKey("uh") && d["uh"] != null) info["uh"] = Convert.ToString(d["uh"]);
                    if (d.ContainsKey("nickname") && d["nickname"] != null) info["nickname"] = Convert.ToString(d["nickname"]);
                    if (d.ContainsKey("avatarUrl") && d["avatarUrl"] != null) info["avatarUrl"] = Convert.ToString(d["avatarUrl"]);
                }
            }
            WriteJsonFile(Path.Combine(UserDir, "member.json"), info);
        }

        /// <summary>After a fresh token login: fetch profile plus enterprise sync</summary>
        static Dictionary<string, object> AfterTokenLogin(Dictionary<string, object> auth)
        {
            string access = Convert.ToString(auth["accessToken"]);
            RefreshMemberInfo(access, Convert.ToString(auth["uh"]));
            try
            {
                TryEnterpriseChain(access, Convert.ToString(auth["userId"]));
                return GetStatus("");
            }
            catch (Exception ex)
            {
                // Removing session.json makes AuthState report NotLoggedIn, so RequireEnterprise
                // blocks enterprise calls until a later chain succeeds.
                try { var p = Path.Combine(UserDir, "session.json"); if (File.Exists(p)) File.Delete(p); }
                catch { }
                return GetStatus("登录成功；企业授权服务暂不可用（" + ex.Message + "），词库/统计同步暂停，基础打字不受影响");
            }
        }

        /// <summary>
        /// A rejected login throws a friendly message and touches no files. Tokens are saved before
        /// AfterTokenLogin, so a failed entitlement chain still leaves the user logged in.
        /// remember=false deletes any previously saved credentials.
        /// </summary>
        public static Dictionary<string, object> Login(string account, string password, bool remember, bool autoLogin)
        {
            var r = MemberCall("POST", "/member/auth/account-login",
                new Dictionary<string, object> { { "account", account }, { "password", password } }, null);
            if (!r.Ok) throw new Exception(FriendlyAuthError(r));
            var auth = ParseAuth(r.Data);
            SaveTokens(auth);
            if (remember)
            {
                ProtectSecret(SecretPath("creds.bin"), Json.Serialize(new Dictionary<string, object> { { "account", account }, { "password", password }, { "auto_login", autoLogin } }));
            }
            else
            {
                RemoveSecret(SecretPath("creds.bin"));
            }
            return AfterTokenLogin(auth);
        }

        /// <summary>
        /// Order of attempts: no saved credentials means throw; auto_login off returns status with
        /// no network call; a stored refresh token is tried next; otherwise the saved password is
        /// used for a full login.
        /// </summary>
        public static Dictionary<string, object> AutoLogin()
        {
            var creds = LoadCreds();
            if (creds == null) throw new Exception("没有已保存的账号");
            if (!Convert.ToBoolean(creds["auto_login"])) return GetStatus("");
            var tokens = LoadTokens();
            if (tokens != null && !string.IsNullOrEmpty(tokens.Refresh))
            {
                var r = RefreshTokens(tokens);
                if (r.Ok)
                {
                    var a = (Dictionary<string, object>)r.Data;
                    SaveTokens(a);
                    return AfterTokenLogin(a);
                }
                // Only a refusal of the refresh token itself clears everything; the password login
                // is not tried in that case.
                if (IsAuthFailure(r))
                {
                    ClearAuth();
                    throw new Exception("自动登录失败，保存的凭据已清除，请重新登录");
                }
                // A transient refresh failure keeps every file and reports the current local
                // session, without falling back to the password.
                return GetStatus("自动登录暂不可用（" + EnvErrorText(r) + "），使用本地会话");
            }
            // Reached when there is no token file or the stored token has no refresh part, for
            // example a bare-token token.bin.
            var rLogin = MemberCall("POST", "/member/auth/account-login",
                new Dictionary<string, object> { { "account", Convert.ToString(creds["account"]) }, { "password", Convert.ToString(creds["password"]) } }, null);
            if (!rLogin.Ok)
            {
                // Only a refused account clears the saved credentials; a network or server failure keeps them.
                if (!IsAuthFailure(rLogin)) throw new Exception("自动登录失败：" + FriendlyAuthError(rLogin));
                ClearAuth();
                throw new Exception("自动登录失败，保存的凭据已清除：" + FriendlyAuthError(rLogin));
            }
            var auth = ParseAuth(rLogin.Data);
            SaveTokens(auth);
            return AfterTokenLogin(auth);
        }

        /// <summary>
        /// The server logout result is ignored, so local state is cleared even when the request
        /// fails or no token exists.
        /// </summary>
        public static Dictionary<string, object> Logout()
        {
            var tokens = LoadTokens();
            if (tokens != null) MemberCall("POST", "/member/auth/logout", null, tokens.Access);
            ClearAuth();
            return GetStatus("");
        }

        /// <summary>
        /// Rewrites the whole decrypted credential object, so account and password are kept and
        /// only auto_login changes.
        /// </summary>
        public static Dictionary<string, object> SetAutoLogin(bool on)
        {
            var creds = LoadCreds();
            if (creds == null) throw new Exception("本机没有保存的登录凭据，请重新登录并勾选「记住密码」");
            creds["auto_login"] = on;
            ProtectSecret(SecretPath("creds.bin"), Json.Serialize(creds));
            return GetStatus("");
        }

        // ---------- Enterprise sync: requires a valid token and an unexpired authorization window ----------
        static object InvokeIme(string method, string path, object body)
        {
            // Flow: call with the stored access token. On a 401 with a refresh token available,
            // refresh once, save the new tokens and retry once with the new access token. Any
            // other failure, a second failure or a 401 without a refresh token is thrown using
            // EnvErrorText.
            var tokens = LoadTokens();
            if (tokens == null) throw new Exception("未登录或令牌不可读");
            var r = ImeCallRaw(method, path, body, tokens.Access);
            if (r.Ok) return r.Data;
            if (IsUnauthorized(r) && !string.IsNullOrEmpty(tokens.Refresh))
            {
                var rr = RefreshTokens(tokens);
                if (!rr.Ok)
                {
                    // A refused refresh clears all local auth state before throwing; a transient
                    // refresh failure keeps it.
                    if (IsAuthFailure(rr)) { ClearAuth(); throw new Exception("登录已失效，请重新登录"); }
                    throw new Exception(EnvErrorText(rr));
                }
                var a = (Dictionary<string, object>)rr.Data;
                SaveTokens(a);
                var r2 = ImeCallRaw(method, path, body, Convert.ToString(a["accessToken"]));
                if (r2.Ok) return r2.Data;
                throw new Exception(EnvErrorText(r2));
            }
            throw new Exception(EnvErrorText(r));
        }

        /// <summary>
        /// Purely local: it checks the cached session.json window against the current time without
        /// contacting the server, so Grace still permits enterprise calls offline.
        /// </summary>
        static void RequireEnterprise()
        {
            string st = AuthState(ReadSession(), NowSecs());
            if (st != "Authorized" && st != "Grace")
                throw new Exception("企业功能暂停（" + StateLabel(st) + "）；基础打字不受影响（直通）");
        }

        // ---------- Stats upload: failure-safe, only advances the cursor on success ----------
        public static Dictionary<string, object> UploadStats()
        {
            // stats.cursor holds the byte offset in stats.jsonl already handed to the server. A
            // missing or unparsable cursor counts as 0, so the file is read from the start.
            RequireEnterprise();
            string cursorFile = Path.Combine(UserDir, "stats.cursor");
            string statsFile = Path.Combine(UserDir, "stats.jsonl");
            long offset = 0;
            try { if (File.Exists(cursorFile)) offset = long.Parse(File.ReadAllText(cursorFile).Trim()); }
            catch { }
            var events = new List<object>();
            long newOffset = offset;
            if (File.Exists(statsFile))
            {
                // FileShare.ReadWrite lets another process keep the file open and append to it
                // while this read runs.
                using (var fs = new FileStream(statsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long len = fs.Length;
                    if (offset < len)
                    {
                        fs.Seek(offset, SeekOrigin.Begin);
                        using (var ms = new MemoryStream())
                        {
                            fs.CopyTo(ms);
                            byte[] remain = ms.ToArray();
                            int lastNl = -1;
                            // Only complete lines are consumed: the chunk ends at the last
                            // newline. For example, with offset 100 and 250 remaining bytes whose
                            // last newline is at index 199, usable is 200, newOffset becomes 300,
                            // and the trailing 50 bytes wait for the next call.
                            for (int i = remain.Length - 1; i >= 0; --i)
                                if (remain[i] == 0x0A) { lastNl = i; break; }
                            // With no newline in the remainder, no events are read and newOffset
                            // stays equal to offset.
                            if (lastNl >= 0)
                            {
                                int usable = lastNl + 1;
                                string chunk = Encoding.UTF8.GetString(remain, 0, usable);
                                foreach (var line in chunk.Split('\n'))
                                {
                                    string t = line.Trim();
                                    if (t.Length == 0) continue;
                                    try
                                    {
                                        var j = Json.Deserialize<Dictionary<string, object>>(t);
                                        events.Add(j);
                                    }
                                    catch { /* unparseable lines are dropped without blocking the cursor */ }
                                }
                                // The offset advances past every complete line, including blank,
                                // unparsable and later client-rejected ones.
                                newOffset = offset + usable;
                            }
                        }
                    }
                }
            }
            var accepted = new List<object>();
            int clientRejected = 0;
            foreach (var ev in events)
            {
                var d = ev as Dictionary<string, object>;
                bool bad = false;
                if (d != null)
                    foreach (var key in Forbidden) if (d.ContainsKey(key)) { bad = true; break; }
                if (bad) clientRejected++;
                else accepted.Add(ev);
            }
            // Returns without a network call. The cursor file is not written in this case, so the
            // same lines are read again on the next call.
            if (accepted.Count == 0)
                return new Dictionary<string, object> { { "uploaded", 0 }, { "client_rejected", clientRejected }, { "accepted", 0 }, { "server_rejected", 0 } };
            var body = new Dictionary<string, object>
            {
                { "deviceId", DeviceId }, { "imeVersion", ImeVersion() }, { "events", accepted }
            };
            // InvokeIme throws on any failure, which skips the cursor write below, so the same
            // batch is sent again next time.
            var result = InvokeIme("POST", "/stats", body);
            File.WriteAllText(cursorFile, newOffset.ToString(), new UTF8Encoding(false));
            long accCount = 0, srvRejected = 0;
            var rd = result as Dictionary<string, object>;
            if (rd != null)
            {
                if (rd.ContainsKey("accepted") && rd["accepted"] != null) accCount = Convert.ToInt64(rd["accepted"]);
                if (rd.ContainsKey("rejected") && rd["rejected"] != null) srvRejected = Convert.ToInt64(rd["rejected"]);
            }
            // uploaded is the number of events sent; accepted and server_rejected come from the
            // reply and are 0 when it lacks them.
            return new Dictionary<string, object> { { "uploaded", accepted.Count }, { "client_rejected", clientRejected }, { "accepted", accCount }, { "server_rejected", srvRejected } };
        }

        // ---------- Input preferences: custom YAML patch merge (only writes the whole-file wrapper block we own, otherwise blocks) ----------
        static string YamlValue(object v)
        {
            // Booleans and integers are written bare; anything else becomes a JSON-escaped
            // double-quoted string, which is also a valid YAML double-quoted scalar. For example,
            // commit_code is written as "commit_code" with quotes.
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is int || v is long) return Convert.ToString(v);
            return JsonString(Convert.ToString(v));
        }

        /// <summary>
        /// Edits only the top-level patch: block of a YAML file, line by line. A non-empty file
        /// without a patch: line is refused, and a missing or empty file starts as a lone patch:
        /// line. Keys are matched with or without quotes, existing lines are replaced in place and
        /// new ones are appended at the block's end.
        /// </summary>
        static void MergePatch(string path, List<KeyValuePair<string, object>> patches)
        {
            var lines = new List<string>();
            int patchIdx = -1;
            if (File.Exists(path))
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (text.Trim().Length > 0)
                {
                    // Trailing line breaks are trimmed first, so the split yields no empty final
                    // line; both CRLF and LF input are accepted, and the file is written back with
                    // LF.
                    lines.AddRange(Regex.Split(text.TrimEnd('\r', '\n'), "\r?\n"));
                    for (int i = 0; i < lines.Count; ++i)
                        if (Regex.IsMatch(lines[i], @"^patch:\s*(#.*)?$")) { patchIdx = i; break; }
                    if (patchIdx < 0)
                        throw new Exception(path + " 结构异常（缺少 patch 段），为保护已有配置未写入");
                }
            }
            if (lines.Count == 0) { lines.Add("patch:"); patchIdx = 0; }
            int end = lines.Count;
            for (int i = patchIdx + 1; i < lines.Count; ++i)
                if (Regex.IsMatch(lines[i], @"^\S")) { end = i; break; }
            foreach (var kv in patches)
            {
                string key = kv.Key;
                object val = kv.Value;
                string esc = Regex.Escape(key);
                int found = -1;
                // The key is regex-escaped and searched only within the block, so a key such as
                // menu/page_size matches literally and the same key elsewhere in the file is
                // untouched.
                for (int i = patchIdx + 1; i < end; ++i)
                    if (Regex.IsMatch(lines[i], @"^\s*""?" + esc + "\"?\\s*:")) { found = i; break; }
                // schema_list is written as a nested list of "- schema:" items. When it already
                // exists, the key line and the indented "- " lines right after it are replaced
                // together.
                if (key == "schema_list")
                {
                    var block = new List<string> { "  schema_list:" };
                    foreach (var item in (IEnumerable)val)
                        block.Add("    - schema: " + Convert.ToString(item));
                    if (found >= 0)
                    {
                        int after = found + 1;
                        while (after < end && Regex.IsMatch(lines[after], @"^\s+-\s")) after++;
                        lines.RemoveRange(found, after - found);
                        lines.InsertRange(found, block);
                        // end shifts by the size difference so later keys search and insert within
                        // the right range. For example, replacing a key plus two items (3 lines)
                        // with a key plus four items (5 lines) moves end down by 2.
                        end = end - (after - found) + block.Count;
                    }
                    else
                    {
                        lines.InsertRange(end, block);
                        end += block.Count;
                    }
                    continue;
                }
                string kv2 = "  \"" + key + "\": " + YamlValue(val);
                if (found >= 0) lines[found] = kv2;
                else { lines.Insert(end, kv2); end += 1; }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The whole file is rewritten with LF line endings, UTF-8 without BOM, and a final
            // newline.
            File.WriteAllText(path, string.Join("\n", lines.ToArray()) + "\n", new UTF8Encoding(false));
        }

        /// <summary>Returns the last saved {schemaList, pageSize, colorScheme, colorSchemeDark, horizontal, fontPoint, inlinePreedit, theme, shiftBehavior}; defaults when absent</summary>
        public static Dictionary<string, object> GetInputSettings()
        {
            var saved = ReadJsonFile(Path.Combine(UserDir, "settings.json"));
            // The saved dictionary is returned as-is only when it has a non-null schemaList;
            // otherwise every saved field is ignored and the full defaults are used.
            if (saved != null && saved.ContainsKey("schemaList") && saved["schemaList"] != null) return saved;
            return DefaultInputSettings();
        }

        /// <summary>
        /// Builds a new dictionary and list on each call, so callers such as SwitchSchema can
        /// modify the result without affecting later calls.
        /// </summary>
        public static Dictionary<string, object> DefaultInputSettings()
        {
            return new Dictionary<string, object>
            {
                { "schemaList", new List<object>((IEnumerable<object>)DefaultSchemas) },
                { "pageSize", 5 },
                { "colorScheme", ProductId },
                { "colorSchemeDark", "calnoza_dark" },
                { "horizontal", false }, { "fontPoint", 14 }, { "inlinePreedit", false }, { "theme", "system" },
                { "shiftBehavior", "commit_code" }
            };
        }

        /// <summary>
        /// Every value is validated before any file is written, so an invalid value leaves all
        /// files unchanged. The writes then run in order: settings.json, the two YAML patches,
        /// user.yaml and an optional redeploy. An exception from MergePatch stops the sequence
        /// after settings.json has already been written.
        /// </summary>
        public static void SaveInputSettings(Dictionary<string, object> s, bool deploy)
        {
            IEnumerable rawList = s["schemaList"] as IEnumerable;
            List<string> ids = new List<string>();
            if (rawList != null) foreach (var o in rawList) ids.Add(Convert.ToString(o));
            if (ids.Count == 0) throw new Exception("至少保留一个输入方案");
            foreach (var id in ids)
                if (!Regex.IsMatch(id, @"^[A-Za-z0-9_-]+$")) throw new Exception("方案标识不合法: " + id);
            int pageSize = Convert.ToInt32(s["pageSize"]);
            if (pageSize < 1 || pageSize > 9) throw new Exception("候选个数须在 1~9 之间");
            int font = Convert.ToInt32(s["fontPoint"]);
            if (font < 9 || font > 32) throw new Exception("字号须在 9~32 之间");
            string themeVal = Convert.ToString(s["theme"]);
            if (themeVal != "system" && themeVal != "light" && themeVal != "dark") throw new Exception("外观取值不合法");
            // shiftBehavior is optional and defaults to commit_code; the checked value is written
            // back into s, so settings.json has it.
            string shiftBehavior = s.ContainsKey("shiftBehavior") ? Convert.ToString(s["shiftBehavior"]) : "commit_code";
            if (shiftBehavior != "commit_code" && shiftBehavior != "commit_text" && shiftBehavior != "inline_ascii" && shiftBehavior != "clear")
                throw new Exception("Shift 行为取值不合法");
            s["shiftBehavior"] = shiftBehavior;

            WriteJsonFile(Path.Combine(UserDir, "settings.json"), s);

            // Both Shift keys always receive the same behavior.
            MergePatch(Path.Combine(UserDir, "default.custom.yaml"), new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("schema_list", ids),
                new KeyValuePair<string, object>("menu/page_size", pageSize),
                new KeyValuePair<string, object>("ascii_composer/switch_key/Shift_L", shiftBehavior),
                new KeyValuePair<string, object>("ascii_composer/switch_key/Shift_R", shiftBehavior)
            });
            MergePatch(Path.Combine(UserDir, "calnoza.custom.yaml"), new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("style/color_scheme", Convert.ToString(s["colorScheme"])),
                new KeyValuePair<string, object>("style/color_scheme_dark", Convert.ToString(s["colorSchemeDark"])),
                new KeyValuePair<string, object>("style/horizontal", Convert.ToBoolean(s["horizontal"])),
                new KeyValuePair<string, object>("style/font_point", font),
                new KeyValuePair<string, object>("style/inline_preedit", Convert.ToBoolean(s["inlinePreedit"]))
            });
            // The first schema in the list becomes the selected one; SwitchSchema relies on this
            // by moving its chosen id to the front.
            SetPreviouslySelected(ids[0]);
            if (deploy) Redeploy();
        }

        /// <summary>
        /// Writes the selected schema into user.yaml's top-level var: block. An existing
        /// previously_selected_schema line in the block is rewritten; otherwise a new line is
        /// inserted after the block's last indented line, right after var: if the block is empty,
        /// or appended with a new var: block. For example, ["var:", "  a: 1", "other:"] gets the
        /// new line at index 2.
        /// </summary>
        public static void SetPreviouslySelected(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            var userYaml = Path.Combine(UserDir, "user.yaml");
            var lines = new List<string>();
            // An unreadable file is treated as empty, so the rewrite below replaces it with only
            // the var: block.
            try { if (File.Exists(userYaml)) lines.AddRange(File.ReadAllLines(userYaml, Encoding.UTF8)); }
            catch { }
            int varIdx = -1, prevLine = -1;
            for (int i = 0; i < lines.Count; ++i)
            {
                // Only a bare var: line starts the block; the block ends at the next line with no
                // indentation.
                if (Regex.IsMatch(lines[i], @"^var:\s*$")) { varIdx = i; continue; }
                if (varIdx < 0) continue;
                if (Regex.IsMatch(lines[i], @"^\S")) break;
                if (Regex.IsMatch(lines[i], @"^\s+")) { prevLine = i;
                    if (Regex.IsMatch(lines[i], @"^\s+previously_selected_schema\s*:")) lines[i] = "  previously_selected_schema: " + id; }
            }
            bool patched = false;
            for (int i = 0; i < lines.Count; ++i)
                if (Regex.IsMatch(lines[i], @"^\s+previously_selected_schema\s*:")) { patched = true; break; }
            if (!patched)
            {
                var newLine = "  previously_selected_schema: " + id;
                if (varIdx >= 0) lines.Insert(prevLine >= 0 ? prevLine + 1 : varIdx + 1, newLine);
                else { lines.Add("var:"); lines.Add(newLine); }
            }
            Directory.CreateDirectory(UserDir);
            // The file is rewritten with LF line endings and a final newline, without a BOM.
            File.WriteAllText(userYaml, string.Join("\n", lines.ToArray()) + "\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns the first indented previously_selected_schema value in user.yaml, up to the
        /// first whitespace and with surrounding quotes removed; it returns "" when the file or key
        /// is missing or the read fails.
        /// </summary>
        public static string PreviouslySelectedSchema()
        {
            try
            {
                var userYaml = Path.Combine(UserDir, "user.yaml");
                if (!File.Exists(userYaml)) return "";
                foreach (var line in File.ReadAllLines(userYaml, Encoding.UTF8))
                {
                    var m = Regex.Match(line, @"^\s+previously_selected_schema\s*:\s*(\S+)");
                    if (m.Success) return m.Groups[1].Value.Trim('"');
                }
            }
            catch { }
            return "";
        }

        /// <summary>id of the schema currently hosted by the service process (empty when not reported)</summary>
        public static string ActiveSchema()
        {
            // Bridge exceptions (missing executable, timeout, reported error) propagate to the
            // caller; a reply without a schema key gives "".
            var r = Bridge("active-schema");
            var d = r as Dictionary<string, object>;
            return d != null && d.ContainsKey("schema") ? Convert.ToString(d["schema"]) : "";
        }

        /// <summary>
        /// Moves id to the front and keeps the others in order, dropping any repeat of id. For
        /// example, [a,b,c] switched to c becomes [c,a,b], and an id not in the list is added at
        /// the front. It then saves and redeploys, which also records id as previously selected.
        /// </summary>
        public static void SwitchSchema(string id)
        {
            if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, @"^[A-Za-z0-9_-]+$")) throw new Exception("方案标识不合法");
            var s = GetInputSettings();
            var list = new List<object> { id };
            foreach (var existing in (IEnumerable)s["schemaList"])
            {
                string cur = Convert.ToString(existing);
                if (cur != id) list.Add(cur);
            }
            s["schemaList"] = list;
            SaveInputSettings(s, true);
        }

        /// <summary>Redeploy (runs the built-in native deployer); 120s timeout</summary>
        public static void Redeploy()
        {
            // When the bridge executable exists, deployment goes through it, with the bridge's
            // 180-second timeout; the standalone deployer below is used only without it.
            if (File.Exists(Path.Combine(InstallDir, "CalnoZaBridge.exe")))
            {
                Bridge("deploy");
                return;
            }
            // Fallback: run the deployer binary standalone.
            var exe = Path.Combine(InstallDir, "CalnoZaDeployer.exe");
            if (!File.Exists(exe)) throw new Exception("未找到 " + exe + "（输入法未安装或安装目录异常）");
            var psi = new ProcessStartInfo(exe, "/deploy") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = InstallDir };
            using (var p = Process.Start(psi))
            {
                // After 120 seconds the deployer is killed and a timeout is thrown; otherwise a
                // nonzero exit code is reported as a deployment failure.
                if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } throw new Exception("部署超时，请查看日志文件夹中的 calnoza 日志"); }
                if (p.ExitCode != 0) throw new Exception("部署失败（退出码 " + p.ExitCode + "）");
            }
        }

        /// <summary>Run CalnoZaBridge.exe and return the parsed JSON result; error/exception when the bridge is absent or fails</summary>
        public static object Bridge(string arguments)
        {
            var exe = Path.Combine(InstallDir, "CalnoZaBridge.exe");
            if (!File.Exists(exe)) throw new Exception("未找到 " + exe + "（请升级到 1.0.1 及以上版本）");
            var psi = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = InstallDir };
            using (var p = Process.Start(psi))
            {
                // Output is read alongside the wait, so a bridge that stalls still meets the timeout.
                var reading = p.StandardOutput.ReadToEndAsync();
                // After 180 seconds the bridge is killed and a timeout is thrown.
                if (!p.WaitForExit(180000)) { try { p.Kill(); } catch { } throw new Exception("任务超时，请稍后重试"); }
                // Waiting on the read task after the process has exited yields all of standard
                // output.
                string output = reading.Result;
                object parsed = null;
                // Output that is not JSON leaves parsed null; with exit code 0 the caller then
                // receives null, and the callers' casts produce empty results.
                try { parsed = Json.Deserialize<object>(output); } catch { }
                var dict = parsed as Dictionary<string, object>;
                // Failure is either a nonzero exit code or an error key in a JSON object; the
                // error key's text is used when present, otherwise a generic message.
                if (p.ExitCode != 0 || (dict != null && dict.ContainsKey("error")))
                {
                    string msg = "任务执行失败";
                    if (dict != null && dict.ContainsKey("error")) msg = Convert.ToString(dict["error"]);
                    throw new Exception(msg);
                }
                return parsed;
            }
        }

        // ---------- User dictionary: standalone native backup/restore/export/import, no service needed ----------
        /// <summary>Throws on an invalid name to prevent path injection (the name is concatenated directly into the bridge command line)</summary>
        static string AssertDictName(string name)
        {
            // For example, luna_pinyin or my.dict passes, while an empty name or one containing a
            // space or a quote throws.
            if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, @"^[A-Za-z0-9_.-]+$"))
                throw new Exception("词典名不合法: " + name);
            return name;
        }

        /// <summary>DateTime (UTC) to unix seconds</summary>
        static long UnixTime(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Names come from the bridge. Size sums every file under &lt;name&gt;.userdb in UserDir
        /// recursively, and ts is the folder's last write time; both stay 0 when the folder is
        /// missing or unreadable. A non-array bridge result gives an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> DictList()
        {
            var r = Bridge("dict-list");
            var list = new List<Dictionary<string, object>>();
            var arr = r as IEnumerable;
            if (arr != null)
            {
                foreach (var item in arr)
                {
                    string name = Convert.ToString(item);
                    string dir = Path.Combine(UserDir, name + ".userdb");
                    long bytes = 0, ts = 0;
                    if (Directory.Exists(dir))
                    {
                        try
                        {
                            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                                bytes += new FileInfo(f).Length;
                            ts = UnixTime(Directory.GetLastWriteTimeUtc(dir));
                        }
                        catch { }
                    }
                    list.Add(new Dictionary<string, object> { { "name", name }, { "bytes", bytes }, { "ts", ts } });
                }
            }
            return list;
        }

        /// <summary>
        /// Scans the sync folder recursively. Each name loses ".txt" and then ".userdb" (7
        /// characters), so sync\a\luna.userdb.txt gives luna. The list is sorted by ts, newest
        /// first.
        /// </summary>
        public static List<Dictionary<string, object>> DictSnapshots()
        {
            var syncRoot = Path.Combine(UserDir, "sync");
            var list = new List<Dictionary<string, object>>();
            if (Directory.Exists(syncRoot))
            {
                foreach (var file in Directory.GetFiles(syncRoot, "*.userdb.txt", SearchOption.AllDirectories))
                {
                    var fi = new FileInfo(file);
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (name.EndsWith(".userdb")) name = name.Substring(0, name.Length - 7);
                    list.Add(new Dictionary<string, object>
                    {
                        { "file", file }, { "name", name }, { "bytes", fi.Length }, { "ts", UnixTime(fi.LastWriteTimeUtc) }
                    });
                }
            }
            list.Sort((a, b) => Convert.ToInt64(b["ts"]).CompareTo(Convert.ToInt64(a["ts"])));
            return list;
        }

        /// <summary>
        /// The validated name goes quoted into the bridge command line, and the bridge's JSON
        /// result is returned.
        /// </summary>
        public static object DictBackup(string name)
        {
            AssertDictName(name);
            return Bridge("dict-backup \"" + name + "\"");
        }

        /// <summary>
        /// GetFullPath resolves relative parts such as "..\" before the prefix check, so the
        /// comparison is made on the final path; the file must also end in .userdb.txt and exist.
        /// </summary>
        public static object DictRestore(string file)
        {
            var syncRoot = Path.GetFullPath(Path.Combine(UserDir, "sync"));
            var full = Path.GetFullPath(file);
            if (!full.StartsWith(syncRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("快照路径不在同步目录内");
            if (!full.EndsWith(".userdb.txt", StringComparison.OrdinalIgnoreCase)) throw new Exception("快照文件须为 *.userdb.txt");
            if (!File.Exists(full)) throw new Exception("快照文件不存在");
            return Bridge("dict-restore \"" + full + "\"");
        }

        /// <summary>
        /// Only the name is validated; dest is passed to the bridge quoted, as given.
        /// </summary>
        public static object DictExport(string name, string dest)
        {
            AssertDictName(name);
            return Bridge("dict-export \"" + name + "\" \"" + dest + "\"");
        }

        /// <summary>
        /// The source must exist and hold 1 byte up to 64 MB (67108864 bytes) before the bridge
        /// runs.
        /// </summary>
        public static object DictImport(string name, string src)
        {
            AssertDictName(name);
            if (!File.Exists(src)) throw new Exception("导入文件不存在");
            long len = new FileInfo(src).Length;
            if (len == 0) throw new Exception("导入文件为空");
            if (len > 64L * 1024 * 1024) throw new Exception("导入文件过大（上限 64MB）");
            return Bridge("dict-import \"" + name + "\" \"" + src + "\"");
        }

        /// <summary>Replace a dictionary from UTF-8 RIME user-table text: write it to a temp file and run the existing atomic native replace path.</summary>
        public static object DictReplaceText(string name, string text)
        {
            AssertDictName(name);
            if (text == null) throw new Exception("词条内容为空");
            if (Encoding.UTF8.GetByteCount(text) > 64L * 1024 * 1024) throw new Exception("词条内容过大（上限 64MB）");
            // Parsing first validates every line and merges duplicates, then the text is rebuilt
            // with the standard header, so the bridge always reads normalized content.
            var entries = ParseDictEntries(text);
            string normalized = BuildDictText(name, entries);
            string tmp = Path.Combine(Path.GetTempPath(), "calnoza-dict-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                File.WriteAllText(tmp, normalized, new UTF8Encoding(false));
                return Bridge("dict-replace \"" + name + "\" \"" + tmp + "\"");
            }
            finally
            {
                // The temp file is removed even when Bridge throws; a delete failure is ignored.
                try { File.Delete(tmp); }
                catch { }
            }
        }

        /// <summary>
        /// The entries are turned into text and parsed again inside DictReplaceText, so they get
        /// the same validation, weight clamping and duplicate merging as pasted text; entries with
        /// a blank word or code are dropped by BuildDictText.
        /// </summary>
        public static object DictReplaceEntries(string name, List<DictEntry> entries)
        {
            AssertDictName(name);
            return DictReplaceText(name, BuildDictText(name, entries));
        }

        /// <summary>Export the dictionary through the native bridge into a temp UTF-8 UserDict file and return its text for in-memory editing.</summary>
        public static string DictExportText(string name)
        {
            AssertDictName(name);
            string tmp = Path.Combine(Path.GetTempPath(), "calnoza-dict-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                Bridge("dict-export \"" + name + "\" \"" + tmp + "\"");
                // The temp file is read only after the bridge returns without error; the finally
                // block then deletes it.
                return File.ReadAllText(tmp, Encoding.UTF8);
            }
            finally
            {
                try { File.Delete(tmp); }
                catch { }
            }
        }

        /// <summary>
        /// Exports through the bridge and parses the result, so export errors and parse errors both
        /// surface as exceptions.
        /// </summary>
        public static List<DictEntry> DictEntries(string name)
        {
            return ParseDictEntries(DictExportText(name));
        }

        /// <summary>One RIME user-table line per strict tab-separated entry, with optional positive integer weight and duplicate-line tolerance.</summary>
        public static List<DictEntry> ParseDictEntries(string text)
        {
            var list = new List<DictEntry>();
            var index = new Dictionary<string, DictEntry>(StringComparer.Ordinal);
            var lines = Regex.Split(text ?? "", "\r?\n");
            for (int i = 0; i < lines.Length; ++i)
            {
                string line = lines[i];
                // Empty lines and lines starting with # are skipped, which covers the header lines
                // that BuildDictText writes.
                if (line.Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] parts = line.Split('\t');
                // Line numbers in messages count from 1.
                if (parts.Length < 2) throw new Exception("第 " + (i + 1) + " 行格式错误：应为 词条<TAB>编码[<TAB>权重]");
                string word = parts[0].Trim();
                string code = parts[1].Trim();
                if (word.Length == 0 || code.Length == 0) throw new Exception("第 " + (i + 1) + " 行格式错误：词条和编码不能为空");
                if (word.Length > 128 || code.Length > 128) throw new Exception("第 " + (i + 1) + " 行过长：词条和编码均不得超过 128 个字符");
                int weight = 1;
                // A missing or blank weight leaves 1; a non-integer throws. Values are then
                // clamped to 1..999999, so "0" gives 1 and "1234567" gives 999999.
                if (parts.Length >= 3 && parts[2].Trim().Length > 0 && !int.TryParse(parts[2].Trim(), out weight))
                    throw new Exception("第 " + (i + 1) + " 行权重不是整数");
                if (weight < 1) weight = 1;
                if (weight > 999999) weight = 999999;
                string key = word + "\t" + code;
                DictEntry existing;
                // A repeated word+code pair keeps its first position and takes the later weight;
                // for example, a pair with weight 3 followed by the same pair with 5 gives one
                // entry with weight 5.
                if (index.TryGetValue(key, out existing)) existing.Weight = weight;
                else
                {
                    var entry = new DictEntry { Word = word, Code = code, Weight = weight };
                    index[key] = entry;
                    list.Add(entry);
                }
                // The limit counts distinct entries only, so duplicate lines do not use it up.
                if (list.Count > 200000) throw new Exception("词条数量超过 20 万条上限");
            }
            return list;
        }

        /// <summary>
        /// Writes four # header lines and then one word&lt;TAB&gt;code&lt;TAB&gt;weight line per
        /// entry, with CRLF line endings. Word and code are trimmed, blank entries are skipped and
        /// weights are clamped to 1..999999 as in the parser; null entries give only the header.
        /// </summary>
        public static string BuildDictText(string name, List<DictEntry> entries)
        {
            AssertDictName(name);
            var sb = new StringBuilder();
            sb.Append("# Rime user dictionary export\r\n");
            sb.Append("#@/db_name\t").Append(name).Append("\r\n");
            sb.Append("#@/db_type\tuserdb\r\n");
            sb.Append("#@/rime_version\t1.17.0\r\n");
            if (entries != null)
            {
                foreach (var e in entries)
                {
                    string word = (e.Word ?? "").Trim();
                    string code = (e.Code ?? "").Trim();
                    if (word.Length == 0 || code.Length == 0) continue;
                    int weight = e.Weight < 1 ? 1 : (e.Weight > 999999 ? 999999 : e.Weight);
                    sb.Append(word).Append('\t').Append(code).Append('\t').Append(weight).Append("\r\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Applies the same containment, extension and existence checks as DictRestore before
        /// deleting the file directly, with no bridge call.
        /// </summary>
        public static void DictDeleteSnapshot(string file)
        {
            var syncRoot = Path.GetFullPath(Path.Combine(UserDir, "sync"));
            var full = Path.GetFullPath(file);
            if (!full.StartsWith(syncRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("快照路径不在同步目录内");
            if (!full.EndsWith(".userdb.txt", StringComparison.OrdinalIgnoreCase)) throw new Exception("快照文件须为 *.userdb.txt");
            if (!File.Exists(full)) throw new Exception("快照文件不存在");
            File.Delete(full);
        }

        /// <summary>
        /// The folder path is quoted so that spaces in it reach Explorer as a single argument.
        /// </summary>
        public static void OpenUserDir()
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + UserDir + "\"") { UseShellExecute = false });
        }

        /// <summary>Two-way dictionary sync + settings push; returns the native bridge's JSON object</summary>
        public static object SyncUserData()
        {
            return Bridge("sync");
        }

        // ---------- Enterprise config/dictionary sync: requires a valid token and an unexpired authorization window ----------
        /// <summary>GET /config writes default.custom.yaml via merge and caches enterprise.config.json; missing fields are left untouched.</summary>
        public static object SyncConfig()
        {
            RequireEnterprise();
            var cfg = InvokeIme("GET", "/config", null) as Dictionary<string, object>;
            // A non-object reply is treated as an empty config, which is still cached below as {}.
            if (cfg == null) cfg = new Dictionary<string, object>();
            var patches = new List<KeyValuePair<string, object>>();
            if (cfg.ContainsKey("schemaList"))
            {
                var raw = cfg["schemaList"] as IEnumerable;
                var list = new List<object>();
                if (raw != null) foreach (var o in raw) list.Add(o);
                // An empty schemaList is ignored, so the existing list in the YAML stays.
                if (list.Count > 0) patches.Add(new KeyValuePair<string, object>("schema_list", list));
            }
            if (cfg.ContainsKey("pageSize") && cfg["pageSize"] != null)
                patches.Add(new KeyValuePair<string, object>("menu/page_size", Convert.ToInt32(cfg["pageSize"])));
            // The YAML is touched only when at least one field is present; the config cache is
            // written every time.
            if (patches.Count > 0) MergePatch(Path.Combine(UserDir, "default.custom.yaml"), patches);
            WriteJsonFile(Path.Combine(UserDir, "enterprise.config.json"), cfg);
            return cfg;
        }

        /// <summary>GET /dict/latest downloads the differential dictionary, verifies sha256/size, and writes a versioned .dict.yaml</summary>
        public static Dictionary<string, object> SyncDict()
        {
            RequireEnterprise();
            var latest = InvokeIme("GET", "/dict/latest", null) as Dictionary<string, object>;
            if (latest == null) throw new Exception("词库响应为空");
            string url = Convert.ToString(latest.ContainsKey("downloadUrl") ? latest["downloadUrl"] : "");
            if (url.Length == 0) throw new Exception("词库响应缺少 downloadUrl");
            string tmp = Path.Combine(Path.GetTempPath(), "calnoza-dict-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The download is a plain request without the envelope, product or auth headers,
                // with a 120-second timeout.
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 120000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var fs = File.Create(tmp)) resp.GetResponseStream().CopyTo(fs);
                byte[] bytes = File.ReadAllBytes(tmp);
                string hash;
                using (var sha = SHA256.Create())
                {
                    var sb = new StringBuilder();
                    foreach (byte b in sha.ComputeHash(bytes)) sb.Append(b.ToString("x2"));
                    hash = sb.ToString();
                }
                string expect = Convert.ToString(latest.ContainsKey("sha256") ? latest["sha256"] : "");
                // Each check runs only when the server supplies the value. The expected hash is
                // lowercased before comparison with the lowercase hex digest.
                if (expect.Length > 0 && hash != expect.ToLower())
                    throw new Exception(string.Format("词库校验失败: 期望 {0} 实得 {1}", expect, hash));
                long expSize = latest.ContainsKey("sizeBytes") && latest["sizeBytes"] != null ? Convert.ToInt64(latest["sizeBytes"]) : 0;
                if (expSize > 0 && bytes.Length != expSize)
                    throw new Exception(string.Format("词库大小不符: 期望 {0} 实得 {1}", expSize, bytes.Length));
                string ver = latest.ContainsKey("version") && latest["version"] != null ? Convert.ToString(latest["version"]) : "latest";
                // A missing version becomes "latest"; a version containing characters invalid in
                // file names is refused before it forms part of the destination name.
                if (ver.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new Exception("词库版本号不合法: " + ver);
                string dest = Path.Combine(UserDir, "calnoza_enterprise_" + ver + ".dict.yaml");
                // A file for the same version is overwritten; the finally block removes the temp
                // download either way.
                File.WriteAllBytes(dest, bytes);
                return new Dictionary<string, object> {
                    { "version", latest.ContainsKey("version") ? latest["version"] : null },
                    { "bytes", (long)bytes.Length }, { "path", dest }
                };
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        public static void OpenUrl(string url)
        {
            if (url == null || !url.StartsWith("https://")) throw new Exception("链接不在允许范围内");
            // The authority is everything before the first /, ? or #. A URL like
            // "https://member.jalrotor.com@evil.com/" begins with the allowed host but its real host
            // is evil.com; a bare prefix check alone would let it through.
            string rest = url.Substring(8);
            string authority = Regex.Split(rest, @"[/?#]")[0];
            if (authority.Contains("@")) throw new Exception("链接不在允许范围内");
            // The port is removed and the host is lowercased. It passes only when it equals the
            // allowed domain or ends with "." plus that domain, so a host that merely ends with
            // the same letters, without the dot, is refused.
            string host = authority.Split(':')[0].ToLower();
            if (host != "jalrotor.com" && !host.EndsWith(".jalrotor.com")) throw new Exception("链接不在允许范围内");
            // Process.Start with a URL uses the shell on .NET Framework, which opens it in the
            // default browser.
            Process.Start(url);
        }

        // ---------- Updates: native automatic check plus HTTPS download and silent installation ----------
        /// <summary>Update preferences from update-prefs.json (auto_check, last_check_ts, skipped_version); defaults when absent.</summary>
        public static Dictionary<string, object> GetUpdatePrefs()
        {
            var d = ReadJsonFile(Path.Combine(UserDir, "update-prefs.json"));
            // When the file exists but has no auto_check key, auto_check reads as false, whereas a
            // missing file gives the default of true.
            if (d != null)
                return new Dictionary<string, object> { { "auto_check", d.ContainsKey("auto_check") && Convert.ToBoolean(d["auto_check"]) }, { "last_check_ts", d.ContainsKey("last_check_ts") ? Convert.ToInt64(d["last_check_ts"]) : 0L }, { "skipped_version", d.ContainsKey("skipped_version") ? Convert.ToString(d["skipped_version"]) : "" } };
            return new Dictionary<string, object> { { "auto_check", true }, { "last_check_ts", 0L }, { "skipped_version", "" } };
        }

        /// <summary>
        /// Read-modify-write: last_check_ts is kept from the current preferences and only the two
        /// given fields change.
        /// </summary>
        public static void SetUpdatePrefs(bool autoCheck, string skippedVersion)
        {
            var d = GetUpdatePrefs();
            d["auto_check"] = autoCheck;
            d["skipped_version"] = skippedVersion ?? "";
            WriteJsonFile(Path.Combine(UserDir, "update-prefs.json"), d);
        }

        /// <summary>Calls the live updater entry using platform=1/arch=0/channel=1 and the IME version as currentVersion.</summary>
        public static Dictionary<string, object> CheckUpdate()
        {
            string cur = ImeVersion();
            // The version and device id are URL-escaped; the product code and the fixed platform,
            // arch and channel numbers are inserted as written.
            string url = string.Format("{0}/product/update/check?code={1}&currentVersion={2}&platform=1&arch=0&channel=1&deviceId={3}",
                MemberBase, ProductId, Uri.EscapeDataString(cur), Uri.EscapeDataString(DeviceId));
            // Sent without an Authorization header, with a 30-second timeout.
            var r = Envelope("GET", url, null, null, 30);
            if (!r.Ok) throw new Exception("检查更新失败: " + EnvErrorText(r));
            var d = r.Data as Dictionary<string, object>;
            if (d == null) d = new Dictionary<string, object>();
            // Str and Lng turn missing or null fields into "" or 0, so callers can read every key
            // without checking.
            var info = new Dictionary<string, object> {
                { "hasUpdate", d.ContainsKey("hasUpdate") && Convert.ToBoolean(d["hasUpdate"]) },
                { "version", Str(d, "version") }, { "versionCode", Lng(d, "versionCode") },
                { "artifactId", Str(d, "artifactId") }, { "downloadUrl", Str(d, "downloadUrl") },
                { "fileName", Str(d, "fileName") }, { "fileSize", Lng(d, "fileSize") },
                { "hashMd5", Str(d, "hashMd5") }, { "hashSha256", Str(d, "hashSha256") },
                { "forceUpdate", d.ContainsKey("forceUpdate") && Convert.ToBoolean(d["forceUpdate"]) },
                { "silentUpdate", d.ContainsKey("silentUpdate") && Convert.ToBoolean(d["silentUpdate"]) },
                { "releaseNotes", Str(d, "releaseNotes") }, { "releaseDate", Lng(d, "releaseDate") },
                { "noUpdateReason", d.ContainsKey("noUpdateReason") ? d["noUpdateReason"] : null },
                { "minUpgradeVersion", d.ContainsKey("minUpgradeVersion") ? d["minUpgradeVersion"] : null }
            };
            // last_check_ts is recorded only after a successful check, so after a failure
            // MaybeAutoCheck tries again on its next call.
            var prefs = GetUpdatePrefs();
            prefs["last_check_ts"] = NowSecs();
            WriteJsonFile(Path.Combine(UserDir, "update-prefs.json"), prefs);
            return info;
        }

        /// <summary>
        /// Returns "" when the key is missing or null, otherwise the value's string form.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
        }

        /// <summary>
        /// Returns 0 when the key is missing or null; a value that is not numeric makes
        /// Convert.ToInt64 throw.
        /// </summary>
        static long Lng(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) && d[k] != null ? Convert.ToInt64(d[k]) : 0;
        }

        /// <summary>Auto-check: runs at most once per 24 hours and never raises to the caller.</summary>
        public static Dictionary<string, object> MaybeAutoCheck()
        {
            var prefs = GetUpdatePrefs();
            if (!Convert.ToBoolean(prefs["auto_check"])) return null;
            // For example, with last_check_ts 1000 and now 87000 the gap is 86000, below 86400, so
            // no check runs.
            if (NowSecs() - Convert.ToInt64(prefs["last_check_ts"]) < 86400) return null;
            try { return CheckUpdate(); }
            catch { return null; }
        }

        /// <summary>Starts download plus silent installation in the background thread and calls progress(stage, doneBytes, totalBytes, message).</summary>
        public static void StartUpdate(Action<string, long, long, string> progress)
        {
            // The update check runs on the caller's thread, so network errors and "already up to
            // date" throw to the caller; only the download and install run in the background.
            var info = CheckUpdate();
            if (!Convert.ToBoolean(info["hasUpdate"])) throw new Exception("已是最新版本，无需更新");
            string fromVersion = ImeVersion();
            var th = new Thread(delegate () { UpdateJob(info, fromVersion, progress); });
            // As a background thread it does not keep the process alive, and progress is invoked
            // on this thread rather than the caller's.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// UpdateJob uses stage 1 for download start, 2 after verification, 3 after installation
        /// and 4 for any failure; result is 1 for stage 4 and 0 otherwise. Reporting errors are
        /// swallowed, so they never interrupt the update.
        /// </summary>
        static void ReportStage(string toVersion, string fromVersion, int stage, string reason)
        {
            try
            {
                var body = new Dictionary<string, object> {
                    { "code", ProductId }, { "deviceId", DeviceId },
                    { "toVersion", toVersion }, { "fromVersion", fromVersion },
                    { "stage", stage }, { "result", stage == 4 ? 1 : 0 },
                    { "failReason", reason ?? "" }, { "updaterVersion", CenterVersion }
                };
                Envelope("POST", MemberBase + "/product/update/report", body, null, 20);
            }
            catch { }
        }

        /// <summary>
        /// Every exception ends in one progress("error", 0, 0, message) call and nothing is thrown
        /// out of the thread. A successful run ends with progress("done", …).
        /// </summary>
        static void UpdateJob(Dictionary<string, object> info, string fromVersion, Action<string, long, long, string> progress)
        {
            string toVersion = Convert.ToString(info["version"]);
            string tmp = null;
            try
            {
                string artifactId = Convert.ToString(info["artifactId"]);
                if (artifactId.Length == 0) throw new Exception("更新响应缺少 artifactId");
                ReportStage(toVersion, fromVersion, 1, null);
                string target = string.Format("{0}/product/update/artifact/download?id={1}&deviceId={2}&source=updater",
                    MemberBase, Uri.EscapeDataString(artifactId), Uri.EscapeDataString(DeviceId));
                // Path.GetFileName strips any folder parts from the server's file name; an empty
                // name falls back to one built from the version.
                string fileName = Path.GetFileName(Convert.ToString(info["fileName"]));
                if (string.IsNullOrEmpty(fileName)) fileName = "calnoza-" + toVersion + "-installer.exe";
                string updDir = Path.Combine(UserDir, "updates");
                Directory.CreateDirectory(updDir);
                // The download goes to a .part file. tmp is tracked so the catch deletes a partial
                // or rejected download.
                tmp = Path.Combine(updDir, fileName + ".part");
                string saveTo = Path.Combine(updDir, fileName);
                var req = (HttpWebRequest)WebRequest.Create(target);
                req.AllowAutoRedirect = true;
                req.Timeout = 600000;
                req.ReadWriteTimeout = 600000;
                req.UserAgent = "CalnoZa-Updater/" + CenterVersion;
                long expect = Convert.ToInt64(info["fileSize"]);
                long done = 0, lastReport = 0;
                const long maxSize = 256L * 1024 * 1024;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Without a fileSize from the check, Content-Length is used, which is -1 when
                    // the server does not send it.
                    if (expect <= 0) expect = resp.ContentLength;
                    using (var src = resp.GetResponseStream())
                    using (var dst = File.Create(tmp))
                    {
                        var buf = new byte[65536];
                        while (true)
                        {
                            int n = src.Read(buf, 0, buf.Length);
                            if (n <= 0) break;
                            dst.Write(buf, 0, n);
                            done += n;
                            // The 256 MB cap (268435456 bytes) is checked after each 64 KB chunk
                            // is written, so a download stops within one chunk past the cap.
                            if (done > maxSize) throw new Exception("更新包超过 256MB 上限");
                            // Progress fires about every 256 KB (262144 bytes); the call after the
                            // loop reports the final count.
                            if (done - lastReport >= 262144) { progress("download", done, expect, ""); lastReport = done; }
                        }
                    }
                }
                progress("download", done, expect, "");
                // Both hashes are always computed. Each comparison runs only when the server
                // supplied that hash, against the expected value lowercased.
                string sha = FileHash(tmp, SHA256.Create());
                string md5 = FileHash(tmp, MD5.Create());
                string wantSha = Convert.ToString(info["hashSha256"]);
                string wantMd5 = Convert.ToString(info["hashMd5"]);
                if (wantSha.Length > 0 && sha != wantSha.ToLower())
                {
                    File.Delete(tmp);
                    ReportStage(toVersion, fromVersion, 4, "SHA256 校验失败");
                    throw new Exception(string.Format("SHA256 校验失败（期望 {0}，实得 {1}）", wantSha, sha));
                }
                if (wantMd5.Length > 0 && md5 != wantMd5.ToLower())
                {
                    File.Delete(tmp);
                    ReportStage(toVersion, fromVersion, 4, "MD5 校验失败");
                    throw new Exception(string.Format("MD5 校验失败（期望 {0}，实得 {1}）", wantMd5, md5));
                }
                // The size check compares the bytes actually received with the server's fileSize;
                // Content-Length is not used here.
                long wantSize = Convert.ToInt64(info["fileSize"]);
                if (wantSize > 0 && done != wantSize)
                {
                    File.Delete(tmp);
                    ReportStage(toVersion, fromVersion, 4, "文件大小不符");
                    throw new Exception(string.Format("文件大小不符（期望 {0}，实得 {1}）", wantSize, done));
                }
                // Any earlier installer of the same name is replaced. tmp is cleared so the catch
                // no longer deletes anything, since the file now sits at saveTo.
                if (File.Exists(saveTo)) File.Delete(saveTo);
                File.Move(tmp, saveTo);
                tmp = null;
                ReportStage(toVersion, fromVersion, 2, null);
                int code;
                try
                {
                    // runas requests elevation. A declined prompt makes Process.Start throw, which
                    // is reported as a cancelled installation. /S is passed to the installer, and
                    // the wait has no timeout.
                    var psi = new ProcessStartInfo(saveTo, "/S");
                    psi.Verb = "runas";
                    psi.UseShellExecute = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    using (var proc = Process.Start(psi))
                    {
                        proc.WaitForExit();
                        code = proc.ExitCode;
                    }
                }
                catch
                {
                    ReportStage(toVersion, fromVersion, 4, "安装已取消（未通过管理员授权）");
                    throw new Exception("安装已取消（未通过管理员授权）");
                }
                // Exit code 0 reports stage 3 and deletes the installer; any other code reports
                // stage 4 and throws with that code.
                if (code == 0)
                {
                    ReportStage(toVersion, fromVersion, 3, null);
                    try { File.Delete(saveTo); } catch { }
                    progress("done", done, expect, "已静默安装 " + toVersion);
                }
                else
                {
                    string reason = "安装程序退出码 " + code;
                    ReportStage(toVersion, fromVersion, 4, reason);
                    throw new Exception(reason);
                }
            }
            catch (Exception ex)
            {
                if (tmp != null) { try { File.Delete(tmp); } catch { } }
                progress("error", 0, 0, ex.Message);
            }
        }

        /// <summary>
        /// Disposes the supplied algorithm after hashing the file as a stream, and returns
        /// lowercase hex.
        /// </summary>
        static string FileHash(string path, HashAlgorithm alg)
        {
            using (alg)
            using (var fs = File.OpenRead(path))
            {
                var sb = new StringBuilder();
                foreach (byte b in alg.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Terminates the legacy PowerShell center recorded in center.json, removes that file, and ends the tray process.</summary>
        public static void RetireWebCenter()
        {
            try
            {
                var center = ReadJsonFile(Path.Combine(UserDir, "center.json"));
                if (center != null && center.ContainsKey("pid"))
                {
                    int pid = Convert.ToInt32(center["pid"]);
                    try
                    {
                        using (var proc = Process.GetProcessById(pid))
                        {
                            // The recorded pid is killed only when that process's name contains
                            // powershell, so a pid reused by another program is left alone.
                            if (proc.ProcessName.IndexOf("powershell", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                proc.Kill();
                                // The short pause follows the kill and comes before center.json is
                                // deleted.
                                Thread.Sleep(400);
                            }
                        }
                    }
                    catch { }
                }
                string cf = Path.Combine(UserDir, "center.json");
                // center.json is removed even when no matching process was found.
                if (File.Exists(cf)) File.Delete(cf);
            }
            catch { }
            try
            {
                // Every process with this name visible to the current session is targeted; a kill
                // that fails is ignored and the loop moves on.
                foreach (var p in Process.GetProcessesByName("CalnoZaTray"))
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch { }
        }
    }
}
