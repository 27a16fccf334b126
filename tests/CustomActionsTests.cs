using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RequestSender.Tests
{
    public class CustomActionsTests
    {
        /// <summary>
        /// Shared counter behind session handles, so each session gets its own handle; the first is
        /// 101.
        /// </summary>
        private static int nextHandle = 100;

        // A new install session on the engine stand-in, with the properties the package sets.
        private static Session NewSession()
        {
            Session session = Session.FromHandle((IntPtr)Interlocked.Increment(ref nextHandle), false);
            session["AppcastName"] = "foo";
            session["ProductVersion"] = "1.2.0";
            session["ACTIVE_WINDOW_NAME"] = "Eula";
            return session;
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port, which is read back and
        /// released. The caller then binds it, or, in the unreachable-server test, leaves nothing
        /// listening there.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Runs each action on the session with EVENT_URL at a listener on 127.0.0.1; returns the
        // "METHOD path User-Agent" of each request that arrived.
        private static List<string> Report(Session session, params Func<Session, ActionResult>[] actions)
        {
            List<string> requests = new List<string>();
            // Leaving this block disposes the listener, which makes the pending GetContext in the
            // background loop throw and so ends that loop.
            using (HttpListener listener = new HttpListener())
            {
                int port = FreePort();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // No trailing slash, so a path such as /start is appended straight to the
                // listener's prefix.
                session["EVENT_URL"] = $"http://127.0.0.1:{port}";
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // The loop adds from a pool thread; the line is recorded before Close, so
                        // a sender that waits for the answer finds its request already listed.
                        lock (requests)
                        {
                            requests.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.UserAgent}");
                        }
                        context.Response.Close();
                    }
                });
                foreach (Func<Session, ActionResult> action in actions)
                {
                    // Every action must return Success; a failed assertion still leaves through
                    // the using block and stops the listener.
                    Assert.Equal(ActionResult.Success, action(session));
                }
            }
            return requests;
        }

        private static IEnumerable<string> Paths(List<string> requests)
        {
            // Field 1 of the line is the path, e.g. "GET /start foo/1.2.0/abc" gives "/start"; the
            // User-Agent has no spaces, so the split stays aligned.
            return requests.Select(r => r.Split(' ')[1]);
        }

        [Fact]
        public void LifecycleEventsArriveAsGetsWithProductAndDevice()
        {
            List<string> requests = Report(NewSession(), CustomActions.Start, CustomActions.Finish, CustomActions.Uninstall, CustomActions.FinishInstall);

            Assert.Equal(new[] { "/start", "/finish", "/uninstall", "/foo_finish_install" }, Paths(requests));
            // The User-Agent is AppcastName/ProductVersion/device id, the id being 40 lowercase
            // hex digits.
            Assert.All(requests, r => Assert.Matches("^GET /[a-z_]+ foo/1.2.0/[0-9a-f]{40}$", r));
        }

        [Fact]
        public void WizardNavigationReportsPageAndButton()
        {
            List<string> requests = Report(NewSession(),
                CustomActions.BackWelcome, CustomActions.BackEula, CustomActions.BackInstalFolder, CustomActions.BackReadyInstallation,
                CustomActions.NextWelcome, CustomActions.NextEula, CustomActions.NextInstalFolder, CustomActions.NextReadyInstallation,
                CustomActions.CancelWelcome, CustomActions.CancelEula, CustomActions.CancelInstalFolder, CustomActions.CancelReadyInstallation);

            // The InstalFolder actions report the page as "Install_folder", with that casing.
            Assert.Equal(new[]
            {
                "/foo_back_welcome", "/foo_back_eula", "/foo_back_Install_folder", "/foo_back_ready_installation",
                "/foo_next_welcome", "/foo_next_eula", "/foo_next_Install_folder", "/foo_next_ready_installation",
                "/foo_cancel_welcome", "/foo_cancel_eula", "/foo_cancel_Install_folder", "/foo_cancel_ready_installation",
            }, Paths(requests));
        }

        [Fact]
        public void CancelDialogAnswersNameTheActiveWindow()
        {
            List<string> requests = Report(NewSession(), CustomActions.CancelYes, CustomActions.CancelNo);

            // Both answers end with ACTIVE_WINDOW_NAME, set to "Eula" by NewSession.
            Assert.Equal(new[] { "/foo_cancel_yes_clicked_Eula", "/foo_cancel_no_clicked_Eula" }, Paths(requests));
        }

        [Fact]
        public void ExitedReportsTheActiveWindowAfterItsWait()
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<string> requests = Report(NewSession(), CustomActions.Exited);

            Assert.Equal(new[] { "/foo_exited_Eula" }, Paths(requests));
            // Exited takes between 9.5 and 15 seconds before its request has arrived and it has
            // returned.
            Assert.InRange(watch.Elapsed.TotalSeconds, 9.5, 15);
        }

        private static void Xdotool(string arguments)
        {
            using (Process xdotool = Process.Start("xdotool", arguments))
            {
                // A 30-second bound turns a hung xdotool into a test failure instead of a stalled
                // run.
                Assert.True(xdotool.WaitForExit(30000), "xdotool " + arguments);
            }
        }

        [Fact]
        public void LongActionShowsTwoBoxesTenSecondsApartThenReports()
        {
            List<string> requests = Report(NewSession(), session =>
            {
                Task<ActionResult> action = Task.Run(() => CustomActions.LongAction(session));
                // --sync blocks until a visible window titled "Dialog Box" exists; Return then
                // dismisses it.
                Xdotool("search --sync --onlyvisible --name \"Dialog Box\"");
                Xdotool("key Return");
                Stopwatch watch = Stopwatch.StartNew();
                // The pause lets the first box close, so the next search can only match the second
                // box.
                Thread.Sleep(1000);
                Xdotool("search --sync --onlyvisible --name \"Dialog Box\"");
                // The second box must appear about ten seconds after the first was dismissed.
                Assert.InRange(watch.Elapsed.TotalSeconds, 9.5, 15);
                Xdotool("key Return");
                // Blocks until LongAction ends after the second box, so its request falls inside
                // Report's listener.
                return action.Result;
            });

            Assert.Equal(new[] { "/foo_Long" }, Paths(requests));
        }

        [Fact]
        public async Task WaitToFinishWaitsUntilAtMostOneRundll32IsLeftOrAMinuteHasPassed()
        {
            // With no rundll32 running, WaitToFinish must return within a second.
            Task<ActionResult> alone = Task.Run(() => CustomActions.WaitToFinish(NewSession()));
            Assert.Same(alone, await Task.WhenAny(alone, Task.Delay(1000)));
            Assert.Equal(ActionResult.Success, await alone);

            string rundll32 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "rundll32");
            Directory.CreateDirectory(Path.GetDirectoryName(rundll32));
            // A copy of sleep named rundll32 is found by GetProcessesByName("rundll32"); the
            // argument 600 keeps each copy alive ten minutes.
            File.Copy("/bin/sleep", rundll32);
            Process.Start("chmod", $"+x {rundll32}").WaitForExit();
            List<Process> copies = new List<Process> { Process.Start(rundll32, "600"), Process.Start(rundll32, "600") };
            SpinWait.SpinUntil(() => Process.GetProcessesByName("rundll32").Length == 2, 5000);
            try
            {
                Task<ActionResult> action = Task.Run(() => CustomActions.WaitToFinish(NewSession()));
                // Two copies hold the action for at least two seconds; once one is killed, a
                // single copy remains and the action must end within three.
                Assert.NotSame(action, await Task.WhenAny(action, Task.Delay(2000)));
                copies[0].Kill();
                Assert.Same(action, await Task.WhenAny(action, Task.Delay(3000)));
                Assert.Equal(ActionResult.Success, await action);

                // An unrelated rundll32 that never ends holds the action up for 60 seconds only.
                copies.Add(Process.Start(rundll32, "600"));
                SpinWait.SpinUntil(() => Process.GetProcessesByName("rundll32").Length == 2, 5000);
                Stopwatch watch = Stopwatch.StartNew();
                Task<ActionResult> unended = Task.Run(() => CustomActions.WaitToFinish(NewSession()));
                Assert.Same(unended, await Task.WhenAny(unended, Task.Delay(70000)));
                // One copy that never ends holds the action for between 59.5 and 70 seconds.
                Assert.InRange(watch.Elapsed.TotalSeconds, 59.5, 70);
                Assert.Equal(ActionResult.Success, await unended);
            }
            finally
            {
                // Runs even when an assertion fails, so no copy outlives the test and the
                // temporary directory goes.
                foreach (Process copy in copies.Where(c => !c.HasExited))
                {
                    copy.Kill();
                }
                Directory.Delete(Path.GetDirectoryName(rundll32), true);
            }
        }

        [Fact]
        public void DeviceIdIsComputedOnceAndKeptInTheSession()
        {
            Session session = NewSession();
            List<string> requests = Report(session, CustomActions.Start, CustomActions.Finish);

            // Start stores the computed id in UNIQUEUE_PROP, and each later request carries that
            // same id.
            string id = session["UNIQUEUE_PROP"];
            Assert.Matches("^[0-9a-f]{40}$", id);
            Assert.All(requests, r => Assert.EndsWith("/" + id, r));

            Session known = NewSession();
            // A value already in the session is sent as it stands, with nothing recomputed.
            known["UNIQUEUE_PROP"] = "kept-device";
            Assert.EndsWith(" foo/1.2.0/kept-device", Report(known, CustomActions.Start).Single());
        }

        [Fact]
        public void UnreachableEventServerIsOnlyLogged()
        {
            Session session = NewSession();
            // A freshly released port, so nothing answers at EVENT_URL.
            session["EVENT_URL"] = $"http://127.0.0.1:{FreePort()}";

            // The failed request leaves the result at Success.
            Assert.Equal(ActionResult.Success, CustomActions.Start(session));
        }
    }
}
