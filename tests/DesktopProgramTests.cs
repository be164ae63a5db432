/*
 * Runs the built desktop program under mono on the xvfb display and checks it from outside,
 * finding its windows by title regex through xdotool, its local service through GET /api/health on
 * port 4173, and the service's process through data/server.pid. xUnit builds a new instance for
 * each test, so the constructor and Dispose wrap every test. The constructor removes any old pid
 * file, and Dispose kills every process the test launched, stops the service named in the pid
 * file, and waits for port 4173 to stop answering, so the next test starts with no service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

// Starts the built program as its users do, on the display that xvfb-run gives, and reads its X windows.
public sealed class DesktopProgramTests : IDisposable
{
    private static readonly string Root = FindRoot();
    private static readonly string Program = Path.Combine(Root, "desktop", "ElleRa-Driver.exe");
    /// <summary>
    /// Read as the pid of a service the program started itself; when a service already answers, the
    /// tests expect this file to stay absent.
    /// </summary>
    private static readonly string PidFile = Path.Combine(Root, "data", "server.pid");
    /// <summary>
    /// Holds every launched process, including retried launches, so Dispose can kill them all.
    /// </summary>
    private readonly List<Process> started = new List<Process>();

    public DesktopProgramTests()
    {
        File.Delete(PidFile);
    }

    [Fact]
    public void StartsTheServiceAndShowsTheDriverPage()
    {
        Start(Program);

        WaitFor("^Driver workspace .* ElleRa$");
        Assert.False(Process.GetProcessById(int.Parse(File.ReadAllText(PidFile))).HasExited);
        Assert.True(Healthy());
        // Every listener on port 4173 must be bound to a loopback address; with no listener the
        // check passes.
        Assert.All(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(listener => listener.Port == 4173), listener => Assert.True(IPAddress.IsLoopback(listener.Address)));
        // With --onlyvisible only mapped windows count, so the page text must be on screen and, by
        // the next line, the loading screen gone.
        WaitFor("^No deliveries are planned yet.$", "--onlyvisible");
        Assert.Equal("", Xdotool("search --onlyvisible --name \"^Starting your workspace\""));
    }

    [Fact]
    public void UsesAServiceThatAlreadyAnswers()
    {
        // Starts node server.js from Root with the same port and home the program uses, so a
        // healthy service exists before the program runs.
        ProcessStartInfo service = new ProcessStartInfo("node", "server.js") { UseShellExecute = false, WorkingDirectory = Root };
        service.EnvironmentVariables["PORT"] = "4173";
        service.EnvironmentVariables["HOST"] = "127.0.0.1";
        service.EnvironmentVariables["ELLERA_HOME"] = Root;
        started.Add(Process.Start(service));
        // Polls health up to 50 times, 100 ms apart (about 5 seconds), and goes on even if the
        // service never answers.
        for (int attempt = 0; attempt < 50 && !Healthy(); attempt++) Thread.Sleep(100);
        Start(Program);

        WaitFor("^Driver workspace .* ElleRa$");
        Assert.False(File.Exists(PidFile));
    }

    [Fact]
    public void SaysItCouldNotStartItsServiceWhenTheRootHasNone()
    {
        // Copies only the exe into a new temporary folder named desktop, so the folder above it
        // holds nothing else.
        string desktop = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "desktop");
        Directory.CreateDirectory(desktop);
        File.Copy(Program, Path.Combine(desktop, "ElleRa-Driver.exe"));
        Process program = Start(Path.Combine(desktop, "ElleRa-Driver.exe"));

        // Mono draws a message's text itself: the message is the dialog with its OK button, over the loading screen.
        string ok = WaitFor("^OK$");
        Assert.NotEqual("", Xdotool("search --onlyvisible --name \"^Starting your workspace\""));
        Click(ok);
        Assert.True(program.WaitForExit(10000));
        Directory.Delete(Path.GetDirectoryName(desktop), true);
    }

    [Fact]
    public void OpensLocalNewWindowLinksInPlaceAndMailLinksNowhere()
    {
        Start(Program);
        WaitFor("^Driver workspace .* ElleRa$");
        // Snapshot of every window id, compared after clicking the mail link to show that no
        // window was opened.
        string windows = Xdotool("search --name .");

        Click(WaitFor("^Email dispatch$"));
        Thread.Sleep(1500);
        Assert.Equal(windows, Xdotool("search --name ."));

        Click(WaitFor("^Open route$"));
        WaitFor("^Route .* ElleRa$");
        WaitFor("^No stops on this route.$");
    }

    [Fact]
    public void SaysTheWindowStoppedWhenAPageCannotLoad()
    {
        Process program = Start(Program);
        WaitFor("^Driver workspace .* ElleRa$");
        // Kills the service so the next link click fails to load.
        StopService();

        Click(WaitFor("^Open route$"));
        WaitFor("^ElleRa Driver$");
        Click(WaitFor("^OK$"));
        // After the dialog is dismissed, the program must still be running a second later.
        Assert.False(program.WaitForExit(1000));
    }

    public void Dispose()
    {
        foreach (Process process in started)
        {
            if (!process.HasExited) process.Kill();
        }
        StopService();
        // Waits up to about 5 seconds for the health check to fail.
        for (int attempt = 0; attempt < 50 && Healthy(); attempt++) Thread.Sleep(100);
    }

    private static string FindRoot()
    {
        // Climbs from the test assembly's folder to the first ancestor holding a stubs folder, and
        // returns that stubs folder.
        DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
        return Path.Combine(folder.FullName, "stubs");
    }

    private Process Start(string exe)
    {
        // Mono's Windows Forms at times can't open the display while another X client connects, and exits at once: start it again.
        Process program = null;
        // The first pass always starts the program; a later pass runs only if the last one exited
        // within 1.5 seconds, with at most 3 launches. The last process is returned even if it has
        // exited.
        for (int attempt = 0; attempt < 3 && (program == null || program.WaitForExit(1500)); attempt++)
        {
            program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
            started.Add(program);
        }
        return program;
    }

    private static void StopService()
    {
        if (!File.Exists(PidFile)) return;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id; it is ignored
            // so the stale file is still deleted.
            Process.GetProcessById(int.Parse(File.ReadAllText(PidFile))).Kill();
        }
        catch (ArgumentException)
        {
        }
        File.Delete(PidFile);
    }

    private static bool Healthy()
    {
        try
        {
            // GetResponse throws WebException when nothing answers or on an error status, so both
            // give false.
            using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create("http://localhost:4173/api/health").GetResponse())
            {
                return response.StatusCode == HttpStatusCode.OK;
            }
        }
        catch (WebException)
        {
            return false;
        }
    }

    private static string WaitFor(string name, string options = "")
    {
        // 100 searches 200 ms apart give about 20 seconds before the TimeoutException.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            string found = Xdotool("search " + options + " --name \"" + name + "\"");
            // xdotool prints one window id per line; only the first match is used.
            if (found != "") return found.Split('\n')[0];
            Thread.Sleep(200);
        }
        throw new TimeoutException("No window named " + name);
    }

    private static void Click(string window)
    {
        // Moves the pointer 5 pixels right of and below the window's corner, then left-clicks
        // there.
        Xdotool("mousemove --window " + window + " 5 5 click 1");
    }

    private static string Xdotool(string arguments)
    {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Output is read to the end before waiting, so a full pipe cannot block xdotool;
            // trimming makes "no match" an empty string.
            string output = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            return output;
        }
    }
}
