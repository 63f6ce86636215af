/*
 * Tests a launcher program by calling its private static methods through reflection and by running
 * its exe under mono. Each test gets a fresh temp folder set as XDG_CONFIG_HOME, and the tests
 * expect the launcher's DerinCraft folder inside it. The constructor sets this up, and Dispose
 * restores the three variables and deletes the folder. Helpers build fake Java homes and find the
 * stubs folder with the expected jar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// These tests set JAVA_HOME, PATH and XDG_CONFIG_HOME for the whole process, so none may overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Program's methods are private: they are called by reflection on the type the exe holds.
public class LauncherTests : IDisposable {
    /// <summary>
    /// With throwOnError set to true, a missing Program type fails the type initializer at once
    /// rather than giving null later.
    /// </summary>
    private static readonly Type program = Assembly.Load("DerinCraft").GetType("Program", true);
    private static readonly string[] variables = { "JAVA_HOME", "PATH", "XDG_CONFIG_HOME" };
    /// <summary>
    /// Captured when the instance is built, before the constructor changes XDG_CONFIG_HOME, so
    /// Dispose can restore the starting values; a null value unsets the variable again.
    /// </summary>
    private readonly string[] saved = Array.ConvertAll(variables, Environment.GetEnvironmentVariable);
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
    /// folder.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "derincraft-" + Guid.NewGuid().ToString("N"));
    private readonly string dir, canonical, staging;

    public LauncherTests() {
        dir = Path.Combine(temp, "DerinCraft");
        canonical = Path.Combine(dir, "DerinCraft.jar");
        staging = Path.Combine(dir, "DerinCraft-guncel.jar");
        Directory.CreateDirectory(dir);
        // With the config root at temp, every expected path becomes temp/DerinCraft/...
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp);
    }

    public void Dispose() {
        for (int i = 0; i < variables.Length; i++) Environment.SetEnvironmentVariable(variables[i], saved[i]);
        // An IOException during deletion is ignored, so cleanup alone never fails a test.
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    private static object Call(string name, params object[] args) {
        // GetMethod gives null for a wrong name, and Invoke wraps any exception the method throws
        // in TargetInvocationException.
        return program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    // The repository's stubs/ folder, above the test output.
    private static string Stubs() {
        string up = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(up, "stubs"))) up = Path.GetDirectoryName(up.TrimEnd('/'));
        return Path.Combine(up, "stubs");
    }

    private static byte[] GameJar() {
        return File.ReadAllBytes(Path.Combine(Stubs(), "DerinCraft.jar"));
    }

    // Makes temp/home/bin, with javaw.exe in it when present is set, and gives that javaw.exe's path.
    private string Javaw(string home, bool present) {
        string bin = Path.Combine(temp, home, "bin");
        Directory.CreateDirectory(bin);
        // The file is left empty, since the tests only need it to exist.
        if (present) File.WriteAllText(Path.Combine(bin, "javaw.exe"), "");
        return Path.Combine(bin, "javaw.exe");
    }

    [Fact]
    public void ExeUnpacksTheGameAndStartsItThere() {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DerinCraft.exe");
        // The exe path is quoted in case it holds spaces; UseShellExecute must be false for
        // EnvironmentVariables to apply, and the child also inherits the XDG_CONFIG_HOME set by
        // the constructor.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["JAVA_HOME"] = Path.Combine(Stubs(), "java");
        using (Process launcher = Process.Start(start)) {
            // 120000 ms is two minutes.
            Assert.True(launcher.WaitForExit(120000), "DerinCraft.exe did not exit");
            Assert.Equal(0, launcher.ExitCode);
        }
        Assert.Equal(GameJar(), File.ReadAllBytes(canonical));
        Assert.True(File.Exists(Path.Combine(dir, "derincraft.ico")));

        // The game runs detached: poll until its log line is whole, then give up.
        string log = Path.Combine(dir, "derincraft.log"), line = "";
        var clock = Stopwatch.StartNew();
        // Checks every 100 ms for up to 60 seconds, waiting for a trailing newline so a
        // half-written line is never asserted on.
        while (!line.EndsWith("\n") && clock.Elapsed < TimeSpan.FromSeconds(60)) {
            Thread.Sleep(100);
            if (File.Exists(log)) line = File.ReadAllText(log);
        }
        Assert.Contains("jar=" + canonical + " dir=" + dir, line);
        Assert.Contains("--enable-preview", line);
    }

    [Fact]
    public void FindJavaTakesJavaHomeFirst() {
        string javaw = Javaw("home", true);
        Environment.SetEnvironmentVariable("JAVA_HOME", Path.Combine(temp, "home"));
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Javaw("path", true)));
        // PATH also holds a javaw.exe, so this shows JAVA_HOME is checked before PATH.
        Assert.Equal(javaw, Call("FindJava"));
    }

    [Fact]
    public void FindJavaFallsThroughToTheFirstPathEntryHoldingJavaw() {
        Javaw("home", false);
        Environment.SetEnvironmentVariable("JAVA_HOME", Path.Combine(temp, "home"));
        string first = Javaw("first", true);
        // Entries are joined with ';'; the first entry has no javaw.exe, so the second must be
        // chosen over the third.
        Environment.SetEnvironmentVariable("PATH", string.Join(";", Path.GetDirectoryName(Javaw("empty", false)),
            Path.GetDirectoryName(first), Path.GetDirectoryName(Javaw("second", true))));
        Assert.Equal(first, Call("FindJava"));
    }

    [Fact]
    public void FindJavaGivesNullWithNoJava() {
        // temp/home is never created here.
        Environment.SetEnvironmentVariable("JAVA_HOME", Path.Combine(temp, "home"));
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Javaw("path", false)));
        Assert.Null(Call("FindJava"));
    }

    [Fact]
    public void NewestJavawTakesTheNewestHomeThatHoldsJavaw() {
        Javaw("Microsoft/jdk-17.0.10", true);
        string newest = Javaw("Microsoft/jdk-21.0.2", true);
        Javaw("Microsoft/jdk-22", false);
        Javaw("Microsoft/zulu-99", true);
        // "jdk*" leaves out zulu-99, jdk-22 is skipped for lacking javaw.exe, and 21.0.2 beats
        // 17.0.10.
        Assert.Equal(newest, Call("NewestJavaw", Path.Combine(temp, "Microsoft"), "jdk*"));
        // A folder that does not exist gives null rather than throwing.
        Assert.Null(Call("NewestJavaw", Path.Combine(temp, "Java"), "*"));
        // Java 8's "jre1.8.0_391" sorts after "jdk-21" as text, but is the older Java.
        Javaw("Java/jre1.8.0_391", true);
        string java21 = Javaw("Java/jdk-21", true);
        Assert.Equal(java21, Call("NewestJavaw", Path.Combine(temp, "Java"), "*"));
    }

    [Fact]
    public void PrepareJarUnpacksTheJarAndIcon() {
        Assert.Equal(canonical, Call("PrepareJar"));
        Assert.Equal(GameJar(), File.ReadAllBytes(canonical));
        Assert.False(File.Exists(staging));
        Assert.True(File.Exists(Path.Combine(dir, "derincraft.ico")));
    }

    [Fact]
    public void PrepareJarStartsTheStagingCopyWhileTheGameHoldsTheJar() {
        File.WriteAllText(canonical, "old");
        // FileShare.Read stops any writer, so the canonical jar cannot be replaced.
        using (new FileStream(canonical, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            Assert.Equal(staging, Call("PrepareJar"));
        }
        Assert.Equal(GameJar(), File.ReadAllBytes(staging));
    }

    [Fact]
    public void PrepareJarFallsBackToTheEarlierJarWhenNoCopyCanBeWritten() {
        // FileShare.None blocks every write to the staging name as well.
        using (new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None)) {
            // No earlier jar: nothing to start, and Main says so.
            Assert.Null(Call("PrepareJar"));
            File.WriteAllText(canonical, "old");
            Assert.Equal(canonical, Call("PrepareJar"));
        }
        // The fallback leaves the earlier jar untouched.
        Assert.Equal("old", File.ReadAllText(canonical));
    }
}
