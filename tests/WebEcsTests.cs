/*
 * xUnit tests that run the built WebEcs under mono against a local site program on a data folder
 * they prepare. The tests judge WebEcs only by what it leaves behind: the capture, error and
 * status files in its working folder, and the accounts, inbox and outbox contents in the data
 * folder. Each test seeds data with StartSite, runs the program with Run, or with Start when it
 * must not wait, and checks results with Read and Files. Dispose stops the site, and CopyProgram
 * supplies a program copy with edited script values.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;

// Runs WebEcs as its users do: the website stand-in on a data folder made here, then
// "mono WebEcs.exe Key=Value ..." in a fresh working folder, and reads its four files.
public class WebEcsTests : IDisposable
{
    /// <summary>
    /// CallerFilePath gives this source file's path at build time, and two '..' steps go from the
    /// file through tests to the repository root. The tests therefore need the source tree where it
    /// was built.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(SourceFile(), "..", ".."));
    static readonly string Program = Path.Combine(Root, "src", "bin", "Debug", "net48", "WebEcs.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty data and working
    /// folders.
    /// </summary>
    readonly string data = NewFolder(), work = NewFolder();
    Process site;

    static string SourceFile([CallerFilePath] string file = "") => file;

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "webecs-" + Guid.NewGuid().ToString("N"))).FullName;

    // outbox: lines "file type MM/dd/yyyy status"; each file is written with its line as content.
    void StartSite(string accounts, string outbox = "")
    {
        File.WriteAllText(Path.Combine(data, "accounts.txt"), accounts);
        File.WriteAllText(Path.Combine(data, "outbox.txt"), outbox);
        Directory.CreateDirectory(Path.Combine(data, "outbox"));
        foreach (string line in outbox.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each outbox file is named by the first word of its line and holds the whole line, so
            // a test can check what was downloaded.
            File.WriteAllText(Path.Combine(data, "outbox", line.Split(' ')[0]), line);
        }
        // Standard output is redirected and read asynchronously in the next line, which keeps a
        // full output buffer from stalling the site.
        site = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs", "site", "bin", "Debug", "net10.0", "site.dll")}\" \"{data}\"") { RedirectStandardOutput = true });
        site.BeginOutputReadLine();
        // Polls the port 150 times at 200 ms, about 30 seconds, and returns once a connection
        // succeeds. If none does, the loop ends without an error and the test goes on.
        for (int attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                new TcpClient("127.0.0.1", 5180).Dispose();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
    }

    // RunMode=1 comes first, so that a RunMode given in arguments takes its place.
    Process Start(string arguments, string program = null) =>
        Process.Start(new ProcessStartInfo("mono", $"\"{program ?? Program}\" RunMode=1 {arguments}") { WorkingDirectory = work });

    /// <summary>
    /// Waits at most 120000 ms, two minutes, then kills the process and fails the test. Otherwise
    /// it returns the capture log, or "" if none was written.
    /// </summary>
    string Run(string arguments, string program = null)
    {
        using Process process = Start(arguments, program);
        if (!process.WaitForExit(120000))
        {
            process.Kill();
            Assert.Fail("WebEcs did not end by itself");
        }
        return Read("WebEcsCapture.txt");
    }

    /// <summary>
    /// Gives "" for a missing file, so asserting an empty error file means no error was written.
    /// </summary>
    string Read(string file) => File.Exists(Path.Combine(work, file)) ? File.ReadAllText(Path.Combine(work, file)) : "";

    /// <summary>
    /// Names are sorted so assertions do not depend on the order the directory lists them.
    /// </summary>
    string[] Files(string folder) => Directory.GetFiles(Path.Combine(work, folder)).Select(Path.GetFileName).Order().ToArray();

    public void Dispose()
    {
        if (site != null)
        {
            // Stopping and awaiting the site frees port 5180 for the next test's site.
            site.Kill();
            site.WaitForExit();
        }
    }

    // A copy of the program with its script file changed.
    static string CopyProgram(Action<XElement> change)
    {
        // Only the top-level files of the build folder are copied. Because WebScript.Load reads
        // the script beside the executable, the returned copy runs with the changed script.
        string copy = NewFolder();
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Program)))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }
        XDocument script = XDocument.Load(Path.Combine(copy, "WebScript.xml"));
        change(script.Root);
        script.Save(Path.Combine(copy, "WebScript.xml"));
        return Path.Combine(copy, "WebEcs.exe");
    }

    [Fact]
    public void LogsInToTestingUrlAndProductionUrl()
    {
        StartSite("billing secret\n");
        string capture = Run("TransmitMode=D UserName=billing Password=secret");
        Assert.Contains("Running in Testing Mode", capture);
        Assert.Contains("Setting the login edit box 'txtUserName' with user name 'billing'", capture);
        Assert.Contains("Setting the password edit box 'txtPassword' with the password", capture);
        Assert.Contains("Clicking the login button 'btnLogin'", capture);
        Assert.Contains("Login was successful", capture);
        Assert.Equal("", Read("WebEcsError.txt"));

        // Production mode goes to the script's Url: a copy of the program whose Url is this machine's site.
        capture = Run("TransmitMode=D UserName=billing Password=secret RunMode=0", CopyProgram(script => script.Element("Url").Value = script.Element("TestingUrl").Value));
        Assert.Contains("Running in Production Mode", capture);
        Assert.Contains("Login was successful", capture);
    }

    [Fact]
    public void RefusedLoginsEndWithLoginError()
    {
        StartSite("billing secret\n");
        // The constructor clears the error file each run, so each Read shows only that run's
        // error; all three refusals use code 5 with different messages.
        Run("TransmitMode=D UserName=billing Password=wrong");
        Assert.Equal("ErrorCode=5\nErrorMessage=Login failed, Invalid username and/or password!\n", Read("WebEcsError.txt"));
        Run("TransmitMode=D UserName=billing Password=");
        Assert.Equal("ErrorCode=5\nErrorMessage=Login failed, password was seen as blank!\n", Read("WebEcsError.txt"));
        Run("TransmitMode=D UserName= Password=secret");
        Assert.Equal("ErrorCode=5\nErrorMessage=Login failed, validation error!\n", Read("WebEcsError.txt"));
    }

    [Fact]
    public void UnreachableSiteWritesUrlAccessError()
    {
        using Process process = Start("TransmitMode=D UserName=billing Password=secret");
        // No site is running here. The loop polls every 100 ms for up to 60 seconds until the
        // error file has a message, then kills the process instead of waiting for it to end.
        for (int wait = 0; wait < 600 && !Read("WebEcsError.txt").Contains("ErrorMessage"); wait++)
        {
            Thread.Sleep(100);
        }
        process.Kill();
        Assert.StartsWith("ErrorCode=3\n", Read("WebEcsError.txt"));
        Assert.Contains("The URL could not be retrieved", Read("WebEcsActivity.txt"));
    }

    [Fact]
    public void ChangesExpiredPasswordAndGoesOn()
    {
        // Each account is marked expired so that the first login leads to a password change.
        StartSite("old3 norrimex3 expired\nold9 norrimex9 expired\nother secret expired\noffice Vt7q2 expired\n");
        string capture = Run("TransmitMode=D UserName=old3 Password=norrimex3");
        // The expired marker is gone from the rewritten line. The status file gets PasswordChange
        // before the counters Main appends.
        Assert.Contains("old3 norrimex4\n", File.ReadAllText(Path.Combine(data, "accounts.txt")));
        Assert.Equal("PasswordChange=norrimex4\nFilesUploaded=0\nFilesDownloaded=0\n", Read("WebEcsStatus.txt"));
        Assert.Contains("Clicking on the link 'Download Files'", capture);

        // The expected new passwords show the program's rule: norrimex3 becomes norrimex4, while
        // norrimex9 and secret both become norrimex1.
        Run("TransmitMode=D UserName=old9 Password=norrimex9");
        Assert.StartsWith("PasswordChange=norrimex1\n", Read("WebEcsStatus.txt"));
        Run("TransmitMode=D UserName=other Password=secret");
        Assert.StartsWith("PasswordChange=norrimex1\n", Read("WebEcsStatus.txt"));

        // The new password is made from the script's prefix, not one fixed in the program.
        Run("TransmitMode=D UserName=office Password=Vt7q2", CopyProgram(script => script.SetElementValue("NewPasswordPrefix", "Vt7q")));
        Assert.StartsWith("PasswordChange=Vt7q3\n", Read("WebEcsStatus.txt"));
        Assert.Contains("office Vt7q3\n", File.ReadAllText(Path.Combine(data, "accounts.txt")));

        // The first run left old3 with norrimex4 and no expired marker, so logging in with
        // NewPassword succeeds directly.
        capture = Run("TransmitMode=D UserName=old3 Password=norrimex3 NewPassword=norrimex4");
        Assert.Contains("Setting the password edit box 'txtPassword' with the new password", capture);
        Assert.Contains("Login was successful", capture);
        Assert.Equal("", Read("WebEcsError.txt"));
    }

    [Fact]
    public void UploadsFiveClaimFilesAndKeepsTrackingNumber()
    {
        StartSite("billing secret\n");
        Directory.CreateDirectory(Path.Combine(work, "upload"));
        // Six claims are made while the site's upload page has five file inputs. The test expects
        // five sent in one batch and the sixth left in the upload folder.
        string[] claims = Enumerable.Range(1, 6).Select(n => $"claim{n}.ecs").ToArray();
        foreach (string claim in claims)
        {
            File.WriteAllText(Path.Combine(work, "upload", claim), "ISA*" + claim);
        }
        Run("TransmitMode=U UserName=billing Password=secret");
        string batch = Assert.Single(Directory.GetDirectories(Path.Combine(data, "inbox")));
        string[] sent = Directory.GetFiles(batch).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(5, sent.Length);
        Assert.Equal("ISA*" + sent[0], File.ReadAllText(Path.Combine(batch, sent[0])));
        Assert.Equal(claims, sent.Concat(Files("upload")).Order());
        // The tracking number in the status file must equal the batch folder the site named.
        Assert.Equal($"TrackingNumber={Path.GetFileName(batch)}\nFilesUploaded=5\nFilesDownloaded=0\n", Read("WebEcsStatus.txt"));
    }

    /// <summary>
    /// Holds New 999, 277CA and 835 rows plus an already-downloaded 999 row dated before the
    /// others.
    /// </summary>
    const string Outbox = "R1.999 999 12/01/2026 New\nR2.277 277CA 12/03/2026 New\nRA.835 835 12/02/2026 New\nOLD.999 999 11/20/2026 Downloaded\n";

    [Fact]
    public void DownloadsNewReportFilesThenLogsOff()
    {
        StartSite("billing secret\n", Outbox);
        string capture = Run("TransmitMode=D UserName=billing Password=secret");
        // Mode D fetches only New 999 and 277CA files. The second run finds none, because the
        // first run's downloads were marked Downloaded.
        Assert.Equal(new[] { "R1.999", "R2.277" }, Files("download"));
        Assert.Equal("R1.999 999 12/01/2026 New", File.ReadAllText(Path.Combine(work, "download", "R1.999")));
        Assert.Equal("FilesUploaded=0\nFilesDownloaded=2\n", Read("WebEcsStatus.txt"));
        Assert.Contains("Logging off from Medicaid Vermont Website", capture);

        Run("TransmitMode=D UserName=billing Password=secret");
        Assert.Empty(Files("download"));
        Assert.Equal("FilesUploaded=0\nFilesDownloaded=0\n", Read("WebEcsStatus.txt"));
    }

    [Fact]
    public void DownloadsFilesDatedInRangeWhetherNewOrNot()
    {
        StartSite("billing secret\n", Outbox);
        // With a date range, status no longer matters: OLD.999 (11/20) and R1.999 (12/01) fall
        // inside it, R2.277 (12/03) does not, and RA.835 is excluded by type.
        Run("TransmitMode=D UserName=billing Password=secret DownloadFrom=11/19/2026 DownloadThru=12/01/2026");
        Assert.Equal(new[] { "OLD.999", "R1.999" }, Files("download"));
    }

    [Fact]
    public void DownloadsRemittanceFilesOnly()
    {
        StartSite("billing secret\n", Outbox);
        Run("TransmitMode=R UserName=billing Password=secret");
        Assert.Equal(new[] { "RA.835" }, Files("download"));
    }

    [Fact]
    public void UploadsThenDownloadsInOneRun()
    {
        StartSite("billing secret\n", Outbox);
        Directory.CreateDirectory(Path.Combine(work, "upload"));
        File.WriteAllText(Path.Combine(work, "upload", "claim.ecs"), "ISA*");
        Run("TransmitMode=UD UserName=billing Password=secret");
        Assert.Equal("claim.ecs", Path.GetFileName(Directory.GetFiles(Path.Combine(data, "inbox"), "*", SearchOption.AllDirectories).Single()));
        Assert.Equal(new[] { "R1.999", "R2.277" }, Files("download"));
        // The inbox starts empty, so the single upload gets tracking number 0000000001.
        Assert.Equal("TrackingNumber=0000000001\nFilesUploaded=1\nFilesDownloaded=2\n", Read("WebEcsStatus.txt"));
    }
}
