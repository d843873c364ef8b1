/*
 * Runs a Windows Forms game launcher that, when first shown, hides most top-level files in the
 * client folder, loads key=value settings from BRIDETIA/launcher.ini and runs an update pass. The
 * update downloads a manifest and hands fetching, preparing, installing and revalidating to
 * PatchEngine on a worker thread, posting progress back to the UI with BeginInvoke. A shared busy
 * flag blocks PLAY, SETTINGS and closing the window while that pass runs. PLAY rewrites
 * Conquer.exe and its ini files through ClientOptions.Apply from the choices SettingsWindow saved,
 * but only when no game process is running, then starts the game.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace BRIDETIA {
/// <summary>
/// While busy is true, from the start of a configured update until its finally block, Play returns
/// early, the settings dialog refuses to open and closing is cancelled.
/// </summary>
public sealed class Launcher : Form {
    Button play;
    Button check;
    Label status;
    Label version;
    ProgressBar progress;
    bool busy;
    /// <summary>
    /// Play and HideTechnicalFiles expect this base directory to be the game client folder that
    /// holds Conquer.exe.
    /// </summary>
    string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Keys from launcher.ini match case-insensitively, so "manifesturl" finds "ManifestURL"; a
    /// repeated key keeps its last value.
    /// </summary>
    Dictionary<string,string> settings = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

    public Launcher() {
        Text = "BRIDETIA"; ClientSize = new Size(1000, 620); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(13,16,21); ForeColor = Color.White; DoubleBuffered = true; Font = new Font("Segoe UI", 10F);
        // Missing or unreadable art is ignored, so the window still opens with the plain
        // background colour.
        try { BackgroundImage = Image.FromFile(Path.Combine(root, "BRIDETIA", "background.jpg")); BackgroundImageLayout = ImageLayout.Stretch; } catch {}
        try { Icon = new Icon(Path.Combine(root, "BRIDETIA", "brand.ico")); } catch {}
        AddLabel("BRIDETIA", 48, 40, 36, Color.FromArgb(229,190,116));
        AddLabel("CLASSIC • 5095", 52, 100, 11, Color.FromArgb(163,166,173));
        AddLabel("YOUR GUILD. YOUR RIVALS. YOUR LEGACY.", 52, 180, 17, Color.White);
        AddLabel("THE BATTLE CONTINUES", 52, 300, 26, Color.FromArgb(229,190,116));
        AddLabel("Guild War • Boss Hunts • Elite PK • SS / FB", 55, 360, 12, Color.FromArgb(186,187,193));
        AddLabel("Water • Fire • Warrior • Trojan • Archer", 55, 391, 11, Color.FromArgb(148,152,163));
        version = AddLabel("CLIENT", 52, 479, 10, Color.FromArgb(163,166,173));
        status = AddLabel("Preparing client...", 52, 509, 11, Color.White);
        status.Size = new Size(610, 25);
        progress = new ProgressBar { Left=54, Top=548, Width=603, Height=9, Style=ProgressBarStyle.Continuous };
        Controls.Add(progress);
        check = new Button { Text="CHECK UPDATES", Left=700, Top=475, Width=248, Height=35, FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(24,28,35), ForeColor=Color.White };
        // Runs the same update pass as the one started on Shown; UpdateClient disables this button
        // while it runs.
        check.FlatAppearance.BorderColor=Color.FromArgb(68,70,76); check.Click += async delegate{ await UpdateClient(); }; Controls.Add(check);
        var options=new Button{Text="SETTINGS",Left=700,Top=426,Width=248,Height=35,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(24,28,35),ForeColor=Color.White};
        // The dialog only edits user-settings.ini; its choices reach the game files at the next
        // PLAY that finds no game running.
        options.Click+=delegate{ if(busy||GameRunning()){MessageBox.Show(this,"Close the game and wait for updates to finish.","BRIDETIA");return;} using(var w=new SettingsWindow(root)) w.ShowDialog(this); }; Controls.Add(options);
        // PLAY starts disabled and is enabled only inside UpdateClient, so the first launch waits
        // for the initial update pass.
        play = new Button { Text="PLAY", Left=700, Top=522, Width=248, Height=57, FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(229,190,116), ForeColor=Color.FromArgb(18,19,22), Font=new Font("Segoe UI",16F,FontStyle.Bold), Enabled=false };
        play.FlatAppearance.BorderSize=0; play.Click += delegate{ Play(); }; Controls.Add(play);
        // Lines starting with # and lines with no '=' or '=' at the start are skipped; the value
        // keeps any later '=', so "A=b=c" stores "b=c" under "A". If any step throws, the update
        // is skipped and PLAY stays disabled.
        Shown += async delegate{ try{ClientOptions.HideTechnicalFiles(root);foreach(var x in File.ReadAllLines(Path.Combine(root,"BRIDETIA","launcher.ini"))){int i=x.IndexOf('=');if(i>0&&!x.TrimStart().StartsWith("#"))settings[x.Substring(0,i).Trim()]=x.Substring(i+1).Trim();}await UpdateClient();}catch{status.Text="Launcher settings are unavailable.";} };
        FormClosing += delegate(object s, FormClosingEventArgs e){ if(busy){e.Cancel=true; status.Text="Please wait for the update to finish.";} };
    }
    /// <summary>
    /// An empty value is returned as an empty string, which UpdateClient treats like a missing key.
    /// </summary>
    string Option(string key,string fallback){return settings.ContainsKey(key)?settings[key]:fallback;}
    Label AddLabel(string text,int x,int y,int size,Color color){var l=new Label{Text=text,AutoSize=true,Left=x,Top=y,ForeColor=color,BackColor=Color.Transparent,Font=new Font("Segoe UI",size)};Controls.Add(l);return l;}
    /// <summary>
    /// Darkens the left panel and the bottom strip with a mostly opaque fill over the background,
    /// then draws divider lines and an outline emblem on the right.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using(var brush=new SolidBrush(Color.FromArgb(205,13,16,21))){e.Graphics.FillRectangle(brush,0,0,690,460);e.Graphics.FillRectangle(brush,0,446,1000,174);}
        using(var pen=new Pen(Color.FromArgb(67,57,41),1)){e.Graphics.DrawLine(pen,52,143,948,143);e.Graphics.DrawLine(pen,52,446,948,446);e.Graphics.DrawPolygon(pen,new Point[]{new Point(840,190),new Point(925,255),new Point(840,400),new Point(755,255)});e.Graphics.DrawLine(pen,790,220,790,330);e.Graphics.DrawLine(pen,790,275,880,200);e.Graphics.DrawLine(pen,790,275,880,340);}}

    /// <summary>
    /// Matches processes by name only, so a "Conquer" or "play" process from any folder counts as
    /// the game running.
    /// </summary>
    bool GameRunning() { return Process.GetProcessesByName("Conquer").Length>0 || Process.GetProcessesByName("play").Length>0; }
    /// <summary>
    /// Without both ManifestURL and BaseURL it only enables PLAY. A WebException ends with a note
    /// that the game can still be played, any other exception shows its message, and the finally
    /// block always clears busy and re-enables both buttons.
    /// </summary>
    async Task UpdateClient() {
        string manifestUrl=Option("ManifestURL","");
        string baseUrl=Option("BaseURL","");
        if(manifestUrl.Length==0 || baseUrl.Length==0) { status.Text="Ready. Updates are not configured in this build."; play.Enabled=true; return; }
        busy=true; check.Enabled=play.Enabled=false;
        // Called from the worker thread, so it posts the control updates to the UI thread instead
        // of touching them directly; every value passed must lie in 0–100, the ProgressBar's
        // default range.
        Action<string,int> show=delegate(string message,int value) { BeginInvoke((Action)delegate { status.Text=message; progress.Value=value; }); };
        show("Checking for updates...", 5);
        // A GUID-named folder keeps each run's downloads apart; finally deletes it and ignores
        // failures.
        string temp=Path.Combine(Path.GetTempPath(), "BRIDETIA-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try {
            await Task.Run(delegate {
                string manifestPath=Path.Combine(temp,"manifest.json"); PatchEngine.Download(manifestUrl,manifestPath); Manifest m=PatchEngine.ReadManifest(manifestPath);
                PatchEngine engine=new PatchEngine();
                // Escapes each '/'-separated segment of the entry path on its own so the slashes
                // stay path separators: base "x" and path "data/map one.dat" give
                // "x/data/map%20one.dat".
                engine.Fetch=delegate(Entry entry,string destination) { string baseValue=baseUrl.EndsWith("/")?baseUrl:baseUrl+"/"; var encoded=entry.Path.Split('/'); for(int i=0;i<encoded.Length;i++) encoded[i]=Uri.EscapeDataString(encoded[i]); PatchEngine.Download(baseValue+string.Join("/",encoded),destination); };
                show("Checking client files...", 12);
                // Prepare reports a 0–1 fraction that maps into 12–67; 0.5 gives 12+27=39.
                string source=engine.Prepare(root,m,temp,delegate(string message,double progress) { show(message, 12+(int)(progress*55)); });
                show("Applying client files...", 75);
                string applied=engine.Install(source);
                string installedManifest=Path.Combine(root,"BRIDETIA","installed-manifest.json");
                string backup=Path.Combine(root, "BRIDETIA", "install-stage", "old-" + m.Version + ".json");
                // The downloaded manifest is stored as old-<Version>.json under install-stage and
                // at the path Install returned, and each copy is also written over
                // installed-manifest.json, so that file ends equal to the downloaded manifest.
                File.Copy(manifestPath, backup, true);
                File.Copy(backup, installedManifest, true);
                File.Copy(manifestPath, applied, true);
                File.Copy(applied, installedManifest, true);
                // Revalidation progress maps into 87–97; a fraction of 1.0 gives 97.
                engine.Revalidate(root,m,delegate(string message,double progress){ show(message,87+(int)(progress*10)); });
            });
            show("Client is up to date.", 100);
        } catch (WebException) { show("No internet connection or update server is unavailable. You can still play.",0); }
        catch (Exception ex) { show("Update failed: " + ex.Message,0); }
        finally { try{Directory.Delete(temp,true);}catch{} busy=false; play.Enabled=true; check.Enabled=true; play.Text = play.Text=="OPEN ANOTHER CLIENT" ? "OPEN ANOTHER CLIENT" : "PLAY"; }
    }
    /// <summary>
    /// Apply runs only when no game process is found, because it replaces Conquer.exe, which
    /// Windows does not let be overwritten while a copy of it is running.
    /// </summary>
    void Play() {
        try {
            if(busy) return;
            bool running=GameRunning();
            string exe=Path.Combine(root,"Conquer.exe");
            if(!File.Exists(exe)) throw new Exception("Install this launcher in the game client folder.");
            if(!running) ClientOptions.Apply(root);
            Process game=Process.Start(new ProcessStartInfo(exe,"blacknull"){WorkingDirectory=root,UseShellExecute=true});
            status.Text="Game started. PLAY opens another client."; play.Text="OPEN ANOTHER CLIENT";
            // Only a saved Priority of "1" raises the new process's priority; if that fails, the
            // game keeps running and only the status text changes.
            if(ClientOptions.Read(root,"Priority","0")=="1") { try { game.PriorityClass=ProcessPriorityClass.AboveNormal; } catch { status.Text="Game started; priority setting was unavailable."; } }
        } catch(Exception ex) { MessageBox.Show(this,ex.Message,"BRIDETIA",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// The mutex name is built from PatchEngine.FileHash of the launcher's own location in the
    /// session-local namespace; a second launcher that gets the same name returns at once.
    /// </summary>
    [STAThread] static void Main() {
        string identity="Local\\BRIDETIA-"+PatchEngine.FileHash(System.Reflection.Assembly.GetExecutingAssembly().Location);
        bool created; using (Mutex single=new Mutex(true,identity,out created)) { if (!created) return;
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Launcher()); }
    }
}
/// <summary>
/// Reads the saved launcher choices, edits INI text and writes them, with the patched executable,
/// into the game files.
/// </summary>
public static class ClientOptions {
    /// <summary>
    /// Section names in 3DEffect.ini whose Amount key Apply switches between zero and its default.
    /// </summary>
    static readonly string[] Cosmetic={"phoenix","goldendragon","fastflash","rainbow","purpleray","moon","goldenkylin","recovery"};
    /// <summary>
    /// Returns 2 when the monitor is at least 1024×768, else 0: 1366×768 gives 2, 1280×720 gives 0
    /// because its height is below 768.
    /// </summary>
    public static int AutomaticResolution(Size monitor) { return monitor.Width>=1024 && monitor.Height>=768 ? 2 : 0; }
    /// <summary>
    /// Ignores sections, matches keys case-sensitively and returns the first match; a missing file
    /// gives the fallback.
    /// </summary>
    public static string Read(string root,string key,string fallback) {
        string path=Path.Combine(root,"BRIDETIA","user-settings.ini");
        if(File.Exists(path)) foreach(var line in File.ReadAllLines(path)) { int i=line.IndexOf('='); if(i>0&&line.Substring(0,i).Trim()==key) return line.Substring(i+1).Trim(); }
        return fallback;
    }
    /// <summary>
    /// Section and key match case-insensitively, and the first match inside the section wins; lines
    /// before any header belong to the "" section.
    /// </summary>
    public static string GetIni(string text,string section,string key,string fallback) {
        var lines=text.Replace("\r","").Split('\n'); string current="";
        foreach(string source in lines) { string line=source.Trim(); if(line.StartsWith("[")&&line.EndsWith("]")) current=line.Substring(1,line.Length-2); else if(current.Equals(section,StringComparison.OrdinalIgnoreCase)) { int i=line.IndexOf('='); if(i>0&&line.Substring(0,i).Trim().Equals(key,StringComparison.OrdinalIgnoreCase)) return line.Substring(i+1).Trim(); } }
        return fallback;
    }
    /// <summary>
    /// Rewrites the first matching key line as key=value, dropping its old spacing; otherwise
    /// inserts after the last line of the last matching section, and with no such section appends a
    /// new one. "[A]\nx=1\n[B]" with key y in A gives "[A]\r\nx=1\r\ny=v\r\n[B]"; output always
    /// uses CRLF.
    /// </summary>
    public static string SetIni(string text,string section,string key,string value) {
        List<string> lines=new List<string>(text.Replace("\r","").Split('\n')); string current=""; int insert=-1;
        for(int n=0;n<lines.Count;n++) {
            string line=lines[n].Trim();
            if(line.StartsWith("[")&&line.EndsWith("]")) { if(current.Equals(section,StringComparison.OrdinalIgnoreCase)&&insert<0)insert=n; current=line.Substring(1,line.Length-2); if(current.Equals(section,StringComparison.OrdinalIgnoreCase))insert=n+1; continue; }
            if(current.Equals(section,StringComparison.OrdinalIgnoreCase)) { int i=line.IndexOf('='); if(i>0&&line.Substring(0,i).Trim().Equals(key,StringComparison.OrdinalIgnoreCase)) { lines[n]=key+"="+value; return string.Join("\r\n",lines.ToArray()); } insert=n+1; }
        }
        if(insert<0) { lines.Add("["+section+"]"); lines.Add(key+"="+value); }
        else lines.Insert(insert,key+"="+value);
        return string.Join("\r\n",lines.ToArray());
    }
    /// <summary>
    /// Writes a sibling temp file, then swaps it in with File.Replace, keeping no backup, or with
    /// File.Move for a new file; finally deletes the temp file if it is still there after a failed
    /// swap.
    /// </summary>
    static void Atomic(string path,byte[] bytes) { string temp=path+".torteza-tmp"; File.WriteAllBytes(temp,bytes); try { if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); } finally { if(File.Exists(temp))File.Delete(temp); } }
    /// <summary>
    /// Works on a copy, accepts only 20, 30 or 40 and throws when the bytes at fixed offsets are
    /// not among the expected values. It sets those bytes to one fixed layout, so the SHA-256 does
    /// not depend on the FPS or display value the file held, and requires one of two known digests.
    /// It then restores the display bytes and writes the FPS byte: 40→0x19, 30→0x22, 20→0x32.
    /// </summary>
    public static byte[] FrameLimit(byte[] input,int fps) {
        if(fps!=20&&fps!=30&&fps!=40) throw new ArgumentException("Unsupported FPS limit.");
        byte[] data=(byte[])input.Clone();
        // A file of 536395 bytes or fewer yields 0 here, which fails the next check before any
        // out-of-range index is read.
        byte oldFps=data.Length>536395?data[536386]:(byte)0;
        if((oldFps!=0x19&&oldFps!=0x22&&oldFps!=0x32)||data[536395]!=oldFps||data[536384]!=0x8D||data[536385]!=0x51||data[536387]!=0x3B||data[536388]!=0xC2||data[536393]!=0x83||data[536394]!=0xC1||data[536396]!=0x51) throw new Exception("This client build does not support the selected FPS control.");
        if(data[847365]!=0xFF||data[847366]!=0x90||(data[847367]!=0x88&&data[847367]!=0xFC)||data[847368]!=0x00||data[847369]!=0x00||data[847370]!=0x00) throw new Exception("Unknown inspection instruction.");
        data[847367]=0x88;
        data[536386]=data[536395]=0x19;
        int[] modeMemory={614422,614888,615269,615512};
        foreach(int x in modeMemory) { if(data[x]!=0x10&&data[x]!=0x20) throw new Exception("Unknown display-mode instruction."); data[x]=0x10; }
        using(SHA256 sha=SHA256.Create()) {
            string actual=BitConverter.ToString(sha.ComputeHash(data)).Replace("-",string.Empty).ToLowerInvariant();
            if(actual!="66054d09cb3cec61d4b2d5c407a2505eff197eceffdb3055f41539df4708409b" && actual!="eb628ebb6a08ced1c399e141a7a074da8aad52c7bdac943d899e24547f6777a3") throw new Exception("Client version changed. FPS compatibility needs a launcher update.");
        }
        foreach(int x in modeMemory) data[x]=input[x];
        data[847367]=0xFC;
        data[536386]=data[536395]= fps==40 ? (byte)0x19 : fps==30 ? (byte)0x22 : (byte)0x32;
        return data;
    }
    /// <summary>
    /// Reads and patches the executable in memory first, so an unrecognised build or bad FPS throws
    /// before any file is written. Code page 28591 maps each byte to one character, so non-ASCII
    /// bytes in the ini files survive the round trip.
    /// </summary>
    public static void Apply(string root) {
        int fps; if(!int.TryParse(Read(root,"FPS","40"),out fps)) throw new Exception("Invalid FPS setting.");
        string exe=Path.Combine(root,"Conquer.exe");
        byte[] original=File.ReadAllBytes(exe), modified=FrameLimit(original,fps);
        bool changed=false; string ini=Path.Combine(root,"ini","GameSetUp.ini");
        string text=File.ReadAllText(ini,Encoding.GetEncoding(28591));
        string resolution=Read(root,"Resolution","auto");
        // 800 gives 0, 1024 gives 2 and anything else follows the monitor; full screen adds 1, so
        // 1024 in full screen writes 3.
        int baseIndex=resolution=="800" ? 0 : resolution=="1024" ? 2 : AutomaticResolution(Screen.PrimaryScreen.Bounds.Size);
        int screenIndex=baseIndex+(Read(root,"Fullscreen","0")=="1" ? 1 : 0);
        text=SetIni(text,"ScreenMode","ScreenModeRecord",screenIndex.ToString());
        text=SetIni(text,"GameMode","GameModeRecord",Read(root,"Detail","1")=="0" ? "0" : "1");
        string effectPath=Path.Combine(root,"ini","3DEffect.ini");
        string effectDefaultPath=Path.Combine(root,"BRIDETIA","settings-defaults","3DEffect.ini");
        string effects=File.ReadAllText(effectPath,Encoding.GetEncoding(28591));
        string effectDefaults=File.ReadAllText(effectDefaultPath,Encoding.GetEncoding(28591));
        bool hideCosmetic=Read(root,"GemEffects","1")=="0";
        // Only sections with Amount in both the defaults and the live file change: hidden writes
        // 0, shown restores the default amount.
        foreach(string key in Cosmetic) {
            string value=GetIni(effectDefaults,key,"Amount",null);
            if(value!=null&&GetIni(effects,key,"Amount",null)!=null) effects=SetIni(effects,key,"Amount",hideCosmetic?"0":value);
        }
        int[] flags={614422,614888,615269,615512};
        // Sets the display bytes to 0x20 for full screen or 0x10 otherwise, the same two values
        // FrameLimit accepts.
        foreach(int flag in flags) modified[flag]=(byte)(Read(root,"Fullscreen","0")=="1"?0x20:0x10);
        // The executable is rewritten only when some byte differs; both ini files are always
        // rewritten.
        for(int i=0;i<original.Length;i++) if(original[i]!=modified[i]) { changed=true; break; }
        if(changed) Atomic(exe,modified);
        Atomic(ini,Encoding.GetEncoding(28591).GetBytes(text));
        Atomic(effectPath,Encoding.GetEncoding(28591).GetBytes(effects));
    }
    /// <summary>
    /// Runs only on Windows NT and only when the folder holds Conquer.exe and c3.wdf; it hides
    /// every top-level file and folder, the BRIDETIA folder included, except BRIDETIA.exe and
    /// START_HERE.txt, and skips any entry that fails.
    /// </summary>
    public static void HideTechnicalFiles(string root) {
        if(Environment.OSVersion.Platform!=PlatformID.Win32NT||!File.Exists(Path.Combine(root,"Conquer.exe"))||!File.Exists(Path.Combine(root,"c3.wdf")))return;
        foreach(string entry in Directory.GetFileSystemEntries(root)) { string name=Path.GetFileName(entry); if(name=="BRIDETIA.exe"||name=="START_HERE.txt")continue; try { File.SetAttributes(entry,File.GetAttributes(entry)|FileAttributes.Hidden); } catch {} }
    }
    /// <summary>
    /// Replaces the whole file with one key=value line per entry, so keys left out of the
    /// dictionary are dropped.
    /// </summary>
    public static void Save(string root,Dictionary<string,string> settings) {
        var builder=new StringBuilder();
        foreach(var pair in settings) builder.AppendLine(pair.Key+"="+pair.Value);
        Atomic(Path.Combine(root,"BRIDETIA","user-settings.ini"),Encoding.UTF8.GetBytes(builder.ToString()));
    }
}
/// <summary>
/// Loads each control from user-settings.ini through ClientOptions.Read and writes all six keys
/// together on SAVE; a stored value outside the known ones shows as the default choice, so FPS "25"
/// appears as 40.
/// </summary>
public sealed class SettingsWindow : Form {
    string root; ComboBox resolution,fps,detail; CheckBox fullscreen,gems,priority;
    public SettingsWindow(string client) {
        root=client; Text="BRIDETIA Settings"; ClientSize=new Size(460,425); FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=MinimizeBox=false; StartPosition=FormStartPosition.CenterParent; BackColor=Color.FromArgb(20,24,31);
        ForeColor=Color.White; Font=new Font("Segoe UI",10F);
        resolution=Choice("Resolution",30,new[]{"Automatic (monitor)","800 x 600","1024 x 768"},ClientOptions.Read(root,"Resolution","auto")=="800"?1:ClientOptions.Read(root,"Resolution","auto")=="1024"?2:0);
        fullscreen=Toggle("Full screen (32-bit display)",75,ClientOptions.Read(root,"Fullscreen","0")=="1");
        fps=Choice("FPS limit",115,new[]{"20 FPS","30 FPS","40 FPS (native)"},ClientOptions.Read(root,"FPS","40")=="20"?0:ClientOptions.Read(root,"FPS","40")=="30"?1:2);
        detail=Choice("Graphics detail",160,new[]{"Low","Normal"},ClientOptions.Read(root,"Detail","1")=="0"?0:1);
        gems=Toggle("Show cosmetic gem effects",205,ClientOptions.Read(root,"GemEffects","1")=="1");
        priority=Toggle("Give the game higher CPU priority",245,ClientOptions.Read(root,"Priority","0")=="1");
        Size monitor=Screen.PrimaryScreen.Bounds.Size;
        Controls.Add(new Label{Text="Monitor: "+monitor.Width+" x "+monitor.Height+" (primary)\nClassic client render: 800 x 600 or 1024 x 768.",Left=24,Top=280,Width=412,Height=42,Font=new Font("Segoe UI",9F),ForeColor=Color.FromArgb(229,190,116)});
        Controls.Add(new Label{Text="Skill, status and PK effects remain visible.\nFPS is a limit; actual performance depends on your PC.",Left=24,Top=328,Width=412,Height=42,Font=new Font("Segoe UI",9F),ForeColor=Color.Silver});
        var save=new Button{Text="SAVE",Left=310,Top=382,Width=125,Height=32,BackColor=Color.FromArgb(229,190,116),ForeColor=Color.Black,FlatStyle=FlatStyle.Flat};
        // Maps each control back to the strings Read and Apply compare against
        // ("auto"/"800"/"1024", "0"/"1", "20"/"30"/"40"); if saving throws, the dialog stays open
        // and shows the message.
        save.Click+=delegate{ try { ClientOptions.Save(root,new Dictionary<string,string>{{"Resolution",resolution.SelectedIndex==0?"auto":resolution.SelectedIndex==1?"800":"1024"},{"Fullscreen",fullscreen.Checked?"1":"0"},{"FPS",fps.SelectedIndex==0?"20":fps.SelectedIndex==1?"30":"40"},{"Detail",detail.SelectedIndex==0?"0":"1"},{"GemEffects",gems.Checked?"1":"0"},{"Priority",priority.Checked?"1":"0"}}); DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"BRIDETIA");}};
        Controls.Add(save);
    }
    /// <summary>
    /// Adds a label and a read-only drop-down on one row; selected must be a valid index into
    /// values or setting it throws.
    /// </summary>
    ComboBox Choice(string name,int y,string[] values,int selected){ Controls.Add(new Label{Text=name,Left=24,Top=y+4,Width=185,Height=26});var box=new ComboBox{Left=220,Top=y,Width=215,DropDownStyle=ComboBoxStyle.DropDownList};box.Items.AddRange(values);box.SelectedIndex=selected;Controls.Add(box);return box;}
    CheckBox Toggle(string text,int y,bool value){var check=new CheckBox{Text=text,Left=24,Top=y,Width=412,Height=28,Checked=value};Controls.Add(check);return check;}
}
}
