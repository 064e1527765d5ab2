/*
 * Runs the site's ASP.NET pages end to end. The Site fixture copies the site into a temporary
 * folder, starts an SMTP sink, and starts a Host inside a separate ASP.NET AppDomain; the tests
 * then send real HTTP requests to it. Each request flows from HttpListener on a background thread
 * in that domain, through Request, which adapts the listener context to the worker-request calls
 * HttpRuntime makes, and back out through the same context. xUnit shares one Site among all
 * PageTests, so mails, log files and application state build up across tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace Tests
{
    /// <summary>Serves a copy of tests/site in a temporary folder through Mono's System.Web (Host) on
    /// 127.0.0.1:18089, with aiosmtpd on 127.0.0.1:10025 writing into a maildir.</summary>
    public class Site : IDisposable
    {
        public const string Url = "http://127.0.0.1:18089/";
        /// <summary>
        /// Static, so every Site created in this AppDomain shares one temporary folder, and the
        /// Guid keeps separate runs apart. The folder holds site, the web root, and mail, the
        /// maildir.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "site" + Guid.NewGuid().ToString("N"));
        public readonly string Dir = Root + "/site";
        private readonly Process smtp;
        private readonly Host host;

        public Site()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Copies the site files into Dir and the test's own assemblies into Dir/bin, where the
            // ASP.NET domain loads them from. The relative path expects the test binaries three
            // folders below the one holding site. WaitForExit makes the copy finish before the
            // host is rooted at Dir.
            Process.Start("/bin/sh", $"-c \"mkdir -p '{Dir}/bin' && cp -r '{bin}/../../../site/.' '{Dir}' && cp '{bin}'/*.dll '{Dir}/bin'\"").WaitForExit();
            // aiosmtpd ends on Dispose, or when its stdin closes because this process ended.
            smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-c \"import sys;from aiosmtpd import controller,handlers;"
                + "c=controller.Controller(handlers.Mailbox(sys.argv[1]),hostname='127.0.0.1',port=10025);"
                + "c.start();print(1,flush=True);sys.stdin.read()\" " + Root + "/mail")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Blocks until the Python child prints its line after c.start(), so the SMTP port is
            // listening before any page sends mail.
            smtp.StandardOutput.ReadLine();
            // Creates a new AppDomain rooted at Dir with virtual path / and returns a proxy to a
            // Host made inside it, so calls on host run in that domain.
            host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Dir);
            host.Start(Url);
        }

        /// <summary>
        /// Each file under mail/new is one delivered message. The sequence is read afresh on each
        /// enumeration, so it also sees mail sent since the last look.
        /// </summary>
        public IEnumerable<string> Mails => Directory.GetFiles(Root + "/mail/new").Select(File.ReadAllText);

        public void Dispose()
        {
            smtp.Kill();
            // The listener is closed before the domain is unloaded, so the accept loop's
            // GetContext throws and its thread ends.
            host.Stop();
            AppDomain.Unload(host.Domain);
            // The recursive delete removes the copied site, its log files and the maildir
            // together.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>Answers the listener's requests through HttpRuntime, in the site's AppDomain.</summary>
    public class Host : MarshalByRefObject
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Read through the proxy, this hands Site the domain the host lives in, which Site needs
        /// in order to unload it.
        /// </summary>
        public AppDomain Domain => AppDomain.CurrentDomain;

        public void Start(string url)
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // One background thread accepts requests one after another and passes each to
            // HttpRuntime. Being a background thread, it does not keep the test process alive.
            new Thread(() =>
            {
                try
                {
                    while (true) HttpRuntime.ProcessRequest(new Request(listener.GetContext()));
                }
                catch (Exception) { } // the listener was closed
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        /// <summary>
        /// Returning null gives the remoting object an unlimited lease, so the proxy held by Site
        /// stays usable however long the tests run.
        /// </summary>
        public override object InitializeLifetimeService() => null;
    }

    internal class Request : SimpleWorkerRequest
    {
        private readonly HttpListenerContext c;
        private readonly MemoryStream post = new MemoryStream();

        /// <summary>
        /// SimpleWorkerRequest wants the page path without its leading slash and the query without
        /// its question mark. The output writer is null because every Send override below writes to
        /// the listener response instead.
        /// </summary>
        public Request(HttpListenerContext c) : base(c.Request.Url.AbsolutePath.Substring(1), c.Request.Url.Query.TrimStart('?'), null)
        {
            this.c = c;
            // The whole request body is read into memory here. That is what lets the overrides
            // below report it as fully preloaded, so HttpRuntime never asks for more.
            c.Request.InputStream.CopyTo(post);
        }

        public override string GetHttpVerbName() => c.Request.HttpMethod;
        /// <summary>
        /// Turns HttpRuntime's header index into its name and reads that header from the listener,
        /// which is how cookies and the content type reach the page.
        /// </summary>
        public override string GetKnownRequestHeader(int index) => c.Request.Headers[GetKnownRequestHeaderName(index)];
        public override byte[] GetPreloadedEntityBody() => post.ToArray();
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        /// <summary>
        /// Only the code is copied; the description is left to the listener.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) => c.Response.StatusCode = statusCode;
        public override void SendKnownResponseHeader(int index, string value) => SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        public override void SendUnknownResponseHeader(string name, string value)
        {
            // Content-Length is not passed on, so the listener frames the body itself from what is
            // written.
            if (name != "Content-Length") c.Response.AppendHeader(name, value);
        }
        public override void SendResponseFromMemory(byte[] data, int length) => c.Response.OutputStream.Write(data, 0, length);
        /// <summary>
        /// Closing the response sends it and releases the context.
        /// </summary>
        public override void EndOfRequest() => c.Response.Close();
    }

    public class PageTests : IClassFixture<Site>
    {
        private readonly Site site;

        public PageTests(Site site) => this.site = site;

        /// <summary>
        /// Sends one request and returns the body even for error statuses, because a WebException
        /// carries the failed response. A fresh cookie jar is used unless one is passed, so session
        /// state only carries over between calls that share a jar. Whitespace before each '&lt;' is
        /// removed so markup compares without indentation: "a\n  &lt;b&gt;" becomes "a&lt;b&gt;".
        /// </summary>
        private static string Get(string path, CookieContainer jar = null, string post = null)
        {
            var r = (HttpWebRequest)WebRequest.Create(Site.Url + path);
            r.CookieContainer = jar ?? new CookieContainer();
            if (post != null)
            {
                r.Method = "POST";
                r.ContentType = "application/x-www-form-urlencoded";
                byte[] b = Encoding.UTF8.GetBytes(post);
                r.GetRequestStream().Write(b, 0, b.Length);
            }
            WebResponse resp;
            try { resp = r.GetResponse(); }
            catch (WebException e) { resp = e.Response; }
            using (resp)
                return Regex.Replace(new StreamReader(resp.GetResponseStream()).ReadToEnd(), @"\s+<", "<");
        }

        private static CookieContainer SignedIn()
        {
            var jar = new CookieContainer();
            // Login.aspx signs a user in and answers with that user's name; the jar keeps the
            // session cookie that later requests need.
            Assert.Equal("Dr. Li", Get("Login.aspx", jar));
            return jar;
        }

        /// <summary>
        /// Passes when any stored message has the site's error recipient and subject and a body
        /// starting with text. The body is found after the blank line that ends the headers. Mails
        /// pile up in the shared maildir, so this checks presence, not count.
        /// </summary>
        private void Mailed(string text) =>
            Assert.Contains(site.Mails, m => m.Contains("To: admin@clinic.test\n") && m.Contains("Subject: Clinic Test\n") && m.Contains("\n\n" + text));

        [Fact]
        public void RootPageLetsOnlyLoginThroughWithoutSignedInUser()
        {
            // Without a signed-in user, every request gets the same script whatever the action or
            // v, even when v names the login page.
            string timeout = "<script>alert('登陆超时或您没有登陆！');top.location.href='../../Login.aspx';</script>";
            Assert.Equal(timeout, Get("Root.aspx?v=1"));
            Assert.Equal(timeout, Get("Root.aspx?action=num&v=1"));
            Assert.Equal(timeout, Get("Root.aspx?v=Login.aspx"));
            Assert.StartsWith("loaded:1;<form", Get("Root.aspx?v=1", SignedIn()));
        }

        [Fact]
        public void RootPageMailsErrorsAndAnswersActions()
        {
            CookieContainer jar = SignedIn();
            // fail=1 makes loading throw. The page still renders its form, and the error with its
            // stack trace is mailed rather than shown.
            Assert.StartsWith("<form", Get("Root.aspx?fail=1", jar));
            Mailed("load failed\n  at ASP.root_aspx.LoadPage ()");
            Assert.Equal("loaded:hi;", Get("Root.aspx?action=mail&v=hi", jar));
            Mailed("hi\n");
            Assert.Equal("loaded:;操作失败！", Get("Root.aspx?action=x", jar));
            Mailed("no action x\n  at ASP.root_aspx.ActionControl");
            // num trims trailing zeros from each comma-separated number: 2.000 gives 2, 2.0500
            // gives 2.05, 20 stays 20 and 100.10 gives 100.1.
            Assert.EndsWith(";,2,2.05,20,2,100.1", Get("Root.aspx?action=num&v=2.000,2.0500,20,2.0000,100.10", jar));
            // Calls app with v=a, b, b and keeps the second ;-separated field of each reply. The
            // result 1, 2, 2 shows that a repeated value does not raise it.
            Assert.Equal("1;2;2", string.Join(";", "abb".Select(v => Get("Root.aspx?action=app&v=" + v, jar).Split(';')[1])));
        }

        [Fact]
        public void PostBackFindsViewStateInCacheOrFile()
        {
            CookieContainer jar = SignedIn();
            // Takes the view state of a page loaded with v=7 and posts it back. Escaping keeps
            // characters such as + and = intact in the form body.
            string state = Regex.Match(Get("Root.aspx?v=7", jar), "__VIEWSTATE\" value=\"([^\"]*)").Groups[1].Value;
            // The plain post covers the cache path and nocache=1 covers the file path; both must
            // restore v=7.
            foreach (string page in new[] { "Root.aspx", "Root.aspx?nocache=1" })
                Assert.StartsWith("loaded:7;", Get(page, jar, "__VIEWSTATE=" + Uri.EscapeDataString(state)));
        }

        [Fact]
        public void TipsAndScriptsLandInThePage()
        {
            string page = Get("Tools.aspx?do=tips");
            Assert.Contains("top.showTipsMsg('saved',0,2500,1);top.art.dialog.reload('F1', '/MBusiness/SysCheckRecord/CheckRecordForm.aspx');//]]>", page);
            Assert.Contains("<script>shown()</script>", page);
            Assert.Contains("[CDATA[\nregistered()//]]>", page);
            // An async postback from panel up with button go (%7C is the separator) gets the
            // partial-rendering reply, a run of length|type|id|content| entries. The tip script
            // must be its last scriptBlock entry.
            Assert.EndsWith("|scriptBlock|ScriptContentNoTags|top.showTipsMsg('partial',1,5000);;|", Get("Tools.aspx", null, "sm=up%7Cgo&__EVENTTARGET=&__ASYNCPOST=true&go="));
        }

        [Fact]
        public void BindHtmlSelectTakesFourSourcesWithOrWithoutFirstEntry()
        {
            foreach (string first in new[] { "<option value=\"\">choose</option>", "" })
            {
                // m gives the text of the first entry; a blank m asks for selects without one,
                // matching the empty first.
                string page = Get("Tools.aspx?do=bind&m=" + (first == "" ? " " : "choose"));
                for (int i = 1; i <= 4; i++)
                    Assert.Contains($"<select name=\"s{i}\" id=\"s{i}\">{first}<option value=\"1\">a</option></select>", page);
            }
        }

        [Fact]
        public void WebControlsAreReadByIdAndWrittenBack()
        {
            // Posted values come back trimmed (" x " gives x) and sorted by id. The checked box
            // reads as 1 and the unknown field zz is ignored. The second list leaves out t1.
            Assert.Equal("cb=1;hid=h;sel=2;t1=x;ta=z;tb=y|cb=1;hid=h;sel=2;ta=z;tb=y",
                Get("Tools.aspx?do=get", null, "__EVENTTARGET=&t1=+x+&tb=+y+&sel=2&hid=h&cb=on&ta=z+&zz=1"));
            string page = Get("Tools.aspx?do=set");
            foreach (string html in new[] { "value=\"x\"", "value=\"y\"", "selected=\"selected\" value=\"2\"", "value=\"h\"", ">z</textarea>", ">l</span>" })
                Assert.Contains(html, page);
        }

        [Fact]
        public void CookiesAreWrittenEncodedWithoutQuotesAndReadBack()
        {
            var jar = new CookieContainer();
            // The value holds an apostrophe, a space, an ampersand, a plus and a percent sign,
            // each of which cookies treat specially.
            Get("Tools.aspx?do=cookie&m=" + Uri.EscapeDataString("O'Brien & co+%"), jar);
            CookieCollection cookies = jar.GetCookies(new Uri(Site.Url));
            // The apostrophe is dropped and the rest URL-encoded: a space becomes +, & becomes
            // %26, + becomes %2b and % becomes %25.
            Assert.Equal("OBrien+%26+co%2b%25", cookies["c1"].Value);
            // c2 carries the same value under the subkey k.
            Assert.Equal("k=OBrien+%26+co%2b%25", cookies["c2"].Value);
            // Only c3 and c4 expire more than nine minutes ahead; c1 and c2 do not.
            Assert.Equal("c3 c4", string.Join(" ", cookies.Cast<Cookie>().Where(c => c.Expires > DateTime.Now.AddMinutes(9)).Select(c => c.Name)));
            // Reading decodes all four back to the sent text without its apostrophe; the two
            // trailing fields are empty.
            Assert.Equal("OBrien & co+%|OBrien & co+%|OBrien & co+%|OBrien & co+%||", Get("Tools.aspx?do=read", jar));
        }

        [Fact]
        public void LoggerAppendsDatedLinesToTheDaysFile()
        {
            Get("Tools.aspx?do=log&m=one");
            Get("Tools.aspx?do=log&m=two");
            // Each line starts with a date-and-time stamp and two spaces. Logging "one" also
            // writes a failure line and a stack-trace line before "two" arrives.
            string t = @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  ";
            Assert.Matches($"^{t}one\n{t}failed one\n{t}  at ASP.tools_aspx.Page_Load .*\n{t}two\n",
                File.ReadAllText(site.Dir + "/Log/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"));
        }

        [Fact]
        public void TemplateIsReadFromPrintTemplateFolder()
        {
            // The file's text comes back as it is; its trailing newline survives because Get only
            // strips whitespace before '<'. A missing template gives an empty body.
            Assert.Equal("Recipe {0}\n", Get("Tools.aspx?do=tpl&m=Recipe.txt"));
            Assert.Equal("", Get("Tools.aspx?do=tpl&m=None.txt"));
        }

        [Fact]
        public void DalSubmitsShowTheirTipsInThePage()
        {
            // A new name each run means the first submit cannot clash with rows left by earlier
            // runs, and the second submit must report the duplicate.
            string name = Guid.NewGuid().ToString("N");
            Assert.Contains("top.showTipsMsg('操作成功！',0,2500,1);top.OpenClose('Diagnosis_Form');", Get("Tools.aspx?do=diag&m=" + name));
            Assert.Contains("[" + name + "]已存在!',1,5000);", Get("Tools.aspx?do=diag&m=" + name));
            Assert.Contains("top.OpenClose('Type_Form');", Get("Tools.aspx?do=type&m=" + name));
            Assert.Contains("[" + name + "]已经存在!',1,5000);", Get("Tools.aspx?do=type&m=" + name));
        }
    }
}
