/*
 * Exercises the static SimpleWebServer and its Program entry point end to end over real loopback
 * sockets. Each test instance builds a temporary site directory with an index page and build
 * files, puts one extra file a level above it, picks a free port and captures console output.
 * Tests call StartServer, which starts the server and waits until the port accepts connections,
 * then send requests through Get and read headers through Header. Dispose stops the server,
 * restores the console and deletes the whole temporary tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

using Unity.Automation.Players.WebGL;

// The server is static, so all of its tests stay in this one class, which xunit runs one test at a time.
public class ServerTests : IDisposable
{
    /// <summary>
    /// A random name under the temp directory gives each test instance its own tree.
    /// </summary>
    private readonly string m_Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string m_SourceDir;
    private readonly int m_Port;
    private readonly HttpClient m_Client = new HttpClient();
    private readonly StringWriter m_Console = new StringWriter();
    private readonly TextWriter m_OldConsole = Console.Out;

    public ServerTests()
    {
        m_SourceDir = Path.Combine(m_Root, "site");
        Directory.CreateDirectory(m_SourceDir);
        File.WriteAllText(Path.Combine(m_SourceDir, "index.html"), "<html>index</html>");
        foreach (var name in new[] { "a.wasm", "a.js.gz", "a.data.gz", "a.data.br" })
            File.WriteAllText(Path.Combine(m_SourceDir, name), name);
        // This file lies outside the served directory, so the not-found test can check that a
        // traversal path does not reach it.
        File.WriteAllText(Path.Combine(m_Root, "secret.txt"), "secret");

        // Binding to port 0 lets the system choose a free port. The probe is stopped so the server
        // can bind that same port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        m_Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // Server log lines go to this writer, so tests can assert on them. The previous writer,
        // saved when the fields were set, is put back in Dispose.
        Console.SetOut(m_Console);
    }

    public void Dispose()
    {
        SimpleWebServer.Stop();
        Console.SetOut(m_OldConsole);
        Directory.Delete(m_Root, true);
    }

    private void StartServer()
    {
        SimpleWebServer.Start(m_SourceDir, m_Port);
        // Polls up to 100 times at 50 ms, about five seconds. If the port never opens, the method
        // returns anyway and the test's first request fails instead.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", m_Port).Close();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
    }

    private HttpResponseMessage Get(string path, string range = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost:" + m_Port + path);
        if (range != null)
            request.Headers.Add("Range", range);
        return m_Client.Send(request);
    }

    private static string Header(HttpResponseMessage response, string name)
    {
        // Content-Type and Content-Encoding sit in the content headers, not the response headers,
        // so both collections are checked. NonValidated reads values without parsing them. A null
        // result lets tests assert that a header is absent.
        if (response.Headers.NonValidated.TryGetValues(name, out var values) || response.Content.Headers.NonValidated.TryGetValues(name, out values))
            return values.ToString();
        return null;
    }

    [Fact]
    public void Root_ServesIndexWithNoCacheAndCrossOriginHeaders_AndLogsIt()
    {
        StartServer();

        var response = Get("/");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("<html>index</html>", new StreamReader(response.Content.ReadAsStream()).ReadToEnd());
        Assert.Equal("no-cache, no-store, must-revalidate", Header(response, "Cache-Control"));
        Assert.Equal("no-cache", Header(response, "Pragma"));
        Assert.Equal("0", Header(response, "Expires"));
        Assert.Equal("same-origin", Header(response, "Cross-Origin-Opener-Policy"));
        Assert.Equal("require-corp", Header(response, "Cross-Origin-Embedder-Policy"));
        Assert.Equal("cross-origin", Header(response, "Cross-Origin-Resource-Policy"));
        // A request without a Range header gets no Accept-Ranges. RangeRequest_GetsAcceptRanges
        // covers the opposite case.
        Assert.Null(Header(response, "Accept-Ranges"));
        Assert.Contains("Starting web server at http://localhost:" + m_Port + "/", m_Console.ToString());
        Assert.Contains("Handling request: /", m_Console.ToString());
    }

    [Fact]
    public void BuildFiles_GetTheirContentTypeAndEncoding()
    {
        StartServer();

        var expected = new[]
        {
            ("/a.wasm", "application/wasm", null),
            ("/a.js.gz", "application/javascript", "gzip"),
            ("/a.data.gz", "application/gzip", "gzip"),
            ("/a.data.br", "application/octet-stream", "br"),
        };
        foreach (var (path, contentType, encoding) in expected)
        {
            var response = Get(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(contentType, Header(response, "Content-Type"));
            Assert.Equal(encoding, Header(response, "Content-Encoding"));
            // Only paths containing ".js" expect the opener-policy header. For example, /a.wasm
            // expects null here, while /a.js.gz expects "same-origin".
            Assert.Equal(path.Contains(".js") ? "same-origin" : null, Header(response, "Cross-Origin-Opener-Policy"));
        }
    }

    [Fact]
    public void RangeRequest_GetsAcceptRanges()
    {
        StartServer();

        Assert.Equal("bytes", Header(Get("/index.html", "bytes=0-3"), "Accept-Ranges"));
    }

    [Fact]
    public void MissingFileAndPathOutsideSource_AreNotFound()
    {
        StartServer();

        Assert.Equal(HttpStatusCode.NotFound, Get("/missing.html").StatusCode);
        // %2f is an encoded slash, so this path points one level above the served directory, at
        // secret.txt.
        Assert.Equal(HttpStatusCode.NotFound, Get("/..%2fsecret.txt").StatusCode);
        Assert.Contains("Not found.", m_Console.ToString());
    }

    [Fact]
    public void Stop_ClosesThePort_AndStartWhileRunningThrows()
    {
        StartServer();

        // Assert.Throws matches the exact type, so Start must throw a plain Exception when the
        // server is already running.
        Assert.Throws<Exception>(() => SimpleWebServer.Start(m_SourceDir, m_Port));
        SimpleWebServer.Stop();

        // Once the server is stopped, nothing listens on the port and the connection is refused.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", m_Port));
    }

    [Fact]
    public void Main_WithNoArguments_PrintsUsageAndReturnsOne()
    {
        Assert.Equal(1, Program.Main(new string[0]));
        Assert.Contains("usage: SimpleWebServer.exe source_directory [port] [pid]", m_Console.ToString());
    }

    [Fact]
    public void Program_ExitsWhenTheGivenProcessDies()
    {
        // The watched process's id is passed to the server as its third argument, after the
        // directory and port.
        var watched = Process.Start("sleep", "60");
        var server = new Process();
        server.StartInfo = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { typeof(Program).Assembly.Location, m_SourceDir, m_Port.ToString(), watched.Id.ToString() },
            RedirectStandardOutput = true,
        };
        server.Start();
        try
        {
            // Reading the first line blocks until the server has logged its startup.
            Assert.Equal("Starting web server at http://localhost:" + m_Port + "/", server.StandardOutput.ReadLine());

            watched.Kill();

            // Gives the server ten seconds to notice that the watched process is gone and exit.
            Assert.True(server.WaitForExit(10000));
            Assert.Contains("Associated process has died. Exiting server.", server.StandardOutput.ReadToEnd());
            Assert.Equal(0, server.ExitCode);
        }
        finally
        {
            // Kills the server if an assertion failed while it was still running, so no process is
            // left behind.
            if (!server.HasExited)
                server.Kill();
        }
    }
}
