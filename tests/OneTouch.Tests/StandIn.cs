using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.Repositories;
using _1TouchUtil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneTouch.Tests
{
    /// <summary>
    /// Starts the service stand-in from stubs/service when nothing answers at the tests' address,
    /// and gives the tests' accounts, folders and pages.
    /// </summary>
    public static class StandIn
    {
        /// <summary>
        /// Five levels above the test assembly folder. The stubs/service and tests/OneTouch.Tests
        /// paths are joined onto it, so it must be the folder that holds both.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// The name is fixed, so every test shares one file; WindowTests deletes it before each
        /// test so that a stale URL is never read.
        /// </summary>
        public static readonly string BrowserUrlFile = Path.Combine(Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp", "onetouch-tests-browser.url");
        private static Process _service;

        public static void Start()
        {
            // When another instance already answers, _service stays null and each later call
            // probes again.
            if (_service != null || Answers())
            {
                return;
            }
            var port = new Uri(Constants.ONETOUCH_SERVICE_URL).Port;
            // Data goes to a new empty folder on every start, so no stored state carries over from
            // an earlier run.
            var arguments = string.Format("\"{0}\" --port {1} --data \"{2}\" --version 9.9.9.9", Path.Combine(Root, "stubs", "service", "service.py"), port, NewFolder());
            // The stand-in stops when this process ends and its standard input closes.
            _service = Process.Start(new ProcessStartInfo("python3", arguments + " --exit-with-stdin") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reading output and error asynchronously keeps both pipes drained; otherwise the
            // child could block once a pipe buffer fills.
            _service.BeginOutputReadLine();
            _service.BeginErrorReadLine();
            // Polls 50 times at 100 ms each. If the service never answers, Start returns without
            // error and the first service call fails instead.
            for (var i = 0; i < 50 && !Answers(); i++)
            {
                Thread.Sleep(100);
            }
        }

        private static bool Answers()
        {
            try
            {
                // DownloadString throws WebException for an error status as well as for no
                // connection, so only a success status counts as answering.
                new WebClient().DownloadString(Constants.LATEST_VERSION_URL);
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "onetouch-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// An account of the users file with a token from the service.
        /// </summary>
        public static Account NewAccount(string username = "alice", string clientId = "C100", string password = "alice-pass")
        {
            Start();
            // Start must run first because the token is fetched from the service with the
            // password. The account is always Id 1 and the default.
            return new Account { Id = 1, UserId = clientId, Username = username, IsDefault = true, TokenInfo = new TokenInfo(AuthenticationSupport.GetToken(username, password).Token) };
        }

        public static ClientConfiguration NewConfiguration(params Account[] accounts)
        {
            return new ClientConfiguration { Accounts = new List<Account>(accounts) };
        }

        public static string Page(string url)
        {
            try
            {
                return new WebClient().DownloadString(url);
            }
            catch (WebException ex)
            {
                // On an error status, the body of the error response is returned so tests can
                // check the text of error pages.
                return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
            }
        }

        /// <summary>
        /// Waits up to ten seconds for a file that a started program writes.
        /// </summary>
        public static bool WaitForFile(string path)
        {
            // 100 polls of 100 ms each. The caller decides what a false result means.
            for (var i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(path);
        }

        public static string WaitForBrowserUrl()
        {
            // The result of the wait is not checked, so if the file never appears ReadAllText
            // throws.
            WaitForFile(BrowserUrlFile);
            return File.ReadAllText(BrowserUrlFile).Trim();
        }
    }
}
