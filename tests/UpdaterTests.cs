/*
 * Tests the updater exe in two ways: by starting the built exe under Mono with command-line
 * arguments and reading its exit code, output and result files, and by calling
 * Package.FromManifest, Updater.Check and Updater.Apply through reflection on the loaded assembly.
 * Each test gets a fresh temporary root holding an install folder and a data folder. The
 * constructor points Updater's static fields and the JALSARELCADLAB_DATA variable at that root
 * before any call. Packages for the direct calls are built in memory from a manifest and an entry
 * map, which skips the signature check. Exit codes 0, 1 and 2 mean kept, refused and rolled back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// SelsaNo.exe's jobs: run as users run it (the built exe under Mono), and behind the signature, which no
/// package made here can pass, through Package.FromManifest and Updater's Check and Apply. One class, so
/// the tests that set Updater's static fields run one at a time.
public class UpdaterTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly Assembly SelsaNo = Assembly.LoadFrom(Path.Combine(Bin, "SelsaNo.exe"));
    static readonly Type Updater = SelsaNo.GetType("Updater"), Package = SelsaNo.GetType("Package");
    const string Program = "JalsarelCADLab.exe";
    static readonly byte[] StandIn = File.ReadAllBytes(Path.Combine(Bin, Program)), Old = { 1, 1, 1 }, New = { 2, 2, 2, 2 };

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own GUID-named root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "selsano-" + Guid.NewGuid().ToString("N"));
    readonly string dir, data;

    public UpdaterTests()
    {
        dir = Directory.CreateDirectory(Path.Combine(root, "dir")).FullName;
        data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        Environment.SetEnvironmentVariable("JALSARELCADLAB_DATA", data);
        // Updater's state as Main leaves it for `--quiet --dir dir --data data`.
        Set("Dir", dir); Set("Data", data); Set("UpdDir", Path.Combine(data, "update"));
        // These fields are static, so every test must reset all of them here; a value left by an
        // earlier test, such as AllowDowngrade, would otherwise carry over.
        Set("Quiet", true); Set("AllowDowngrade", false); Set("HealthSeconds", 30);
    }

    /// <summary>
    /// Any failure while deleting is swallowed, so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(root, true); } catch { } }

    // ---- the built exe, started as `mono SelsaNo.exe …` --------------------------------------------------

    [Fact]
    public void Start_WithoutAPackage_ExitsOneAndRemovesTheLeftoverUpdater()
    {
        string old = Path.Combine(dir, "SelsaNo.exe.old");
        File.WriteAllText(old, "old updater");
        // No package argument is given, so the run exits 1, yet the leftover .old file is still
        // removed.
        Assert.Equal(1, Run("--quiet", "--dir", dir).Code);
        Assert.False(File.Exists(old));
    }

    [Theory]
    [InlineData("missing", "ملف التحديث مش موجود.")]
    [InlineData("notzip", "ملف التحديث تالف (مش ملف تحديث صحيح).")]
    [InlineData("unsigned", "ملف التحديث ناقص (مفيش توقيع).")]
    [InlineData("badsig", "توقيع ملف التحديث مش سليم - الملف ده مش من صاحب البرنامج أو اتعدّل.")]
    [InlineData("notbase64", "توقيع ملف التحديث غلط.")]
    public void Check_RefusesAPackageThatIsNotSignedByTheReleaseKey(string kind, string error)
    {
        string result = Path.Combine(root, "result.json");
        // The install folder is empty, so the verdict reports the current version as 0.0.0.
        Assert.Equal(1, Run("--check", Rcu(kind), "--result", result, "--dir", dir).Code);
        var verdict = Verdict(result);
        Assert.Equal(false, verdict["ok"]);
        Assert.Equal("0.0.0", verdict["current"]);
        Assert.Equal(error, verdict["error"]);
    }

    [Theory]
    [InlineData("unsigned")]
    [InlineData("badsig")]
    public void Apply_RefusesAPackageThatIsNotSignedAndChangesNothing(string kind)
    {
        File.WriteAllBytes(Path.Combine(dir, "lib.dll"), Old);
        Assert.Equal(1, Run("--quiet", Rcu(kind), "--dir", dir, "--data", data).Code);
        Assert.StartsWith("refused|", LastResult());
        Assert.Contains("refused: ", File.ReadAllText(Path.Combine(data, "update", "update.log")));
        // The folder still holds lib.dll and nothing else, and its bytes are unchanged.
        Assert.Equal(new[] { "lib.dll" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        Assert.Equal(Old, File.ReadAllBytes(Path.Combine(dir, "lib.dll")));
    }

    [Fact]
    public void Apply_WithWait_ClosesTheCallerAndStartsTheProgramAgainAfterARefusal()
    {
        File.WriteAllBytes(Path.Combine(dir, Program), StandIn);
        // `sleep 2` plays the program that started the updater, and its process Id is passed to
        // --wait.
        using (Process caller = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false }))
        {
            var run = Run("--quiet", "--wait", caller.Id.ToString(), Rcu("badsig"), "--dir", dir, "--data", data);
            Assert.Equal(1, run.Code);
            Assert.True(caller.HasExited);
            Assert.Contains("JalsarelCADLab 1.0.0 started", run.Output);
        }
    }

    // ---- behind the signature: Package.FromManifest, Updater.Check and Updater.Apply ---------------------

    [Theory]
    [InlineData("JalsarelCADLab", "1.2.3", "lib.dll", null)]
    [InlineData("OtherProgram", "1.2.3", "lib.dll", "ملف التحديث ده لبرنامج تاني.")]
    [InlineData("JalsarelCADLab", "1.2", "lib.dll", "رقم النسخة في ملف التحديث غلط.")]
    [InlineData("JalsarelCADLab", "1.2.3", null, "ملف التحديث فاضي.")]
    [InlineData("JalsarelCADLab", "1.2.3", "../lib.dll", "اسم ملف غير مسموح في التحديث: ../lib.dll")]
    [InlineData("JalsarelCADLab", "1.2.3", "sub/lib.dll", "اسم ملف غير مسموح في التحديث: sub/lib.dll")]
    [InlineData("JalsarelCADLab", "1.2.3", "gone.dll", "ملف ناقص من التحديث: gone.dll")]
    [InlineData("JalsarelCADLab", "1.2.3", "bad.dll", "الملف bad.dll اتعدّل أو اتلف (البصمة مش مطابقة).")]
    public void FromManifest_AppliesTheManifestRules(string product, string version, string name, string refusal)
    {
        // bad.dll maps to Old while the manifest hashes New, which gives the hash refusal.
        // gone.dll has no entry, which gives the missing-file refusal. The unsafe names do have
        // entries, so their refusal comes from the name rule alone.
        var entries = new Dictionary<string, byte[]> { { "lib.dll", New }, { "../lib.dll", New }, { "sub/lib.dll", New }, { "bad.dll", Old } };
        // A null name gives an empty file list, which is the empty-package case.
        byte[] manifest = Manifest(product, version, "", name == null ? new (string, byte[])[0] : new[] { (name, New) });
        if (refusal != null)
        {
            // UpdateRefused lives inside the exe, so the test catches any exception and checks the
            // type by name; Call unwraps the reflection wrapper first.
            Exception e = Assert.ThrowsAny<Exception>(() => FromManifest(manifest, entries));
            Assert.Equal("UpdateRefused", e.GetType().Name);
            Assert.Equal(refusal, e.Message);
            return;
        }
        object p = FromManifest(manifest, entries);
        Assert.Equal("1.2.3", Get(p, "Version"));
        Assert.Equal("إصلاحات", Get(p, "Notes"));
        Assert.Equal(true, Get(p, "Mandatory"));
        // The manifest names exactly one file, so Files must hold a single entry.
        object file = ((IList)Get(p, "Files")).Cast<object>().Single();
        Assert.Equal("lib.dll", Get(file, "Name"));
        Assert.Equal(New, Get(file, "Data"));
    }

    [Fact]
    public void Check_AnswersWhetherAnOpenedPackageMayBeOffered()
    {
        string result = Path.Combine(root, "result.json");
        // The install folder holds no program, so current is 0.0.0 and 1.2.3 is no downgrade.
        Assert.Equal(0, Call(Updater, "Check", "pkg.rcu", result, Opened("1.2.3", "", ("lib.dll", New))));
        var verdict = Verdict(result);
        Assert.Equal(true, verdict["ok"]);
        Assert.Equal("1.2.3", verdict["version"]);
        Assert.Equal("إصلاحات", verdict["notes"]);
        Assert.Equal(true, verdict["mandatory"]);
        Assert.Equal(false, verdict["downgrade"]);

        // A minVersion of 0.5.0 is above the current 0.0.0, so Check answers 1 with an error.
        Assert.Equal(1, Call(Updater, "Check", "pkg.rcu", result, Opened("1.2.3", "0.5.0", ("lib.dll", New))));
        verdict = Verdict(result);
        Assert.Equal(false, verdict["ok"]);
        Assert.Equal("النسخة دي محتاجة نسخة 0.5.0 على الأقل. سطّب البرنامج يدوي الأول.", verdict["error"]);
    }

    [Fact]
    public void Apply_RefusesAMinVersionItDoesNotMeet_ElseBacksUpAndReplaces()
    {
        string lib = Path.Combine(dir, "lib.dll"), backup = Path.Combine(data, "update", "backup");
        File.WriteAllBytes(lib, Old);
        // Refused for the same minimum-version reason; the third field of the result line is
        // empty.
        Assert.Equal(1, Apply(Opened("1.2.3", "0.5.0", ("lib.dll", New), ("added.dll", New))));
        Assert.StartsWith("refused|0.0.0||", LastResult());
        Assert.Equal(new[] { lib }, Directory.GetFiles(dir));
        Assert.Equal(Old, File.ReadAllBytes(lib));

        // No JalsarelCADLab.exe in Dir: nothing to health-check, the update is kept.
        Assert.Equal(0, Apply(Opened("1.2.3", "", ("lib.dll", New), ("added.dll", New))));
        // The second Apply has no minimum, so lib.dll is replaced with New.
        Assert.Equal(New, File.ReadAllBytes(lib));
        Assert.Equal(New, File.ReadAllBytes(Path.Combine(dir, "added.dll")));
        // The backup keeps the old lib.dll.
        Assert.Equal(Old, File.ReadAllBytes(Path.Combine(backup, "lib.dll")));
        // _added.txt lists the files that did not exist in the folder before.
        Assert.Equal(new[] { "added.dll" }, File.ReadAllLines(Path.Combine(backup, "_added.txt")));
        // _version.txt records the version that was installed before, here 0.0.0.
        Assert.Equal("0.0.0", File.ReadAllText(Path.Combine(backup, "_version.txt")));
        Assert.StartsWith("ok|0.0.0|1.2.3|", LastResult());
    }

    [Fact]
    public void Apply_KeepsAnUpdateThatTheNewProgramConfirms()
    {
        Assert.Equal(0, Apply(Opened("1.0.0", "", (Program, StandIn))));
        Assert.StartsWith("ok|0.0.0|1.0.0|", LastResult());
        Assert.False(File.Exists(Path.Combine(data, "update", "pending.txt")));
        Assert.False(File.Exists(Path.Combine(data, "update", "ok.txt")));
    }

    [Fact]
    public void Apply_RollsBackAnUpdateThatTheNewProgramDoesNotConfirm()
    {
        string lib = Path.Combine(dir, "lib.dll"), added = Path.Combine(dir, "added.dll");
        File.WriteAllBytes(Path.Combine(dir, Program), StandIn);
        File.WriteAllBytes(lib, Old);
        Assert.Equal(2, Apply(Opened("9.9.9", "", (Program, StandIn), ("lib.dll", New), ("added.dll", New))));
        Assert.Equal(Old, File.ReadAllBytes(lib));
        Assert.False(File.Exists(added));
        Assert.StartsWith("rollback|1.0.0|9.9.9|", LastResult());
    }

    [Fact]
    public void Apply_RefusesADowngradeUnlessAllowed()
    {
        File.WriteAllBytes(Path.Combine(dir, Program), StandIn);
        // 0.9.0 is below the installed 1.0.0, so this package is a downgrade.
        object package = Opened("0.9.0", "", ("lib.dll", New));
        Assert.Equal(1, Apply(package));
        Assert.StartsWith("refused|1.0.0||", LastResult());
        Assert.False(File.Exists(Path.Combine(dir, "lib.dll")));

        // Allowed, it is installed and health-checked; the installed stand-in answers 1.0.0, not 0.9.0.
        Set("AllowDowngrade", true);
        // The same package object is applied again, now with downgrades allowed.
        Assert.Equal(2, Apply(package));
        Assert.StartsWith("rollback|1.0.0|0.9.0|", LastResult());
    }

    // ---- helpers ---------------------------------------------------------------------------------------

    static (int Code, string Output) Run(params string[] args)
    {
        // Each argument is wrapped in double quotes, so paths containing spaces stay one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, "SelsaNo.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(start))
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    /// A package file as the user hands it over; none of them carries a signature by the release key.
    string Rcu(string kind)
    {
        string path = Path.Combine(root, kind + ".rcu");
        // The notzip package is plain text, and the missing package is never written.
        if (kind == "notzip") File.WriteAllText(path, "not a zip");
        if (kind == "missing" || kind == "notzip") return path;
        // unsigned gets no manifest.sig entry; badsig and notbase64 each add one.
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Write(zip, "manifest.json", Manifest("JalsarelCADLab", "1.2.3", "", ("lib.dll", New)));
            Write(zip, "files/lib.dll", New);
            // 64 bytes of 7 have the right length for r and s but are not a valid signature.
            if (kind == "badsig") Write(zip, "manifest.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(Enumerable.Repeat((byte)7, 64).ToArray())));
            if (kind == "notbase64") Write(zip, "manifest.sig", Encoding.ASCII.GetBytes("not base64!"));
        }
        return path;
    }

    static void Write(ZipArchive zip, string name, byte[] bytes)
    {
        using (Stream s = zip.CreateEntry(name).Open()) s.Write(bytes, 0, bytes.Length);
    }

    static byte[] Manifest(string product, string version, string minVersion, params (string Name, byte[] Data)[] files)
    {
        // Each file becomes a name with a lowercase hex SHA-256, joined into a JSON array by
        // string concatenation.
        string list = string.Join(",", files.Select(f => "{\"name\":\"" + f.Name + "\",\"sha256\":\"" + Sha256(f.Data) + "\"}"));
        // notes and mandatory are fixed, and the tests assert these exact values.
        return Encoding.UTF8.GetBytes("{\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"minVersion\":\"" + minVersion
            + "\",\"notes\":\"إصلاحات\",\"mandatory\":true,\"files\":[" + list + "]}");
    }

    static string Sha256(byte[] data)
    {
        // Each byte is written as two lowercase hex digits, 64 characters in all.
        using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// The manifest and the entries come from the same list, so every hash matches, and no
    /// signature is involved.
    /// </summary>
    static object Opened(string version, string minVersion, params (string Name, byte[] Data)[] files)
        => FromManifest(Manifest("JalsarelCADLab", version, minVersion, files), files.ToDictionary(f => f.Name, f => f.Data));

    static object FromManifest(byte[] manifest, Dictionary<string, byte[]> entries) => Call(Package, "FromManifest", manifest, entries);

    /// <summary>
    /// The package path is only a label here; the result is the exit code.
    /// </summary>
    static int Apply(object package) => (int)Call(Updater, "Apply", "pkg.rcu", package);

    static object Call(Type type, string method, params object[] args)
    {
        // The search includes non-public static members, and the TargetInvocationException is
        // unwrapped so tests see the exception the method threw.
        try { return type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>
    /// The static fields are non-public, so the search asks for NonPublic and Static.
    /// </summary>
    static void Set(string field, object value) => Updater.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    /// <summary>
    /// Package and file data are read through public instance fields.
    /// </summary>
    static object Get(object o, string field) => o.GetType().GetField(field).GetValue(o);

    /// <summary>
    /// JavaScriptSerializer turns a JSON object into a Dictionary&lt;string, object&gt; with bools
    /// and strings as values.
    /// </summary>
    static Dictionary<string, object> Verdict(string file)
        => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));

    /// <summary>
    /// The last-result line is pipe-separated: outcome, then the version before, then the package
    /// version.
    /// </summary>
    string LastResult() => File.ReadAllText(Path.Combine(data, "update", "last-result.txt"));
}
