// Stands in for the account, entitlement and update service that Backend.cs calls, which is not
// in this repository: an HttpListener on 127.0.0.1 that answers in Backend's envelope from state
// kept in memory; its licence server always refuses.
//   CalnoZaCloud.exe <port> [--account <account> <password> <uh> <nickname>]...
//       [--release <version> <installer file> <force true|false> <silent true|false> <yyyy-MM-dd> <notes>]
// Point IME_MEMBER_BASE at http://127.0.0.1:<port> and IME_API_BASE at http://127.0.0.1:<port>/ime.
// The release's size and hashes are taken from its file at start, when it is published; the
// download serves the file as it is on disk then. Devices and update reports are recorded as lines
// on standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CalnoZa
{
    internal static class Cloud
    {
        sealed class Grant
        {
            public string[] Account;
            public string Access;
            public string Refresh;
        }

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly List<string[]> Accounts = new List<string[]>();
        static readonly Dictionary<string, Grant> ByAccess = new Dictionary<string, Grant>();
        static readonly Dictionary<string, Grant> ByRefresh = new Dictionary<string, Grant>();
        static Dictionary<string, object> Release;
        static string ReleaseFile;

        private static string Hex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static void Publish(string[] a, int i)
        {
            byte[] bytes = File.ReadAllBytes(a[i + 1]);
            string sha = Hex(SHA256.Create().ComputeHash(bytes));
            ReleaseFile = a[i + 1];
            Release = new Dictionary<string, object>
            {
                { "version", a[i] }, { "artifactId", sha.Substring(0, 16) },
                { "fileName", Path.GetFileName(a[i + 1]) }, { "fileSize", (long)bytes.Length },
                { "hashSha256", sha }, { "hashMd5", Hex(MD5.Create().ComputeHash(bytes)) },
                { "forceUpdate", bool.Parse(a[i + 2]) }, { "silentUpdate", bool.Parse(a[i + 3]) },
                { "releaseDate", new DateTimeOffset(DateTime.ParseExact(a[i + 4], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture), TimeSpan.Zero).ToUnixTimeMilliseconds() },
                { "releaseNotes", a[i + 5] }
            };
        }

        private static void Send(HttpListenerContext c, int status, object body)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(body));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        private static void Ok(HttpListenerContext c, object data)
        {
            Send(c, 200, new Dictionary<string, object> { { "code", 0 }, { "data", data } });
        }

        // Business codes come with HTTP 200; 401, 403 and 404 are HTTP statuses too.
        private static void Refuse(HttpListenerContext c, int code, string msg)
        {
            Send(c, code < 1000 ? code : 200, new Dictionary<string, object> { { "code", code }, { "msg", msg } });
        }

        private static Dictionary<string, object> Body(HttpListenerContext c)
        {
            using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                return Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? new Dictionary<string, object>();
        }

        private static string Field(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) ? Convert.ToString(d[k]) : "";
        }

        // The grant of the bearer token the request carries, or null when that token is not live.
        private static Grant Bearer(HttpListenerContext c)
        {
            string h = c.Request.Headers["Authorization"] ?? "";
            Grant g;
            return h.StartsWith("Bearer ") && ByAccess.TryGetValue(h.Substring(7), out g) ? g : null;
        }

        private static Dictionary<string, object> Issue(string[] account)
        {
            Grant g = new Grant { Account = account, Access = Guid.NewGuid().ToString("N"), Refresh = Guid.NewGuid().ToString("N") };
            ByAccess[g.Access] = g;
            ByRefresh[g.Refresh] = g;
            return new Dictionary<string, object>
            {
                { "userId", Accounts.IndexOf(account) + 1 }, { "uh", account[2] },
                { "accessToken", g.Access }, { "refreshToken", g.Refresh },
                { "expiresTime", DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeMilliseconds() }
            };
        }

        private static void Revoke(Grant g)
        {
            ByAccess.Remove(g.Access);
            ByRefresh.Remove(g.Refresh);
        }

        private static void Serve(HttpListenerContext c)
        {
            string path = c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath;
            Grant g;
            if (path == "POST /member/auth/account-login")
            {
                Dictionary<string, object> b = Body(c);
                string[] a = Accounts.Find(x => x[0] == Field(b, "account"));
                if (a == null) Refuse(c, 1004000000, "账号不存在");
                else if (a[1] != Field(b, "password")) Refuse(c, 1004000001, "密码不正确");
                else Ok(c, Issue(a));
            }
            else if (path == "POST /member/auth/refresh-token")
            {
                if (!ByRefresh.TryGetValue(Field(Body(c), "refreshToken"), out g)) Refuse(c, 1004000020, "刷新令牌已失效");
                else
                {
                    Revoke(g);
                    Ok(c, Issue(g.Account));
                }
            }
            else if (path == "GET /member/user/get")
            {
                if ((g = Bearer(c)) == null) Refuse(c, 401, "账号未登录");
                else Ok(c, new Dictionary<string, object> { { "uh", g.Account[2] }, { "nickname", g.Account[3] } });
            }
            else if (path == "POST /member/auth/logout")
            {
                if ((g = Bearer(c)) == null) Refuse(c, 401, "账号未登录");
                else
                {
                    Revoke(g);
                    Ok(c, true);
                }
            }
            else if (c.Request.HttpMethod == "POST" && path.EndsWith("/device/register"))
            {
                if ((g = Bearer(c)) == null) Refuse(c, 401, "账号未登录");
                else
                {
                    Console.WriteLine("device " + g.Account[0] + " " + Json.Serialize(Body(c)));
                    Ok(c, true);
                }
            }
            else if (c.Request.HttpMethod == "GET" && path.EndsWith("/entitlement")) Refuse(c, 403, "无企业授权");
            else if (path == "GET /product/update/check")
            {
                Version cur;
                if (!Version.TryParse(c.Request.QueryString["currentVersion"] ?? "", out cur)) Refuse(c, 400, "currentVersion 无效");
                else
                {
                    bool has = Release != null && new Version((string)Release["version"]) > cur;
                    Dictionary<string, object> d = has ? new Dictionary<string, object>(Release) : new Dictionary<string, object>();
                    d["hasUpdate"] = has;
                    Ok(c, d);
                }
            }
            else if (path == "GET /product/update/artifact/download")
            {
                if (Release == null || c.Request.QueryString["id"] != (string)Release["artifactId"]) Refuse(c, 404, "没有这个安装包");
                else
                {
                    c.Response.ContentType = "application/octet-stream";
                    using (FileStream f = File.OpenRead(ReleaseFile))
                    {
                        c.Response.ContentLength64 = f.Length;
                        f.CopyTo(c.Response.OutputStream);
                    }
                    c.Response.Close();
                }
            }
            else if (path == "POST /product/update/report")
            {
                Console.WriteLine("report " + Json.Serialize(Body(c)));
                Ok(c, true);
            }
            else Refuse(c, 404, "没有这个接口");
            Console.Out.Flush();
        }

        private static int Main(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--account")
                {
                    Accounts.Add(new string[] { args[i + 1], args[i + 2], args[i + 3], args[i + 4] });
                    i += 4;
                }
                else if (args[i] == "--release")
                {
                    Publish(args, i + 1);
                    i += 6;
                }
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                // One bad request (a body that is not JSON, a client gone) is answered or dropped
                // alone; the service goes on.
                try { Serve(c); }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    try { Refuse(c, 400, e.Message); } catch { }
                }
            }
        }
    }
}
