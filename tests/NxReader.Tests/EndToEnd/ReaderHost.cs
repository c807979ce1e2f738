using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;

namespace NxReader.Tests.EndToEnd;

/// <summary>
/// The example host started on 127.0.0.1 with a temporary data folder, and Debian's headless chromium driving it.
/// One of each for all end-to-end tests; each test reads its own book.
/// </summary>
public sealed class ReaderHost : IDisposable
{
    /// <summary>
    /// From tests/NxReader.Tests/bin/Debug/net10.0/, five levels up is the repository root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private readonly Process _host;
    /// <summary>
    /// A fresh profile folder per run keeps no browser state from earlier runs. Dispose deletes it.
    /// </summary>
    private readonly string _profile = Directory.CreateTempSubdirectory("nxreader-chromium-").FullName;

    public ReaderHost()
    {
        DataDirectory = Directory.CreateTempSubdirectory("nxreader-e2e-").FullName;
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        // The output folder's parent is the configuration, e.g. "Debug" in bin/Debug/net10.0. The
        // host therefore runs from the same configuration's build, which must already exist.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var project = Path.Combine(Root, "examples/NxReader.Host");
        _host = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(project, "bin", configuration, "net10.0", "NxReader.Host.dll"), "--urls", BaseUrl, "--NxReader:DataDirectory", DataDirectory, "--Ai:digest:ApiKey", "stand-in" },
            WorkingDirectory = project,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Standard output is still drained so the host never blocks on a full pipe. Only standard
        // error is echoed.
        _host.OutputDataReceived += (_, _) => { };
        _host.ErrorDataReceived += (_, e) => { if (e.Data is not null) Console.Error.WriteLine("[host] " + e.Data); };
        _host.BeginOutputReadLine();
        _host.BeginErrorReadLine();
        // The browser starts only once the host answers.
        WaitUntilServing();

        var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
        // A fixed window size keeps the page layout, and so the page counts, the same between
        // runs.
        options.AddArguments("--headless=new", "--no-sandbox", "--disable-gpu", "--disable-dev-shm-usage", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--no-first-run", "--window-size=1280,800", "--user-data-dir=" + _profile);
        var service = ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver");
        service.SuppressInitialDiagnosticInformation = true;
        Driver = new ChromeDriver(service, options, TimeSpan.FromSeconds(60));
    }

    public string DataDirectory { get; }

    public string BaseUrl { get; }

    public ChromeDriver Driver { get; }

    /// <summary>
    /// Order matters: close the browser, then the host with its child processes, then the folders
    /// once nothing holds files in them.
    /// </summary>
    public void Dispose()
    {
        Driver.Quit();
        _host.Kill(entireProcessTree: true);
        _host.WaitForExit();
        Directory.Delete(DataDirectory, recursive: true);
        Directory.Delete(_profile, recursive: true);
    }

    /// <summary>Waits (up to 20 s) until <paramref name="condition"/> gives a value other than null or false.</summary>
    public T WaitFor<T>(Func<IWebDriver, T> condition, int seconds = 20)
    {
        var wait = new WebDriverWait(Driver, TimeSpan.FromSeconds(seconds));
        // These exceptions let conditions retry on a half-rendered DOM. Missing or stale elements
        // raise WebDriverException, int.Parse raises FormatException, a counter without '/' raises
        // IndexOutOfRangeException, and Single or First raise InvalidOperationException when
        // nothing or too much matches.
        wait.IgnoreExceptionTypes(typeof(WebDriverException), typeof(FormatException), typeof(IndexOutOfRangeException), typeof(InvalidOperationException));
        return wait.Until(condition);
    }

    public string Text(string css) => Driver.FindElement(By.CssSelector(css)).Text;

    /// <summary>
    /// Retries until the element exists and accepts the click.
    /// </summary>
    public void Click(string css) => WaitFor(d => { d.FindElement(By.CssSelector(css)).Click(); return true; });

    /// <summary>Opens a reader route and waits until the frame shows <paramref name="expectedText"/>.</summary>
    public void OpenReader(string bookId, int chapter = 0, string expectedText = "")
    {
        Driver.Navigate().GoToUrl($"{BaseUrl}/read/ebook/{bookId}/{chapter}");
        // The default empty expectedText is always contained, so then this only waits for the
        // status bar.
        WaitFor(d => FrameText().Contains(expectedText) && d.FindElements(By.CssSelector(".reader-status-bar")).Count > 0);
    }

    /// <summary>Runs <paramref name="read"/> inside the reader frame.</summary>
    public T InFrame<T>(Func<IWebDriver, T> read)
    {
        Driver.SwitchTo().Frame(Driver.FindElement(By.CssSelector("iframe.reader-frame")));
        try
        {
            return read(Driver);
        }
        finally
        {
            // Without this, every later lookup would search the frame's document instead of the
            // shell's.
            Driver.SwitchTo().DefaultContent();
        }
    }

    public string FrameText() => InFrame(d => d.FindElement(By.Id("columnsContainer")).Text);

    /// <summary>The status bar's chapter and page counters, e.g. ("1/2", "3/7").</summary>
    public (string Chapter, string Page) Status() => (Text(".status-chapter"), Text(".status-page"));

    /// <summary>The current page and the page count of the status bar's page counter.</summary>
    public (int Page, int Pages) Page()
    {
        // "3/7" gives (3, 7). Until the counter has that shape, Split or Parse throws and WaitFor
        // retries.
        var parts = Text(".status-page").Split('/');
        return (int.Parse(parts[0]), int.Parse(parts[1]));
    }

    /// <summary>Presses a key inside the reader frame.</summary>
    public void PressInFrame(string key) => InFrame(d =>
    {
        d.SwitchTo().ActiveElement();
        // Focuses the frame's body so the key goes to the reader's key handler. The tabIndex of -1
        // makes the body focusable.
        Script("window.focus(); document.body.tabIndex = -1; document.body.focus();");
        new OpenQA.Selenium.Interactions.Actions(d).SendKeys(key).Perform();
        return true;
    });

    /// <summary>Presses a key in the frame until <paramref name="condition"/> holds (a chapter turn is debounced).</summary>
    public void PressInFrameUntil(string key, Func<bool> condition)
    {
        // At most six presses of 3 s each: attempts 0 to 4 swallow the timeout, and the sixth
        // timeout propagates.
        for (var attempt = 0; ; attempt++)
        {
            PressInFrame(key);
            try
            {
                WaitFor(_ => condition(), seconds: 3);
                return;
            }
            catch (WebDriverTimeoutException) when (attempt < 5)
            {
            }
        }
    }

    /// <summary>Opens the header menu and clicks the item with <paramref name="text"/>.</summary>
    public void Menu(string text)
    {
        Click("button.reader-action-btn--menu");
        // Matches on Contains, so the text must pick out exactly one item or Single keeps failing.
        WaitFor(d => d.FindElements(By.CssSelector("[role=menuitem]")).Single(i => i.Text.Contains(text))).Click();
    }

    public object? Script(string script, params object[] args) => Driver.ExecuteScript(script, args);

    /// <summary>Sets an input's value and raises its change event, as a click on a range input does.</summary>
    public void Change(string css, string value)
        => Script("var e = document.querySelector(arguments[0]); e.value = arguments[1]; e.dispatchEvent(new Event('change', { bubbles: true }));", css, value);

    private void WaitUntilServing()
    {
        using var http = new HttpClient();
        // Connection failures are retried for 60 s, then rethrown. A host that exits stops the
        // wait at once with its exit code.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            if (_host.HasExited)
                throw new InvalidOperationException("The example host stopped with code " + _host.ExitCode);
            try
            {
                // .Result wraps a connection failure in AggregateException, hence the type caught
                // below.
                if (http.GetAsync(BaseUrl).Result.IsSuccessStatusCode)
                    return;
            }
            catch (AggregateException) when (DateTime.UtcNow < until)
            {
            }

            Thread.Sleep(200);
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The listener is released on return so the host can
        // bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// xUnit shares one ReaderHost across every class in this collection and runs their tests one at a
/// time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class EndToEndCollection : ICollectionFixture<ReaderHost>
{
    public const string Name = "End to end";
}
