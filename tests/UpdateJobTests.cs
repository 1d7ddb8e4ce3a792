using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class UpdateJobTests
{
    const string VersionFile = @"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt";
    static readonly string Root = AppContext.BaseDirectory + "../../../../";

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port; the listener is stopped at once so the
    /// port can be handed to a server.
    /// </summary>
    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Process Mono(string folder, params string[] args)
    {
        return Process.Start(new ProcessStartInfo("mono", args) { WorkingDirectory = folder, RedirectStandardOutput = true });
    }

    // Runs the program in folder against the stand-in (version 2, files a and b), named by lastebysurl.txt or,
    // when the first attempt is to fail, by the config. Returns the stand-in's output.
    static string Run(string folder, string installedVersion, bool firstAttemptFails)
    {
        int port = FreePort();
        // The second free port has no server listening, so any request sent to nothing fails.
        string stub = "http://127.0.0.1:" + port + "/", nothing = "http://127.0.0.1:" + FreePort() + "/", bin = Root + "src/bin/Debug/net48/";
        Directory.CreateDirectory(folder + "/files");
        Directory.CreateDirectory(folder + "/save");
        File.WriteAllBytes(folder + "/files/a", new byte[] { 0, 255 });
        File.WriteAllText(folder + "/files/b", "b");
        // On a Unix file system the backslashes and colon are plain name characters, so this is
        // one file in folder whose name is the whole Windows path.
        File.WriteAllText(folder + "/" + VersionFile, installedVersion);
        File.WriteAllText(folder + @"/C:\EBYSEIMZA\lastebysurl.txt", (firstAttemptFails ? nothing : stub) + "ebys");
        File.Copy(bin + "JavaSignUpdater.exe", folder + "/JavaSignUpdater.exe");
        File.WriteAllText(folder + "/JavaSignUpdater.exe.config", File.ReadAllText(bin + "JavaSignUpdater.exe.config")
            .Replace("http://updates.signservice.example/", firstAttemptFails ? stub : nothing));

        using Process server = Mono(folder, Root + "stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe", stub, "files", "2", "save/");
        for (int tries = 0; tries < 50; tries++)
            try { new TcpClient("127.0.0.1", port).Dispose(); break; } catch (SocketException) { Thread.Sleep(200); }
        bool exited = Mono(folder, "JavaSignUpdater.exe").WaitForExit(60000);
        server.Kill();
        Assert.True(exited);
        return server.StandardOutput.ReadToEnd().Trim();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DownloadsNamedFilesAndRecordsNewVersion(bool firstAttemptFails)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Environment.MachineName + " 1", Run(folder, "1", firstAttemptFails));
        // Bytes 0 and 255 are not valid UTF-8, so this checks a byte-exact copy.
        Assert.Equal(new byte[] { 0, 255 }, File.ReadAllBytes(folder + "/save/a"));
        Assert.Equal("b", File.ReadAllText(folder + "/save/b"));
        Assert.Equal("2", File.ReadAllText(folder + "/" + VersionFile));
    }

    [Fact]
    public void DownloadsNothingWhenVersionIsCurrent()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Environment.MachineName + " 2", Run(folder, "2", false));
        Assert.Empty(Directory.GetFiles(folder + "/save"));
        Assert.Equal("2", File.ReadAllText(folder + "/" + VersionFile));
    }
}
