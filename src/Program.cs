using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Turns into a double-clickable DerinCraft.exe. The jar and game icon ride in
// as embedded resources; it unpacks them and starts the game with javaw, so
// there is no console window behind the game.
internal static class Program {
    [STAThread]
    private static void Main() {
        try {
            string jar = PrepareJar();
            string gameDir = Path.GetDirectoryName(jar);

            // jar is null only when the exe carries no jar and no earlier run left one.
            if (jar == null || !File.Exists(jar)) {
                MessageBox.Show("Launcher açılamadı. DerinCraft.exe dosyasını yeniden indir.",
                    "DerinCraft", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string javaw = FindJava();
            if (javaw == null) {
                MessageBox.Show("Java 21 bulunamadı. Java kurulunca DerinCraft açılır.",
                    "DerinCraft", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Detached, and its own working directory, so the game outlives this
            // exe and drops its logs and saves in one stable place.
            Process.Start(new ProcessStartInfo {
                FileName = javaw,
                Arguments = "--enable-preview -jar \"" + jar + "\"",
                WorkingDirectory = gameDir,
                UseShellExecute = false,
                CreateNoWindow = true
            });
        } catch (Exception ex) {
            // Anything unforeseen, including a failed Process.Start, reaches the player as a
            // message instead of a crash.
            MessageBox.Show(ex.Message, "DerinCraft", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Unpack the resources into the user's own AppData folder and run the game
    // from there.
    private static string PrepareJar() {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DerinCraft");
        Directory.CreateDirectory(dir);

        // Extract swallows its own failures, so a missing or locked icon never stops the launch.
        Extract("derincraft.ico", Path.Combine(dir, "derincraft.ico"));

        string canonical = Path.Combine(dir, "DerinCraft.jar");
        Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream("DerinCraft.jar");
        if (res == null) {
            // An older build may have left the jar behind and no copy to extract.
            return File.Exists(canonical) ? canonical : null;
        }
        using (res) {
            // Write beside it first. If the game is still running, the canonical
            // jar is locked and overwriting it fails outright, which would leave
            // this launch with nothing new.
            string staging = Path.Combine(dir, "DerinCraft-guncel.jar");
            try {
                using (FileStream fs = File.Create(staging)) res.CopyTo(fs);
            } catch (IOException) {
                // No staging copy could be written, so fall back to whatever jar an earlier run
                // left, or null.
                return File.Exists(canonical) ? canonical : null;
            }
            try {
                // Overwriting throws IOException while the running game holds the canonical jar;
                // the catch then launches the staging copy.
                File.Copy(staging, canonical, true);
                // A staging file that cannot be deleted does no harm; the next launch truncates
                // it.
                try { File.Delete(staging); } catch (Exception) { }
                return canonical;
            } catch (IOException) {
                // Still locked. Start from the copy just made; the next launch
                // finds the canonical file free again and catches it up.
                return staging;
            }
        }
    }

    private static void Extract(string resourceName, string dest) {
        using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
            // A missing resource is skipped without a message.
            if (res == null) return;
            try {
                using (FileStream fs = File.Create(dest)) res.CopyTo(fs);
            } catch (IOException) { }
        }
    }

    // javaw.exe: the same Java, without a console window behind the game.
    private static string FindJava() {
        string home = Environment.GetEnvironmentVariable("JAVA_HOME");
        string javaw = Javaw(home);
        if (javaw != null) return javaw;

        // JAVA_HOME can be missing. Walk the usual install spots, and among
        // several installs take the one whose folder name holds the newest version.
        foreach (string root in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }) {
            // GetFolderPath gives an empty string for a folder this machine lacks.
            if (string.IsNullOrEmpty(root)) continue;
            // Vendors are tried in this order, and the first vendor folder with a usable home wins
            // even if another vendor holds a newer Java.
            javaw = NewestJavaw(Path.Combine(root, "Microsoft"), "jdk*");
            if (javaw != null) return javaw;
            javaw = NewestJavaw(Path.Combine(root, "Java"), "*");
            if (javaw != null) return javaw;
            javaw = NewestJavaw(Path.Combine(root, "Eclipse Adoptium"), "*");
            if (javaw != null) return javaw;
        }

        string path = Environment.GetEnvironmentVariable("PATH");
        if (path == null) return null;
        foreach (string dir in path.Split(';')) {
            // An empty PATH entry yields a bare "javaw.exe", which is checked against the current
            // directory.
            string exe = Path.Combine(dir.Trim(), "javaw.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    // javaw.exe inside a Java home folder, or null when that folder is no JRE.
    private static string Javaw(string home) {
        if (string.IsNullOrEmpty(home)) return null;
        string javaw = Path.Combine(home, "bin", "javaw.exe");
        return File.Exists(javaw) ? javaw : null;
    }

    // javaw.exe of the newest folder name in a folder full of JDKs and JREs.
    private static string NewestJavaw(string parent, string pattern) {
        if (!Directory.Exists(parent)) return null;
        string[] homes = Directory.GetDirectories(parent, pattern);
        // Names compare by the numbers in them, so "jdk-21" sorts after "jdk-17.0.10" and
        // after Java 8's "jre1.8.0_391", whatever the letters before them.
        Array.Sort(homes, CompareVersions);
        // Walk back from the last name, skipping folders that hold no bin\javaw.exe.
        for (int i = homes.Length - 1; i >= 0; i--) {
            string javaw = Path.Combine(homes[i], "bin", "javaw.exe");
            if (File.Exists(javaw)) return javaw;
        }
        return null;
    }

    // Orders Java homes by the numbers in their folder names, one number at a time; names
    // with the same numbers keep their text order.
    private static int CompareVersions(string a, string b) {
        MatchCollection x = Regex.Matches(Path.GetFileName(a), "[0-9]+");
        MatchCollection y = Regex.Matches(Path.GetFileName(b), "[0-9]+");
        for (int i = 0; i < x.Count && i < y.Count; i++) {
            int c = long.Parse(x[i].Value).CompareTo(long.Parse(y[i].Value));
            if (c != 0) return c;
        }
        return x.Count != y.Count ? x.Count.CompareTo(y.Count) : string.Compare(a, b);
    }
}
