/*
 * Installs signed update packages for the program in the install folder, and restores the previous
 * files when the new version fails to start. Package.Open reads the zip into memory and checks the
 * ECDSA signature over the manifest bytes. FromManifest then enforces product, version, bare file
 * names and per-file SHA-256 before any file counts as part of the update. Updater.Main fills the
 * static Dir, Data and UpdDir fields that every later step relies on. It then either answers a
 * --check query as JSON, or runs Apply: close the program, back up, replace, health-check, and
 * roll back on failure. Outcomes go to update.log, last-result.txt and the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

/// Exception the user SHOULD see: the package is refused (tampering, missing
/// files, unreadable). Installing is aborted and the old version keeps running.
class UpdateRefused : Exception { public UpdateRefused(string m) : base(m) { } }

/// One file carried by an update package.
class PkgFile { public string Name; public byte[] Data; }

/// A .rcu update package, opened WITHOUT giving it any say over where anything
/// lands. Every name is checked to be a bare file name, every file's SHA-256
/// must match the signed manifest, and only then do the bytes count as an update.
class Package
{
    /// Public half of the release key (ECDSA P-256, CNG EccPublicBlob, Base64).
    /// It is not a secret; it decides which packages the program will accept.
    public const string ReleaseKey =
        "RUNTMSAAAAAq9ulOxRNnFdMN9OJrCduefC7OwUQuL5DvVT/6novqkcx9ftlgzGO+5rAEIxPOHaWgzQrFoVbuvlKWcPfCxDso";

    /// <summary>
    /// Filled from the manifest; a missing key becomes an empty string rather than null.
    /// </summary>
    public string Version, MinVersion, Notes;
    public bool Mandatory;
    public List<PkgFile> Files = new List<PkgFile>();

    /// <summary>
    /// Order matters: every entry is size-capped and read into memory, the signature is checked
    /// against the manifest bytes exactly as stored, and only then is the JSON parsed.
    /// </summary>
    public static Package Open(string path)
    {
        if (!File.Exists(path)) throw new UpdateRefused("ملف التحديث مش موجود.");
        byte[] manifest = null, sig = null;
        // Keys are compared case-insensitively, so a manifest name "App.dll" finds
        // "files/app.dll". A duplicate entry name overwrites the earlier one.
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Length is the uncompressed size, so any entry over 209,715,200 bytes (200
                    // MiB) refuses the whole package before it is read.
                    if (e.Length > 200L * 1024 * 1024)
                        throw new UpdateRefused("ملف التحديث فيه ملف كبير بشكل غير طبيعي.");
                    using (Stream s = e.Open()) using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        // Backslashes are normalised, so "files\a.dll" and "files/a.dll" both land
                        // under key "a.dll". Entries with any other name are ignored.
                        string name = e.FullName.Replace('\\', '/');
                        if (name == "manifest.json") manifest = ms.ToArray();
                        else if (name == "manifest.sig") sig = ms.ToArray();
                        else if (name.StartsWith("files/")) entries[name.Substring(6)] = ms.ToArray();
                    }
                }
            }
        }
        catch (UpdateRefused) { throw; }
        catch (Exception) { throw new UpdateRefused("ملف التحديث تالف (مش ملف تحديث صحيح)."); }
        // Both the manifest and its signature must be present; either alone is refused.
        if (manifest == null || sig == null) throw new UpdateRefused("ملف التحديث ناقص (مفيش توقيع).");

        // Verify the signature over the manifest bytes.
        byte[] sigBytes;
        // The signature entry is Base64 text; Trim drops a trailing newline or spaces around it.
        try { sigBytes = Convert.FromBase64String(Encoding.ASCII.GetString(sig).Trim()); }
        catch { throw new UpdateRefused("توقيع ملف التحديث غلط."); }
        // The release key is imported as a public-only key blob, so this can verify but never
        // sign. Any changed byte in the manifest fails VerifyData.
        using (ECDsaCng key = new ECDsaCng(CngKey.Import(Convert.FromBase64String(ReleaseKey), CngKeyBlobFormat.EccPublicBlob)))
        {
            if (!key.VerifyData(manifest, sigBytes))
                throw new UpdateRefused("توقيع ملف التحديث مش سليم - الملف ده مش من صاحب البرنامج أو اتعدّل.");
        }
        return FromManifest(manifest, entries);
    }

    /// The rules of a manifest whose signature has already been checked by Open.
    public static Package FromManifest(byte[] manifest, Dictionary<string, byte[]> entries)
    {
        Package p = new Package();
        Dictionary<string, object> m;
        // DeserializeObject gives Dictionary<string, object> for JSON objects and object[] for
        // arrays. A top-level array or bad JSON fails the cast or parse and is refused.
        try { m = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(manifest)); }
        catch { throw new UpdateRefused("بيانات ملف التحديث تالفة."); }
        if (Str(m, "product") != "JalsarelCADLab") throw new UpdateRefused("ملف التحديث ده لبرنامج تاني.");
        p.Version = Str(m, "version"); p.MinVersion = Str(m, "minVersion");
        // Only a JSON boolean true sets Mandatory; the string "true" or the number 1 leaves it
        // false.
        p.Notes = Str(m, "notes"); p.Mandatory = m.ContainsKey("mandatory") && m["mandatory"] is bool && (bool)m["mandatory"];
        // The version must start with three numeric parts: "2.4.1-beta" is accepted as 2.4.1, but
        // "2.4" is refused.
        if (ParseVer(p.Version) == null) throw new UpdateRefused("رقم النسخة في ملف التحديث غلط.");
        object[] files = m.ContainsKey("files") ? m["files"] as object[] : null;
        if (files == null || files.Length == 0) throw new UpdateRefused("ملف التحديث فاضي.");

        // A name must start with a letter or digit and may contain only letters, digits, dot,
        // underscore and hyphen. With no slash, backslash or colon allowed, Path.Combine(Dir,
        // name) stays directly inside the install folder.
        Regex safeName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$");
        foreach (object o in files)
        {
            Dictionary<string, object> f = o as Dictionary<string, object>;
            if (f == null) throw new UpdateRefused("بيانات ملف التحديث تالفة.");
            // The expected hash is lowercased to match Sha256's lowercase hex; a missing "sha256"
            // gives "" and can never match.
            string name = Str(f, "name"), sha = Str(f, "sha256").ToLowerInvariant();
            if (!safeName.IsMatch(name) || name.Contains(".."))
                throw new UpdateRefused("اسم ملف غير مسموح في التحديث: " + name);
            byte[] data;
            // Zip entries the manifest does not list are never used; a listed name with no entry
            // refuses the package.
            if (!entries.TryGetValue(name, out data)) throw new UpdateRefused("ملف ناقص من التحديث: " + name);
            // The hash covers the exact bytes that will be written, so any change inside a file
            // after signing refuses the package.
            if (Sha256(data) != sha) throw new UpdateRefused("الملف " + name + " اتعدّل أو اتلف (البصمة مش مطابقة).");
            p.Files.Add(new PkgFile { Name = name, Data = data });
        }
        return p;
    }

    private static string Str(Dictionary<string, object> d, string k)
    {
        // A missing key or a JSON null gives "". Other values use ToString, so a numeric version 2
        // becomes "2" and then fails ParseVer.
        object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
    }

    public static string Sha256(byte[] data)
    {
        // Produces 64 lowercase hex characters without dashes, the same form the manifest's sha256
        // is lowercased to.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    public static Version ParseVer(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Only the start is anchored, so trailing text after major.minor.patch is ignored. A digit
        // run too large for int makes int.Parse throw.
        Match m = Regex.Match(s.Trim(), @"^(\d+)\.(\d+)\.(\d+)");
        return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)) : null;
    }
}

/// SelsaNo.exe - verifies a signed .rcu package, backs up the currently
/// installed files it will change, replaces the program files, starts the
/// program, and only calls the update kept if the new program confirms it
/// started. On any failure the files go back.
///
/// Exit codes: 0 = done/checked ok, 1 = refused (nothing changed),
///             2 = replaced but rolled back (the old program is running).
static class Updater
{
    /// <summary>
    /// Name of the program's executable inside Dir; it is used both for version reading and for
    /// finding running processes by name.
    /// </summary>
    static string ExeName = "JalsarelCADLab.exe";
    static string Dir;      // the installed folder (program root)
    static string Data;     // the customer data folder
    static string UpdDir;   // Data\update
    /// <summary>
    /// Process id of the caller to wait for before replacing files; 0 means none. A failed TryParse
    /// also leaves 0.
    /// </summary>
    static int WaitPid = 0;
    /// <summary>
    /// Seconds HealthCheck waits for the new program's confirmation. A --health value that fails to
    /// parse becomes 0, which makes the health check fail at once.
    /// </summary>
    static int HealthSeconds = 120;
    static bool Quiet, AllowDowngrade;

    // -----------------------------------------------------------------------
    static void Log(string s)
    {
        try
        {
            // The folder is created on every call, and any failure is swallowed so logging can
            // never stop an update.
            Directory.CreateDirectory(UpdDir);
            File.AppendAllText(Path.Combine(UpdDir, "update.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// ui stays null in quiet and check modes; Status then only logs.
    /// </summary>
    static Form ui; static Label status;
    static void Status(string s)
    {
        Log(s);
        if (ui == null) return;
        // Apply runs on a worker thread, so the label is updated through BeginInvoke. Errors such
        // as an already closed form are ignored.
        try { ui.BeginInvoke((MethodInvoker)delegate { status.Text = s; }); } catch { }
    }

    /// <summary>
    /// ProductVersion is tried before FileVersion and formatted as three parts. "0.0.0" stands for
    /// a missing or unreadable exe, so version comparisons still work.
    /// </summary>
    public static string CurrentVersion()
    {
        try
        {
            string exe = Path.Combine(Dir, ExeName);
            if (!File.Exists(exe)) return "0.0.0";
            var fi = FileVersionInfo.GetVersionInfo(exe);
            Version v = Package.ParseVer(fi.ProductVersion) ?? Package.ParseVer(fi.FileVersion);
            return v == null ? "0.0.0" : v.ToString(3);
        }
        catch { return "0.0.0"; }
    }

    // -----------------------------------------------------------------------
    [STAThread]
    static int Main(string[] args)
    {
        string pkgPath = null, result = null;
        bool check = false;
        // Defaults to the updater's own folder. The trailing backslash is trimmed so the folder
        // compares equal to process paths in ProgramProcesses.
        Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalsarelCADLab");
        // A flag whose value is missing falls through and is ignored as an unknown "--" argument.
        // The last non-flag argument wins as the package path.
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "--check") check = true;
            else if (a == "--result" && i + 1 < args.Length) result = args[++i];
            else if (a == "--wait" && i + 1 < args.Length) int.TryParse(args[++i], out WaitPid);
            else if (a == "--dir" && i + 1 < args.Length) Dir = args[++i].TrimEnd('\\');
            else if (a == "--data" && i + 1 < args.Length) Data = args[++i].TrimEnd('\\');
            else if (a == "--health" && i + 1 < args.Length) int.TryParse(args[++i], out HealthSeconds);
            else if (a == "--allow-downgrade") AllowDowngrade = true;
            else if (a == "--quiet") Quiet = true;
            else if (!a.StartsWith("--")) pkgPath = a;
        }
        // Set only after argument parsing, so --data moves the log, backup and marker files too.
        UpdDir = Path.Combine(Data, "update");
        // Leftover from replacing this updater itself.
        try { File.Delete(Path.Combine(Dir, "SelsaNo.exe.old")); } catch { }

        if (pkgPath == null)
        {
            if (!Quiet) MessageBox.Show("Jalsarel CADLab Updater: اختار ملف تحديث (.rcu) من جوه البرنامج.", "Jalsarel CADLab");
            return 1;
        }
        // Check mode never shows a window, whatever --quiet says.
        if (check) return Check(pkgPath, result);

        // Captured by the worker delegate below and read after Application.Run returns.
        int code = 1;
        if (Quiet) return Apply(pkgPath);

        // Visible progress window.
        Application.EnableVisualStyles();
        ui = new Form();
        ui.Text = "Jalsarel CADLab - تحديث"; ui.ClientSize = new Size(460, 150);
        ui.StartPosition = FormStartPosition.CenterScreen; ui.FormBorderStyle = FormBorderStyle.FixedDialog;
        // Without a control box the user cannot close the window mid-update; only the worker
        // closes it.
        ui.MaximizeBox = false; ui.MinimizeBox = false; ui.ControlBox = false;
        ui.RightToLeft = RightToLeft.Yes; ui.RightToLeftLayout = true;
        ui.Font = new Font("Segoe UI", 10.5f); ui.BackColor = Color.FromArgb(241, 245, 249); ui.TopMost = true;
        try { ui.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ui.Controls.Add(new Label { Text = "جاري تحديث Jalsarel CADLab", Location = new Point(20, 16), Size = new Size(420, 32), Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 64, 175) });
        status = new Label { Text = "بيتأكد من ملف التحديث ...", Location = new Point(20, 56), Size = new Size(420, 44) };
        ui.Controls.Add(status);
        ui.Controls.Add(new ProgressBar { Location = new Point(20, 108), Size = new Size(420, 18), Style = ProgressBarStyle.Marquee });
        // Apply starts only once the window is shown, on a background thread so the message loop
        // stays responsive. Closing the form ends Application.Run.
        ui.Shown += delegate
        {
            new Thread(delegate() { code = Apply(pkgPath); try { ui.BeginInvoke((MethodInvoker)delegate { ui.Close(); }); } catch { } }) { IsBackground = true }.Start();
        };
        Application.Run(ui);
        return code;
    }

    // -------- check: answer whether an update may be offered ---------------
    static int Check(string pkgPath, string result, Package opened = null)
    {
        // Returns 0 when the package opens and the installed version meets minVersion, even for a
        // downgrade; returns 1 otherwise with the reason in "error".
        var o = new Dictionary<string, object>();
        string cur = CurrentVersion();
        o["current"] = cur;
        int code = 0;
        try
        {
            Package p = opened ?? Package.Open(pkgPath);
            o["ok"] = true; o["version"] = p.Version; o["notes"] = p.Notes; o["mandatory"] = p.Mandatory;
            // Informational only here; Apply is what refuses a downgrade unless --allow-downgrade
            // is given.
            o["downgrade"] = Package.ParseVer(p.Version) < Package.ParseVer(cur);
            Version min = Package.ParseVer(p.MinVersion);
            // Example: minVersion "2.0.0" with installed "1.9.3" gives ok=false. With no exe,
            // current is "0.0.0", so any minVersion blocks.
            if (min != null && Package.ParseVer(cur) < min)
            {
                o["ok"] = false; code = 1;
                o["error"] = "النسخة دي محتاجة نسخة " + p.MinVersion + " على الأقل. سطّب البرنامج يدوي الأول.";
            }
        }
        catch (Exception ex) { o["ok"] = false; o["error"] = ex.Message; code = 1; }
        // Without --result the caller only gets the exit code. The JSON is written as UTF-8
        // without a BOM.
        if (result != null)
            File.WriteAllText(result, new JavaScriptSerializer().Serialize(o), new UTF8Encoding(false));
        return code;
    }

    // ---------------------------------------------------------------- apply ----
    static void WriteResult(string kind, string from, string to, string why)
    {
        // "kind|from|to|when|why"
        try
        {
            // One pipe-separated line is overwritten on every run. Newlines in the reason become
            // spaces so the record stays one line.
            Directory.CreateDirectory(UpdDir);
            File.WriteAllText(Path.Combine(UpdDir, "last-result.txt"),
                kind + "|" + from + "|" + to + "|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "|" + (why ?? "").Replace("\r", " ").Replace("\n", " "),
                new UTF8Encoding(false));
        }
        catch { }
    }

    static void StartProgram()
    {
        // Does nothing when the exe is absent; a start failure is only logged.
        string exe = Path.Combine(Dir, ExeName);
        if (!File.Exists(exe)) return;
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Dir, UseShellExecute = true }); }
        catch (Exception ex) { Log("start failed: " + ex.Message); }
    }

    /// The program's instances that run out of OUR folder (never another copy's).
    static List<Process> ProgramProcesses()
    {
        // Matches by process name, then keeps only those whose exe sits in Dir. When MainModule
        // cannot be read, for example access denied, the process is counted as ours.
        var list = new List<Process>();
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        {
            try { string f = p.MainModule.FileName; if (string.Equals(Path.GetDirectoryName(f).TrimEnd('\\'), Dir, StringComparison.OrdinalIgnoreCase)) list.Add(p); }
            catch { list.Add(p); } // cannot read the path: assume it is ours
        }
        return list;
    }

    static void CloseProgram()
    {
        // The caller gets up to 30 s to exit before being killed. Remaining instances get
        // CloseMainWindow and 10 s, then Kill. The final 500 ms pause lets the OS release file
        // handles.
        if (WaitPid > 0)
            try { Process p = Process.GetProcessById(WaitPid); Status("مستني البرنامج يتقفل ..."); if (!p.WaitForExit(30000)) { try { p.Kill(); p.WaitForExit(5000); } catch { } } }
            catch { }
        foreach (Process p in ProgramProcesses())
            try { p.CloseMainWindow(); if (!p.WaitForExit(10000)) { p.Kill(); p.WaitForExit(5000); } }
            catch { }
        Thread.Sleep(500);
    }

    /// Swap one file: write the new bytes beside it, retry while the OS holds the
    /// old one, then move it in. Our own exe is renamed aside instead.
    static void ReplaceFile(string target, byte[] data)
    {
        // A running exe can be renamed but not deleted, so the updater's own file takes a separate
        // path.
        string self = Application.ExecutablePath;
        string tmp = target + ".new";
        // The new bytes go to "<name>.new" first; if that write fails, the target is still
        // untouched.
        File.WriteAllBytes(tmp, data);
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
        {
            // Replacing ourselves: a running exe can be renamed but not deleted.
            string old = target + ".old";
            // File.Move throws when the destination exists, so an earlier .old copy is removed
            // first.
            if (File.Exists(old)) File.Delete(old);
            File.Move(target, old);
            File.Move(tmp, target);
            return;
        }
        Exception last = null;
        // Up to 40 tries 500 ms apart, about 20 s, while another process still holds the file.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            try { if (File.Exists(target)) File.Delete(target); File.Move(tmp, target); return; }
            catch (Exception ex) { last = ex; Thread.Sleep(500); }
        }
        // After the last try the .new file is removed so no partial file is left beside the
        // target.
        try { File.Delete(tmp); } catch { }
        throw new IOException("مقدرتش أبدّل " + Path.GetFileName(target) + ": " + (last == null ? "" : last.Message));
    }

    static int Apply(string pkgPath, Package opened = null)
    {
        // Returns 1 when refused or the backup fails (nothing replaced), 0 when the new version
        // confirms it started, and 2 after a rollback.
        string cur = CurrentVersion();
        Log("---- update " + pkgPath + " (installed " + cur + ")");
        Package p;
        try
        {
            p = opened ?? Package.Open(pkgPath);
            Version min = Package.ParseVer(p.MinVersion);
            if (min != null && Package.ParseVer(cur) < min)
                throw new UpdateRefused("النسخة دي محتاجة نسخة " + p.MinVersion + " على الأقل. سطّب البرنامج يدوي الأول.");
            // Example: package 1.2.0 over installed 1.3.0 is refused unless --allow-downgrade; an
            // equal version passes and reinstalls.
            if (Package.ParseVer(p.Version) < Package.ParseVer(cur) && !AllowDowngrade)
                throw new UpdateRefused("النسخة " + p.Version + " أقدم من النسخة المتسطبة (" + cur + ").");
        }
        catch (Exception ex)
        {
            Log("refused: " + ex.Message);
            WriteResult("refused", cur, "", ex.Message);
            if (!Quiet) MessageBox.Show("التحديث متعملش:\n" + ex.Message, "Jalsarel CADLab", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // If the caller was counting on us to relaunch it, do.
            if (WaitPid > 0) { CloseProgram(); StartProgram(); }
            return 1;
        }

        Status("التحديث سليم (نسخة " + p.Version + "). بيقفل البرنامج ...");
        // Running instances are closed before the backup so the copies are not taken while files
        // are in use.
        CloseProgram();

        // Only AFTER the update is verified good do the files about to change get
        // backed up under Data\update\backup.
        string backupDir = Path.Combine(UpdDir, "backup");
        var added = new List<string>(); var done = new List<string>();
        try
        {
            // Any earlier backup is wiped, so only the backup for this update is kept.
            if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
            Directory.CreateDirectory(backupDir);
            foreach (PkgFile f in p.Files)
            {
                string live = Path.Combine(Dir, f.Name);
                if (File.Exists(live)) File.Copy(live, Path.Combine(backupDir, f.Name), true);
                else added.Add(f.Name); // the new version adds it; rollback removes it
            }
            // The list of files this update adds and the version being replaced are stored next to
            // the copies.
            File.WriteAllLines(Path.Combine(backupDir, "_added.txt"), added.ToArray());
            File.WriteAllText(Path.Combine(backupDir, "_version.txt"), cur);
        }
        catch (Exception ex)
        {
            Log("backup failed: " + ex.Message);
            WriteResult("refused", cur, p.Version, "مقدرتش آخد نسخة احتياطية: " + ex.Message);
            // Nothing has been replaced yet, so the old program is simply restarted.
            StartProgram();
            return 1;
        }

        Status("بيبدّل الملفات ...");
        string failure = null;
        try
        {
            Directory.CreateDirectory(Dir);
            // Each name is added to done before its replace, so a file that fails midway is still
            // restored during rollback.
            foreach (PkgFile f in p.Files) { done.Add(f.Name); ReplaceFile(Path.Combine(Dir, f.Name), f.Data); }
        }
        catch (Exception ex) { failure = ex.Message; }

        // The health check runs only when every file was replaced.
        if (failure == null)
        {
            Status("بيشغّل النسخة الجديدة ويتأكد إنها شغالة ...");
            // The new program proves it works ON ITS OWN by writing a marker.
            failure = HealthCheck(p.Version);
        }

        if (failure == null)
        {
            Log("updated " + cur + " -> " + p.Version);
            WriteResult("ok", cur, p.Version, "");
            return 0;
        }

        // Roll back: put the bytes we overwrote back, remove what was added.
        Log("FAILED: " + failure + " - rolling back");
        Status("حصلت مشكلة - بيرجّع النسخة القديمة ...");
        // Any new instance is killed first so its files are no longer locked while the old bytes
        // go back.
        foreach (Process x in ProgramProcesses()) { try { x.Kill(); x.WaitForExit(5000); } catch { } }
        Thread.Sleep(500);
        foreach (string name in done)
            try
            {
                string backed = Path.Combine(backupDir, name), live = Path.Combine(Dir, name);
                // Restores use the same retry as the update. A failure is logged per file and the
                // loop continues with the rest.
                if (File.Exists(backed)) ReplaceFile(live, File.ReadAllBytes(backed));
                else if (added.Contains(name)) File.Delete(live);
            }
            catch (Exception ex) { Log("rollback of " + name + " failed: " + ex.Message); }

        WriteResult("rollback", cur, p.Version, failure);
        StartProgram(); // back on the old version
        return 2;
    }

    /// Launch the new program with the marker armed; it writes its version to
    /// ok.txt once it is fully up. If it never does, or it dies, the update did
    /// not stick.
    static string HealthCheck(string version)
    {
        // pending.txt holds the expected version. The new program confirms by writing that same
        // version to ok.txt; an old ok.txt is deleted first so it cannot count.
        string marker = Path.Combine(UpdDir, "pending.txt");
        string okFile = Path.Combine(UpdDir, "ok.txt");
        try { File.Delete(okFile); } catch { }
        File.WriteAllText(marker, version);
        string exe = Path.Combine(Dir, ExeName);
        // With no exe to start there is nothing to prove, and this counts as success.
        if (!File.Exists(exe)) { try { File.Delete(marker); } catch { } return null; } // nothing to start
        Process started;
        try { started = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Dir, UseShellExecute = true }); }
        catch (Exception ex) { return "النسخة الجديدة مش بتشتغل: " + ex.Message; }

        // Polls every 250 ms until the deadline, so the default 120 s allows about 480 checks.
        DateTime end = DateTime.Now.AddSeconds(HealthSeconds);
        while (DateTime.Now < end)
        {
            // A read error, for example while the file is being written, is ignored and retried on
            // the next poll.
            try { if (File.Exists(okFile) && File.ReadAllText(okFile).Trim() == version) { try { File.Delete(marker); File.Delete(okFile); } catch { } return null; } }
            catch { }
            // After the process exits, wait 300 ms and check once more, since it may have written
            // ok.txt just before exiting.
            if (started != null && started.HasExited)
            {
                Thread.Sleep(300);
                if (File.Exists(okFile) && File.ReadAllText(okFile).Trim() == version) { try { File.Delete(marker); File.Delete(okFile); } catch { } return null; }
                try { File.Delete(marker); } catch { }
                return "النسخة الجديدة قفلت أول ما اشتغلت (كود " + started.ExitCode + ")";
            }
            Thread.Sleep(250);
        }
        // On timeout the marker is removed and the failure text starts the rollback in Apply.
        try { File.Delete(marker); } catch { }
        return "النسخة الجديدة مردّتش خلال " + HealthSeconds + " ثانية";
    }
}
