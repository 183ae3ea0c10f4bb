/*
 * A desktop window for a developer workroom. It signs in with email and password against endpoints
 * taken from config and keeps the refresh token on disk, protected per Windows user. Each work
 * action (start a tool, status, sync, finish) runs client.mjs under a downloaded Node, sending one
 * JSON input on stdin and reading JSON lines of progress and a final result from stdout. Guard
 * lets only one user operation run at a time through the busy flag, while ShowInfo fills the
 * incoming and pending lists from a quiet status action after actions, on folder change and on a
 * 60-second timer. The same form can instead run one action hidden, answer requests through
 * HandleRemote, save a screenshot for Probe, or play a QA plan step by step. Action refreshes the
 * token first, so a session must already exist from Login or Restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One form holds both the controls and the session tokens. Everything runs on the UI thread's
/// async context except the Node child-process loop, which runs inside Task.Run and posts progress
/// back with BeginInvoke.
/// </summary>
internal sealed class DeveloperWindow : Form
{
    /// <summary>
    /// Stays 0 unless RunHeadless or RunQa catches a failure, which sets it to 1.
    /// </summary>
    public static int ExitCode;
    readonly Dictionary<string, object> config;
    readonly JavaScriptSerializer json;
    readonly HttpClient http;
    readonly TextBox email, password, folder;
    readonly Caption brand, heading, detail, status, userLabel, info, toolsLabel, pendingLabel, pendingNote;
    readonly Caption incomingLabel, incomingTitle, incomingNote, serverLine, emailCaption, passwordCaption, loginNote;
    readonly Button receiveButton;
    readonly Button finishButton, change, loginButton, logoutButton;
    readonly List<Button> toolButtons;
    /// <summary>
    /// Each entry is a pair of code and label. The code is what goes into qaTool, and the array
    /// order is the left-to-right order of the tool buttons.
    /// </summary>
    readonly static string[][] Tools = {
        new[] { "AXD", "레퍼런스" }, new[] { "AXI", "이미지" }, new[] { "AXC", "녹화" }, new[] { "AXE", "편집" }, new[] { "AXP", "플레이어" }
    };
    readonly PendingList pendingList;
    readonly PendingList incomingList;
    readonly Panel login, work;
    readonly Mark mark;
    readonly NeutralProgress bar;
    readonly static Color Accent = Color.FromArgb(0xE5, 0x48, 0x4D);
    readonly static Color Warn = Color.FromArgb(0xFF, 0xAA, 0x5A);
    readonly List<object> reports;
    /// <summary>
    /// busy is the single-operation lock taken and released by Guard (RunQa also sets it by hand to
    /// simulate a running job). refreshing stops a second ShowInfo from starting while one is still
    /// reading status.
    /// </summary>
    bool busy, refreshing;
    /// <summary>
    /// All six values go into every Action input. Tool buttons, HandleRemote and RunHeadless set
    /// only qaTool; the others are set only by RunQa's generic step, so in normal use they stay
    /// null, and once set they carry over to later actions.
    /// </summary>
    string qaSummary, qaNext, qaValidation, qaTool, qaFile, qaText;
    /// <summary>
    /// Names the running operation for the refusal and closing messages; Guard resets it to empty
    /// when it finishes.
    /// </summary>
    string working = "";
    /// <summary>
    /// Sent as the Bearer header by Request. Login, RefreshSession and Restore replace it, and
    /// Logout or a failed restore source clears it.
    /// </summary>
    string idToken;
    /// <summary>
    /// Only this token is written to disk, through SaveSession, and every RefreshSession replaces
    /// it and rewrites the file.
    /// </summary>
    string refreshToken;
    /// <summary>
    /// Cached so that concurrent Node() calls share one download and unpack instead of racing on
    /// the same folders.
    /// </summary>
    Task<string> nodeTask;
    string SessionFile { get { return Path.Combine(DeveloperProgram.Data, "session.bin"); } }
    string WindowFile { get { return Path.Combine(DeveloperProgram.Data, "window.json"); } }
    /// <summary>
    /// The session file of the sibling developer data folder that sits next to Data, read by
    /// Restore as a second source.
    /// </summary>
    string TlSessionFile { get { return Path.Combine(Path.GetDirectoryName(DeveloperProgram.Data), "TradingLifeDeveloper", "session.bin"); } }
    /// <summary>
    /// True when the program was started with a command-line action, in which case the form stays
    /// hidden and RunHeadless runs that action once.
    /// </summary>
    bool Headless { get { return DeveloperProgram.RunAction != null; } }
    public DeveloperWindow()
    {
        config = DeveloperProgram.Config;
        json = DeveloperProgram.Json;
        // The 15-minute timeout applies to every call on this client, including the Node download
        // and the status and sign-in posts.
        http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        toolButtons = new List<Button>();
        reports = new List<object>();
        Text = Headless ? "AX 개발 작업실 · 명령줄" : "AX 개발 작업실";
        ClientSize = new Size(640, 760);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        MinimumSize = SizeFromClientSize(new Size(560, 620));
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        // The hidden form is still created and shown, so the Shown event fires and reaches
        // RunHeadless.
        if (Headless) { ShowInTaskbar = false; Opacity = 0; WindowState = FormWindowState.Minimized; }
        mark = new Mark(Icon);
        Controls.Add(mark);
        brand = Caption(this, "AX  /  DEVELOPER", Theme.Title, Theme.Text);
        heading = Caption(this, "로그인하고 개발을 이어 가세요", Theme.Heading, Theme.Text);
        detail = Caption(this, "TradingLife 와 같은 계정으로 로그인하면 이 PC 에서 계속 유지됩니다.", Theme.Body, Theme.Muted);
        login = new Panel(); Controls.Add(login);
        emailCaption = Caption(login, "이메일", Theme.Small, Theme.Muted);
        email = Input(login, false, "");
        passwordCaption = Caption(login, "비밀번호", Theme.Small, Theme.Muted);
        password = Input(login, true, "");
        // The lists are loaded only after a successful login, because StartInfo does nothing while
        // the work panel is hidden.
        loginButton = Button(login, "로그인", async (s, e) =>
        {
            Exception error = await Guard("로그인", Login);
            if (error == null) StartInfo();
        });
        // Pressing Enter in either field triggers the login button.
        AcceptButton = loginButton;
        loginNote = Caption(login, "TradingLife 개발 작업실과 같은 이메일 · 비밀번호입니다. 처음이라면 TradingLife 앱의 회원가입에서 받은 메일로 비밀번호를 한 번 설정하세요.", Theme.Small, Theme.Muted);
        loginNote.Wrap = true;
        userLabel = Caption(this, "", Theme.Body, Theme.Muted); userLabel.RightAligned = true; userLabel.Visible = false;
        logoutButton = Button(this, "로그아웃", async (s, e) =>
        {
            // Logout is wrapped in Guard only so that it is refused while another operation is
            // running. Task.FromResult just gives the lambda something to await.
            await Guard("로그아웃", async () => { Logout(); await Task.FromResult(0); });
        });
        ((MonoButton)logoutButton).Ghost = true; logoutButton.Font = Theme.Small; logoutButton.Visible = false;
        work = new Panel { Visible = false };
        Controls.Add(work);
        folder = Input(work, false, "작업 폴더");
        folder.ReadOnly = true;
        // This default folder is overridden further down, first by the remembered workspace.json
        // path and then by RunFolder.
        folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AX");
        change = Button(work, "변경", (s, e) =>
        {
            using (var dialog = new FolderBrowserDialog())
                if (dialog.ShowDialog() == DialogResult.OK) { folder.Text = dialog.SelectedPath; StartInfo(); }
        });
        ((MonoButton)change).Ghost = true;
        toolsLabel = Caption(work, "개발자 버전 실행", Theme.BodyBold, Theme.Text);
        for (int index = 0; index < Tools.Length; ++index)
        {
            // Copying the code into a local inside the loop gives each click handler its own
            // value. The loop index itself is one shared variable and would have moved past the
            // end by the time any handler ran.
            string tool = Tools[index][0];
            Button button = Button(work, tool + " " + Tools[index][1], async (s, e) =>
            {
                await Guard(tool + " 실행", async () => { qaTool = tool; await Action("start"); });
            });
            button.Font = Theme.Small;
            toolButtons.Add(button);
        }
        incomingLabel = Caption(work, "받을 작업 확인 중", Theme.Small, Theme.Muted);
        incomingTitle = Caption(work, "받을 파일 확인 중", Theme.BodyBold, Theme.Text);
        incomingNote = Caption(work, "다른 개발자가 서버에 올린 것", Theme.Small, Theme.Faint);
        receiveButton = Button(work, "최신 작업 받기", async (s, e) =>
        {
            await Guard("최신 작업 받기", Sync);
        });
        receiveButton.Font = Theme.Small;
        incomingList = new PendingList("받을 파일 없음 · 서버와 같습니다"); Add(work, incomingList);
        serverLine = Caption(work, "", Theme.Small, Theme.Faint);
        pendingLabel = Caption(work, "올릴 파일 확인 중", Theme.BodyBold, Theme.Text);
        pendingNote = Caption(work, "커밋한 것만 올립니다", Theme.Small, Theme.Faint);
        finishButton = Button(work, "개발서버에 커밋", async (s, e) =>
        {
            await Guard("개발서버에 커밋", Finish);
        });
        finishButton.Font = Theme.Small;
        pendingList = new PendingList("올릴 파일 없음 · 서버와 같습니다"); Add(work, pendingList);
        info = Caption(work, "", Theme.Small, Theme.Faint);
        status = Caption(this, "등록된 두 개발자 계정만 개발 자료에 들어올 수 있습니다.", Theme.Body, Theme.Muted);
        status.Wrap = true;
        bar = new NeutralProgress { Visible = false }; Controls.Add(bar);
        // Every control is placed by hand in Arrange, so a resize has to redo the whole layout.
        Resize += (s, e) => Arrange();
        Arrange();
        // Runs before the form is shown, so a saved position can replace the centred start
        // position.
        RestoreWindow();
        // 닫을 때 무슨 일을 끝내는 중이면 막습니다.
        FormClosing += (s, e) =>
        {
            // Only UserClosing is cancelled. Other close reasons, such as Windows shutting down,
            // close the form even while an operation is running.
            if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                status.Text = "'" + working + "' 중이라 닫지 않았습니다. 끝난 뒤 닫아 주세요. 지금 파일은 그대로 있습니다.";
                DeveloperProgram.Log("창 · 닫기 · '" + working + "' 중이라 막음");
            }
        };
        // The size and position are saved on every close, even after a refused close was later
        // retried.
        FormClosed += (s, e) => SaveWindow();
        // Any read or parse error is swallowed, and an empty saved path is ignored, so a broken
        // file just leaves the default folder in place.
        try { string remembered = Path.Combine(DeveloperProgram.Data, "workspace.json"); if (File.Exists(remembered)) { string saved = DeveloperProgram.Str(json.Deserialize<Dictionary<string, object>>(File.ReadAllText(remembered)), "path"); if (saved != "") folder.Text = saved; } } catch { }
        if (DeveloperProgram.RunFolder != null) folder.Text = DeveloperProgram.RunFolder;
        Shown += async (s, e) =>
        {
            // A probe run only takes a screenshot of the first layout and closes, without signing
            // in.
            if (DeveloperProgram.Probe != null) { SaveCapture(DeveloperProgram.Probe); Close(); }
            else
            {
                if (Headless) await RunHeadless();
                else
                {
                    WindowHandoff.Serve(this);
                    // Restore runs inside Guard, so its errors land in the status line. When no
                    // saved session works, the login panel stays visible, and the work.Visible
                    // check then skips loading the lists.
                    Exception restored = await Guard("로그인 확인", async () => { await Restore(); });
                    if (restored == null && work.Visible) StartInfo();
                    // The QA plan starts only after the restore attempt has finished, so its first
                    // step sees the signed-in or signed-out state that resulted.
                    if (DeveloperProgram.QaFile != null) await RunQa();
                }
            }
        };
        // Every 60000 ms the lists are refreshed, but not while an operation is running, while
        // signed out, or in a hidden run.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 60000 };
        timer.Tick += (s, e) => { if (!busy && work.Visible && !Headless) StartInfo(); };
        timer.Start();
    }
    static void Add(Control parent, Control child) { parent.Controls.Add(child); }
    /// <summary>
    /// Lays out every control from the client size. At 640x760: content = 600, the status line sits
    /// at y 714, work height = max(444, 714-16-62) = 636, section = max(98, (636-248)/2) = 194,
    /// incomingList spans 144–338, lower = 144+194+44 = 382, pendingList starts at 418, and info
    /// sits at 620.
    /// </summary>
    void Arrange()
    {
        int w = ClientSize.Width, h = ClientSize.Height, content = w - 40;
        mark.SetBounds(20, 18, 28, 28);
        brand.SetBounds(58, 18, 240, 28);
        logoutButton.SetBounds(w - 20 - 76, 18, 76, 28);
        userLabel.SetBounds(308, 18, Math.Max(0, logoutButton.Left - 12 - 308), 28);
        status.SetBounds(20, h - 46, content, 34);
        bar.SetBounds(20, h - 8, content, 3);
        heading.SetBounds(20, 68, content, 28);
        detail.SetBounds(20, 100, content, 18);
        login.SetBounds(20, 140, content, 230);
        int field = Math.Min(360, content);
        // The bounds go on the box's parent control, the Field that Input added, rather than on
        // the TextBox itself.
        emailCaption.SetBounds(0, 0, field, 16); email.Parent.SetBounds(0, 20, field, 32);
        passwordCaption.SetBounds(0, 64, field, 16); password.Parent.SetBounds(0, 84, field, 32);
        loginButton.SetBounds(0, 132, 160, 32);
        loginNote.SetBounds(0, 180, content, 34);
        // The 444 floor keeps section at no less than 98 when the window is at its minimum size.
        work.SetBounds(20, 62, content, Math.Max(444, status.Top - 16 - 62));
        change.SetBounds(content - 72, 0, 72, 32);
        folder.Parent.SetBounds(0, 0, change.Left - 8, 32);
        int tools = toolsLabel.TextWidth, left = tools + 12;
        toolsLabel.SetBounds(0, 40, tools, 32);
        // The buttons share the row after the label, with 8 px gaps. If left were 112 at content
        // 600: width = (600-112-32)/5 = 91, and the last button takes the remainder, 600-112-4*99
        // = 92, so the row always ends flush at content.
        int width = Math.Max(40, (content - left - 8 * (toolButtons.Count - 1)) / toolButtons.Count);
        for (int index = 0; index < toolButtons.Count; ++index)
            toolButtons[index].SetBounds(left + index * (width + 8), 40, index == toolButtons.Count - 1 ? content - left - index * (width + 8) : width, 32);
        int section = Math.Max(98, (work.Height - 248) / 2);
        incomingLabel.SetBounds(0, 80, content, 20);
        Section(incomingTitle, incomingNote, receiveButton, 108, content);
        incomingList.SetBounds(0, 144, content, section);
        serverLine.SetBounds(0, 144 + section + 8, content, 16);
        int lower = 144 + section + 44;
        Section(pendingLabel, pendingNote, finishButton, lower, content);
        pendingList.SetBounds(0, lower + 36, content, section);
        info.SetBounds(0, lower + 36 + section + 8, content, 16);
    }
    /// <summary>
    /// The action button is right-aligned at 128 px. The title is sized to its text, and the note
    /// fills the gap with 12 px on each side, clamped to 0 when the title is wide.
    /// </summary>
    static void Section(Caption title, Caption note, Button action, int y, int w)
    {
        action.SetBounds(w - 128, y, 128, 28);
        int titleWidth = title.TextWidth;
        title.SetBounds(0, y, titleWidth, 28);
        note.SetBounds(titleWidth + 12, y, Math.Max(0, action.Left - 24 - titleWidth), 28);
    }
    /// <summary>
    /// Skipped for probe, QA and hidden runs, so those always start at the default layout. Any
    /// missing key or bad value throws and is swallowed, which keeps the centred start.
    /// </summary>
    void RestoreWindow()
    {
        if (DeveloperProgram.Probe != null || DeveloperProgram.QaFile != null || Headless || !File.Exists(WindowFile)) return;
        try
        {
            Dictionary<string, object> values = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(WindowFile));
            // The saved size is raised to at least MinimumSize, so a hand-edited tiny size cannot
            // shrink the window below its limit.
            Rectangle rect = new Rectangle(Convert.ToInt32(values["x"]), Convert.ToInt32(values["y"]), Math.Max(MinimumSize.Width, Convert.ToInt32(values["width"])), Math.Max(MinimumSize.Height, Convert.ToInt32(values["height"])));
            // A 30 px strip of the title bar, inset 40 px on each side, must touch some monitor's
            // working area. For example, a saved x of -2000 with a single monitor spanning 0–1920
            // matches nothing, so the window stays centred and can still be dragged.
            Rectangle title = new Rectangle(rect.Left + 40, rect.Top, Math.Max(1, rect.Width - 80), 30);
            bool visible = false;
            foreach (Screen monitor in Screen.AllScreens) if (monitor.WorkingArea.IntersectsWith(title)) visible = true;
            if (!visible) return;
            StartPosition = FormStartPosition.Manual;
            Bounds = rect;
            if (Convert.ToBoolean(values["maximized"])) WindowState = FormWindowState.Maximized;
        }
        catch { }
    }
    void SaveWindow()
    {
        if (DeveloperProgram.Probe != null || DeveloperProgram.QaFile != null || Headless) return;
        // RestoreBounds is used when the window is maximized or minimized, so the normal size is
        // stored and the maximized state is kept as a separate flag.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        try { File.WriteAllText(WindowFile, json.Serialize(new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height, maximized = WindowState == FormWindowState.Maximized })); }
        catch { }
    }
    void ShowWork(bool signedIn)
    {
        login.Visible = heading.Visible = detail.Visible = !signedIn;
        work.Visible = userLabel.Visible = logoutButton.Visible = signedIn;
    }
    Caption Caption(Control parent, string text, Font font, Color color)
    {
        Caption caption = new Caption { Text = text, Font = font, ForeColor = color };
        Add(parent, caption);
        return caption;
    }
    /// <summary>
    /// Returns the inner TextBox, so callers reach the Field wrapper through the box's Parent.
    /// </summary>
    TextBox Input(Control parent, bool secret, string prefix)
    {
        Field field = new Field(secret, prefix);
        Add(parent, field);
        return field.Box;
    }
    /// <summary>
    /// Always creates a MonoButton; the casts that set Ghost elsewhere rely on this.
    /// </summary>
    Button Button(Control parent, string text, EventHandler click)
    {
        Button button = new MonoButton { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Theme.Raised, ForeColor = Theme.Text, Font = Theme.Control };
        button.FlatAppearance.BorderSize = 0;
        button.Click += click;
        Add(parent, button);
        return button;
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // DarkCaption needs the native handle, so it runs only after the base class has created
        // it.
        Theme.DarkCaption(Handle);
    }
    /// <summary>
    /// Runs one user operation at a time and never rethrows. When busy, it returns a fresh
    /// InvalidOperationException without running anything, so callers that only test for null treat
    /// a refusal as a failure. Otherwise it disables the panels, shows a marquee, runs the action,
    /// turns any exception into the status text and a report entry, and always clears the password
    /// and re-enables the controls.
    /// </summary>
    async Task<Exception> Guard(string what, Func<Task> action)
    {
        if (busy) { status.Text = "[" + what + "] 을 시작하지 않았습니다 — 지금 '" + working + "' 중입니다. 끝난 뒤 다시 하세요."; DeveloperProgram.Log(what + " · '" + working + "' 중이라 건너뜀"); return new InvalidOperationException(status.Text); }
        busy = true; working = what;
        login.Enabled = work.Enabled = logoutButton.Enabled = false;
        bar.Visible = true; bar.Style = ProgressBarStyle.Marquee;
        status.Text = what + " · 준비하고 있습니다…"; DeveloperProgram.Log(what + " · 시작");
        Exception error = null;
        // The log records the final status text that the action left behind.
        try { await action(); DeveloperProgram.Log(what + " · 끝 · " + status.Text); }
        catch (Exception caught) { error = caught; bar.Style = ProgressBarStyle.Continuous; bar.Value = 0; status.Text = caught.Message; reports.Add(new { error = caught.Message }); DeveloperProgram.Log(what + " · 실패 · " + caught.Message); }
        finally
        {
            // 암호는 성공하든 실패하든 남기지 않습니다.
            password.Text = "";
            // Controls are re-enabled here no matter how the action ended, so an exception cannot
            // leave the window locked.
            busy = false; working = ""; login.Enabled = true; work.Enabled = true; logoutButton.Enabled = true;
            bar.Style = ProgressBarStyle.Continuous; bar.Visible = false;
        }
        return error;
    }
    /// <summary>
    /// Always sends a POST. With form set, values are converted with Convert.ToString, so true
    /// becomes "True"; otherwise the body is JSON. On failure, Bearer calls surface the server's
    /// "error" field when one parses, while sign-in and refresh calls, which send no Bearer header,
    /// always get the fixed login hint and lose the server's detail.
    /// </summary>
    async Task<Dictionary<string, object>> Request(string url, Dictionary<string, object> body, bool bearer, bool form = false)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
        {
            if (bearer) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);
            if (form)
            {
                List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<string, object> item in body) fields.Add(new KeyValuePair<string, string>(item.Key, Convert.ToString(item.Value)));
                request.Content = new FormUrlEncodedContent(fields);
            }
            else request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await http.SendAsync(request))
            {
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    if (bearer) { string message = null; try { message = DeveloperProgram.Str(json.Deserialize<Dictionary<string, object>>(text), "error"); } catch { } if (!string.IsNullOrEmpty(message)) throw new InvalidOperationException(message); }
                    throw new InvalidOperationException("로그인 정보를 확인하세요. 처음 쓸 때는 TradingLife 앱의 회원가입에서 비밀번호를 설정해 주세요.");
                }
                return json.Deserialize<Dictionary<string, object>>(text);
            }
        }
    }
    /// <summary>
    /// Protected for the current Windows user with the "AXDeveloper" entropy bytes. Restore must
    /// unprotect with the same bytes, or decryption fails.
    /// </summary>
    void SaveSession() { File.WriteAllBytes(SessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Encoding.UTF8.GetBytes("AXDeveloper"), DataProtectionScope.CurrentUser)); }
    /// <summary>
    /// Needs a valid idToken. It asks the api's /session endpoint for the member, takes the email
    /// from there when present, then saves the session and switches to the work panel. If the
    /// request throws, no session file is written and the panels do not change.
    /// </summary>
    async Task Admit()
    {
        Dictionary<string, object> snapshot = await Request(DeveloperProgram.Str(config, "api") + "/session", new Dictionary<string, object>(), true);
        Dictionary<string, object> member = snapshot.ContainsKey("member") ? snapshot["member"] as Dictionary<string, object> : null;
        if (member != null) email.Text = DeveloperProgram.Str(member, "email");
        SaveSession();
        userLabel.Text = email.Text;
        ShowWork(true);
        status.Text = "로그인되었습니다.";
    }
    async Task Login()
    {
        string who = email.Text.Trim().ToLowerInvariant();
        if (who.Length == 0 || who.IndexOf('@') < 1) throw new InvalidOperationException("개발자 이메일을 입력하세요.");
        email.Text = who;
        Dictionary<string, object> account = await Request(DeveloperProgram.Str(config, "auth") + "accounts:signInWithPassword?key=" + DeveloperProgram.Str(config, "apiKey"),
            new Dictionary<string, object> { { "email", who }, { "password", password.Text }, { "returnSecureToken", true } }, false);
        // The sign-in response uses camelCase keys, unlike the refresh response, which uses
        // snake_case ones.
        idToken = DeveloperProgram.Str(account, "idToken"); refreshToken = DeveloperProgram.Str(account, "refreshToken");
        await Admit();
    }
    /// <summary>
    /// Sends the refresh token form-encoded and takes the new pair of tokens. Because it runs at
    /// the start of every Action, the session file is rewritten on each action.
    /// </summary>
    async Task RefreshSession()
    {
        Dictionary<string, object> token = await Request(DeveloperProgram.Str(config, "refresh") + "?key=" + DeveloperProgram.Str(config, "apiKey"),
            new Dictionary<string, object> { { "grant_type", "refresh_token" }, { "refresh_token", refreshToken } }, false, true);
        idToken = DeveloperProgram.Str(token, "id_token"); refreshToken = DeveloperProgram.Str(token, "refresh_token");
        SaveSession();
    }
    async Task<bool> Restore()
    {
        // 이 앱 자기 몫을 먼저 보고, 없으면 TradingLife 개발 작업실의 로그인을 함께 씁니다.
        // Restore tries this app's own saved session first, then the one saved by TradingLife's
        // developer workroom. Each source is unprotected with its own entropy string, so a file
        // written under one name cannot be read under the other. A source that fails to decrypt or
        // refresh clears both tokens and falls through to the next one.
        Exception failure = null;
        foreach (string[] source in new[] { new[] { SessionFile, "AXDeveloper" }, new[] { TlSessionFile, "TradingLifeDeveloper" } })
            if (File.Exists(source[0]))
                try
                {
                    // The entropy in source[1] must match the string the file was protected with,
                    // so each file is only readable as its own source.
                    refreshToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(source[0]), Encoding.UTF8.GetBytes(source[1]), DataProtectionScope.CurrentUser));
                    await RefreshSession(); await Admit(); reports.Add(new { session = source[1] });
                    // This message replaces the one Admit has just set, so it is shown only when
                    // the sibling folder's session was used.
                    if (source[1] == "TradingLifeDeveloper") status.Text = "TradingLife 개발 작업실의 로그인을 이어받았습니다.";
                    return true;
                }
                catch (Exception caught) { idToken = refreshToken = null; failure = caught; }
        // Reached only when neither source worked. When the server could not be reached or did not
        // answer, the saved file is kept and the cause is thrown to the caller. Otherwise only this
        // app's own session file is deleted here, so a stale file does not get retried on every
        // start. The TradingLife file is never touched.
        if (failure is HttpRequestException || failure is TaskCanceledException) throw failure;
        if (File.Exists(SessionFile)) { File.Delete(SessionFile); status.Text = "다시 로그인해 주세요."; }
        return false;
    }
    /// <summary>
    /// Only this app's own session file is deleted. The sibling folder's session file stays, so the
    /// next Restore can sign in from it again.
    /// </summary>
    void Logout()
    {
        if (File.Exists(SessionFile)) File.Delete(SessionFile);
        idToken = refreshToken = null;
        password.Text = "";
        ShowWork(false);
        detail.Text = "이메일과 설정한 비밀번호로 로그인하세요.";
        status.Text = "로그아웃되었습니다.";
    }
    /// <summary>
    /// The cached task is reused while it is running or has succeeded. A faulted or cancelled one
    /// is replaced, so a failed download is tried again on the next call.
    /// </summary>
    Task<string> Node() { if (nodeTask == null || nodeTask.IsFaulted || nodeTask.IsCanceled) nodeTask = EnsureNode(); return nodeTask; }
    /// <summary>
    /// The fast path needs both the executable and a .verified marker holding the configured hash.
    /// Otherwise the zip comes from the cache, or from the sibling folder's cache when its hash
    /// matches, or from the URL. It is then checked, extracted with the system tar.exe into a fresh
    /// stage folder, marked and moved into place.
    /// </summary>
    async Task<string> EnsureNode()
    {
        Dictionary<string, object> tools = (Dictionary<string, object>)config["tools"];
        Dictionary<string, object> node = (Dictionary<string, object>)tools["node"];
        string version = DeveloperProgram.Str(node, "version"), sha = DeveloperProgram.Str(node, "sha256");
        string folder = Path.Combine(DeveloperProgram.Data, "tools", "node-" + version);
        string exe = Path.Combine(folder, DeveloperProgram.Str(node, "exe"));
        if (File.Exists(exe) && File.Exists(Path.Combine(folder, ".verified")) && File.ReadAllText(Path.Combine(folder, ".verified")).Trim() == sha) return exe;
        Directory.CreateDirectory(Path.Combine(DeveloperProgram.Data, "cache"));
        string zip = Path.Combine(DeveloperProgram.Data, "cache", "node-" + version + ".zip");
        string borrowed = Path.Combine(Path.GetDirectoryName(DeveloperProgram.Data), "TradingLifeDeveloper", "cache", "node-" + version + ".zip");
        // The sibling folder's zip is copied only after its own hash matches, so a bad copy is
        // never brought into this cache.
        if (!File.Exists(zip) && File.Exists(borrowed) && Sha(borrowed) == sha) File.Copy(borrowed, zip, true);
        if (!File.Exists(zip) || Sha(zip) != sha)
        {
            using (HttpResponseMessage response = await http.GetAsync(DeveloperProgram.Str(node, "url"), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Falls back to the configured byte count when the server sends no Content-Length.
                // Progress is capped at 99 during the download: 50 MB done of 100 MB shows 50%.
                long total = response.Content.Headers.ContentLength ?? Convert.ToInt64(node["bytes"]), done = 0;
                bar.Style = ProgressBarStyle.Continuous;
                using (Stream source = await response.Content.ReadAsStreamAsync()) using (FileStream target = File.Create(zip))
                {
                    byte[] buffer = new byte[128 * 1024]; int count;
                    while ((count = await source.ReadAsync(buffer, 0, buffer.Length)) > 0) { await target.WriteAsync(buffer, 0, count); done += count; bar.Value = total > 0 ? (int)Math.Min(99, done * 100 / total) : 0; status.Text = "처음 쓸 개발 도구 받는 중 · " + bar.Value + "%"; }
                }
            }
            // Both the length and the hash must match config. A mismatch throws, and the bad zip
            // stays in the cache, where the next attempt's hash check sends it to download again.
            if (new FileInfo(zip).Length != Convert.ToInt64(node["bytes"]) || Sha(zip) != sha) throw new InvalidOperationException("Node 받기 확인에 실패했습니다.");
        }
        // A GUID suffix gives every attempt its own stage folder, so a half-extracted folder never
        // carries the final name.
        string stage = folder + "-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(stage);
        await Task.Run(delegate { using (Process unzip = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe"), "-xf " + DeveloperProgram.Quote(zip) + " -C " + DeveloperProgram.Quote(stage)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true })) { string error = unzip.StandardError.ReadToEnd(); unzip.WaitForExit(); if (unzip.ExitCode != 0) throw new InvalidOperationException("개발 도구 압축 풀기에 실패했습니다. " + error); } });
        if (!File.Exists(Path.Combine(stage, DeveloperProgram.Str(node, "exe")))) throw new InvalidOperationException("개발 도구 파일을 찾을 수 없습니다.");
        // The marker is written only after the executable is found in the stage, so the fast-path
        // check can pass only for a complete extraction.
        File.WriteAllText(Path.Combine(stage, ".verified"), sha);
        // An existing folder reaching this point has failed the fast-path check, so it is replaced
        // whole.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.Move(stage, folder);
        return exe;
    }
    /// <summary>
    /// Returns lowercase hex without dashes. Comparisons with the configured sha256 are exact
    /// string matches, so a configured value in uppercase would never match.
    /// </summary>
    static string Sha(string file) { using (SHA256 hash = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    async Task<Dictionary<string, object>> Action(string action, bool quiet = false)
    {
        string script = Path.Combine(DeveloperProgram.Data, "client.mjs");
        if (string.IsNullOrWhiteSpace(folder.Text)) throw new InvalidOperationException("작업 폴더를 고르세요.");
        // 고른 폴더는 다음에 이 창을 다시 열어도 그대로 있게 남깁니다.
        File.WriteAllText(Path.Combine(DeveloperProgram.Data, "workspace.json"), json.Serialize(new { path = Path.GetFullPath(folder.Text) }));
        // This needs refreshToken, so Action fails until Login or Restore has succeeded.
        await RefreshSession();
        string node = await Node();
        var input = new Dictionary<string, object> {
            { "config", config }, { "action", action }, { "root", Path.GetFullPath(folder.Text) }, { "token", idToken }, { "email", email.Text }, { "data", DeveloperProgram.Data },
            { "tool", qaTool }, { "summary", qaSummary }, { "next", qaNext }, { "validation", qaValidation }, { "file", qaFile }, { "text", qaText }
        };
        Dictionary<string, object> final = null;
        await Task.Run(() =>
        {
            ProcessStartInfo info = new ProcessStartInfo(node, DeveloperProgram.Quote(script))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            using (Process process = Process.Start(info))
            {
                // UTF-8 without a BOM keeps the first byte of the JSON clean for the script.
                // leaveOpen lets the next line close the real stdin, which tells the script the
                // input has ended.
                using (StreamWriter writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false), 1024, true)) writer.Write(json.Serialize(input));
                process.StandardInput.Close();
                // Stderr is drained at the same time as stdout is read. Reading the two streams
                // one after the other could stall if the script filled the stderr pipe while still
                // writing stdout.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    Dictionary<string, object> message;
                    // Lines that are not JSON are skipped, so stray script output does not break
                    // the protocol.
                    try { message = json.Deserialize<Dictionary<string, object>>(line); }
                    catch { continue; }
                    if (message == null) continue;
                    if (message.ContainsKey("progress"))
                    {
                        if (!quiet)
                        {
                            Dictionary<string, object> progress = (Dictionary<string, object>)message["progress"];
                            // A negative percent switches to marquee and hides the number.
                            // Otherwise the bar is clamped to 0–100: a percent of 140 fills the
                            // bar but the text still says 140%.
                            BeginInvoke(new System.Action(delegate { int percent = Convert.ToInt32(progress["percent"]); bar.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; status.Text = DeveloperProgram.Str(progress, "message") + (percent < 0 ? "" : " · " + percent + "%"); if (percent >= 0) bar.Value = Math.Max(0, Math.Min(100, percent)); }));
                        }
                    }
                    else final = message;
                }
                process.WaitForExit();
                // No result line means the script stopped early, and its stderr text is added to
                // the message.
                if (final == null) throw new InvalidOperationException("개발 작업을 마치지 못했습니다. 지금 파일은 그대로 있습니다. " + error.Result);
                if (!Convert.ToBoolean(final["ok"])) throw new InvalidOperationException(DeveloperProgram.Str(final, "error"));
            }
        });
        Dictionary<string, object> result = (Dictionary<string, object>)final["result"];
        // Quiet calls leave the status line, the bar and the reports alone, and do not trigger
        // another refresh.
        if (quiet) return result;
        status.Text = DeveloperProgram.Str(result, "message");
        bar.Style = ProgressBarStyle.Continuous; bar.Value = 100; reports.Add(new { action, result });
        // Refreshes the lists after every visible action, in the window only.
        if (!Headless) StartInfo();
        return result;
    }
    /// <summary>
    /// Starts ShowInfo without awaiting it, so callers go on while the status read runs in the
    /// background.
    /// </summary>
    void StartInfo() { if (!Headless && work.Visible && !refreshing) ShowInfo(); }
    /// <summary>
    /// Runs a quiet status action and fills both lists, their titles and the button colours. Any
    /// error becomes the info line, and refreshing is always cleared.
    /// </summary>
    async Task ShowInfo()
    {
        if (refreshing) return; refreshing = true;
        try
        {
            Dictionary<string, object> state = await Action("status", true);
            info.Text = DeveloperProgram.Str(state, "local"); serverLine.Text = DeveloperProgram.Str(state, "server");
            // A commits value of -1 marks a state with no "pending" block, and every pending
            // message then falls back to its wording for that case.
            int commits = -1, dirty = 0, changed = 0;
            Dictionary<string, object> pending = state.ContainsKey("pending") ? state["pending"] as Dictionary<string, object> : null;
            if (pending != null) { commits = Convert.ToInt32(pending["commits"]); dirty = Convert.ToInt32(pending["files"]); }
            object count;
            if (state.TryGetValue("changed", out count) && count != null) int.TryParse(Convert.ToString(count), out changed);
            List<PendingList.Item> shown = new List<PendingList.Item>();
            object list;
            if (state.TryGetValue("files", out list) && list is ArrayList)
                foreach (object row in (ArrayList)list)
                {
                    Dictionary<string, object> item = row as Dictionary<string, object>;
                    if (item != null) shown.Add(new PendingList.Item { Path = DeveloperProgram.Str(item, "name"), Kind = DeveloperProgram.Str(item, "kind"), At = DeveloperProgram.Str(item, "at") });
                }
            pendingList.SetItems(shown);
            // The label is chosen in order of priority: changed = 3 shows the 3-file wording,
            // changed = 0 with commits = 2 shows the 2-commit wording, and both at 0 shows the
            // wording for nothing to upload.
            pendingLabel.Text = commits < 0 ? "올릴 파일" : changed > 0 ? "올릴 파일 " + changed + "개" : commits > 0 ? "올릴 커밋 " + commits + "개" : "올릴 파일 없음";
            pendingNote.Text = commits < 0 ? "받은 뒤 올릴 수 있습니다" : dirty > 0 ? "커밋 안 한 파일 " + dirty + "개 · 커밋한 뒤 올리세요" : commits > 0 ? "커밋 " + commits + "개 · 바뀐 파일만 올립니다" : "서버와 같습니다";
            // Uncommitted files switch the note to the warning colour.
            pendingNote.ForeColor = dirty > 0 ? Warn : Theme.Faint;
            int incoming = 0;
            Dictionary<string, object> arrived = state.ContainsKey("incoming") ? state["incoming"] as Dictionary<string, object> : null;
            if (arrived != null) incoming = Convert.ToInt32(arrived["count"]);
            // The incoming title is set before Arrange, because Section sizes each title from its
            // text width. The who text is trimmed of spaces and dots, so an empty time and email
            // leave "" rather than " · ".
            ShowIncomingList(arrived); Arrange(); ShowIncoming(incoming, arrived == null ? "" : (DeveloperProgram.Str(arrived, "at") + " · " + DeveloperProgram.Str(arrived, "email")).Trim(' ', '·'), commits, dirty);
        }
        catch (Exception caught) { info.Text = "상태를 읽지 못했습니다 · " + caught.Message.Split('\n')[0]; }
        finally { refreshing = false; }
    }
    /// <summary>
    /// Each change entry becomes one group row followed by its file rows. A missing or unparsable
    /// fileCount counts as 0 and marks the total as incomplete: changes with fileCount 3 and none
    /// give files = 3, so the title shows the 3-file wording; a single change with no count shows
    /// the handoff-count wording instead.
    /// </summary>
    void ShowIncomingList(Dictionary<string, object> newer)
    {
        List<PendingList.Item> shown = new List<PendingList.Item>();
        int files = 0, commits = 0; bool countless = false;
        object plan;
        if (newer != null && newer.TryGetValue("changes", out plan) && plan is ArrayList)
            foreach (object raw in (ArrayList)plan)
            {
                Dictionary<string, object> item = raw as Dictionary<string, object>;
                if (item == null) continue;
                ++commits;
                int count = 0; object total;
                bool known = item.TryGetValue("fileCount", out total) && total != null && int.TryParse(Convert.ToString(total), out count);
                if (!known) count = 0;
                files += count; countless |= !known;
                shown.Add(new PendingList.Item { Group = true, Path = DeveloperProgram.Str(item, "email"), At = DeveloperProgram.Str(item, "at"), Kind = known ? "파일 " + count + "개" : "파일 목록 없음", Check = DeveloperProgram.Str(item, "validation") });
                object names;
                if (item.TryGetValue("files", out names) && names is ArrayList)
                    foreach (object name in (ArrayList)names)
                    {
                        Dictionary<string, object> file = name as Dictionary<string, object>;
                        if (file != null) shown.Add(new PendingList.Item { Path = DeveloperProgram.Str(file, "name"), Kind = DeveloperProgram.Str(file, "kind"), At = DeveloperProgram.Str(file, "at") });
                    }
            }
        incomingList.SetItems(shown);
        incomingTitle.Text = commits == 0 ? "받을 파일 없음" : countless && files == 0 ? "받을 인계 " + commits + "건" : "받을 파일 " + files + "개";
    }
    void ShowIncoming(int incoming, string who, int commits, int dirty)
    {
        // The receive button is highlighted only when there is something to receive and no
        // uncommitted files.
        bool clean = incoming > 0 && dirty == 0;
        receiveButton.BackColor = clean ? Accent : Theme.Raised;
        // The commit button is dimmed whenever incoming work is waiting.
        finishButton.ForeColor = incoming == 0 ? Theme.Text : Theme.Faint;
        if (incoming == 0) { incomingLabel.Text = "받을 작업 없음 · 최신 상태"; incomingLabel.ForeColor = Theme.Muted; }
        else if (dirty > 0) { incomingLabel.Text = "새 작업 " + incoming + "건 · 커밋 안 한 파일이 있어 커밋한 뒤 받으면 합칩니다"; incomingLabel.ForeColor = Warn; }
        else if (commits > 0) { incomingLabel.Text = ("받을 작업 " + incoming + "건 · 받으면 내 커밋과 합칩니다 · " + who).Trim(' ', '·'); incomingLabel.ForeColor = Accent; }
        else { incomingLabel.Text = ("받을 작업 " + incoming + "건 · 먼저 받으세요 · " + who).Trim(' ', '·'); incomingLabel.ForeColor = Accent; }
        // Both buttons are repainted so the changed colours show at once.
        receiveButton.Invalidate(); finishButton.Invalidate();
    }
    async Task Sync() { await Action("sync"); }
    async Task Finish() { await Action("finish"); }
    /// <summary>
    /// Checks requests from outside in order: supported action, idle, signed in, same folder. Every
    /// reply carries window = true, including refusals, and the status line is written only when
    /// idle, so a running operation's message is not overwritten.
    /// </summary>
    public async Task<object> HandleRemote(Dictionary<string, object> request)
    {
        string action = DeveloperProgram.Str(request, "action"), tool = DeveloperProgram.Str(request, "tool"), folderArgument = DeveloperProgram.Str(request, "folder");
        string title = DeveloperProgram.ActionName(action, tool) + " · 명령줄 요청";
        DeveloperProgram.Log(title + " · 받음");
        string blocked = null;
        if (Array.IndexOf(DeveloperProgram.RunActions, action) < 0) blocked = "지원하지 않는 작업입니다: " + action;
        else if (busy) blocked = "개발 작업실 창이 '" + working + "' 중입니다. 끝난 뒤 다시 하세요.";
        else if (!work.Visible) blocked = "개발 작업실 창이 로그인 화면입니다. 창에서 로그인한 뒤 다시 하세요.";
        else if (folderArgument != "" && !DeveloperProgram.SameFolder(folderArgument, folder.Text))
            blocked = "창의 작업 폴더(" + folder.Text + ")와 요청한 폴더(" + folderArgument + ")가 다릅니다. 창에서 [변경] 으로 맞추거나 같은 폴더로 다시 하세요.";
        if (blocked != null)
        {
            DeveloperProgram.Log(title + " · 하지 않음 · " + blocked);
            if (!busy) status.Text = "명령줄 요청을 하지 않았습니다 — " + blocked;
            return new { ok = false, error = blocked, result = (object)null, window = true };
        }
        Dictionary<string, object> result = null;
        Exception error = await Guard(title, async () =>
        {
            qaTool = tool;
            // Status is read quietly, and then the lists are refreshed, as a visible action would
            // do.
            if (action == "status") { result = await Action("status", true); status.Text = "명령줄 요청 · 상태를 읽었습니다."; StartInfo(); }
            else result = await Action(action);
        });
        return error == null ? (object)new { ok = true, error = (string)null, result = result, window = true } : new { ok = false, error = error.Message, result = (object)null, window = true };
    }
    /// <summary>
    /// Signs in from a saved session and runs one action. The failure message, or the default
    /// wording when there is no saved session, goes to the result file, ExitCode is set to 1 on
    /// failure, and the form closes in every case.
    /// </summary>
    async Task RunHeadless()
    {
        bool ran = false;
        string failure = null;
        object result = null;
        DeveloperProgram.Log(DeveloperProgram.ActionName(DeveloperProgram.RunAction, DeveloperProgram.RunTool) + " · 명령줄(창 없음) · 시작");
        try
        {
            bool signedIn = false;
            try { signedIn = await Restore(); }
            catch (Exception caught) { failure = caught.Message; }
            if (!signedIn) throw new InvalidOperationException(failure ?? "저장된 로그인이 없습니다. 개발 작업실 창에서 한 번 로그인하세요.");
            qaTool = DeveloperProgram.RunTool;
            result = await Action(DeveloperProgram.RunAction);
            // Clears the failure text that a failed Restore attempt may have left behind.
            ran = true; failure = null;
        }
        catch (Exception caught) { failure = caught.Message; ExitCode = 1; }
        DeveloperProgram.Log(DeveloperProgram.ActionName(DeveloperProgram.RunAction, DeveloperProgram.RunTool) + " · 명령줄(창 없음) · " + (ran ? "끝" : "실패 · " + failure));
        DeveloperProgram.WriteRunResult(ran, failure, result, false);
        Close();
    }
    /// <summary>
    /// Refresh paints any pending layout before capture. On Mono, detected by the Mono.Runtime
    /// type, the children are painted on top by hand.
    /// </summary>
    void SaveCapture(string file) { Directory.CreateDirectory(Path.GetDirectoryName(file)); Refresh(); using (Bitmap bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); if (Type.GetType("Mono.Runtime") != null) DrawChildren(this, bitmap, Point.Empty); bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png); } }
    /// <summary>
    /// Mono's DrawToBitmap paints only the control itself, so there the children are painted one
    /// by one, bottom of the z-order first.
    /// </summary>
    static void DrawChildren(Control parent, Bitmap bitmap, Point at)
    {
        for (int index = parent.Controls.Count - 1; index >= 0; --index)
        {
            Control child = parent.Controls[index];
            if (!child.Visible) continue;
            Point place = new Point(at.X + child.Left, at.Y + child.Top);
            child.DrawToBitmap(bitmap, new Rectangle(place, child.Size));
            // Offsets add up through the recursion, so nested children land at their positions
            // within the form. Hidden controls are skipped along with their subtrees.
            DrawChildren(child, bitmap, place);
        }
    }
    /// <summary>
    /// Plays the steps of the QA file against this window. A screenshot follows every step, and any
    /// exception stops the plan, saves failure.png and sets ExitCode. result.json is written and
    /// the form closes in both cases.
    /// </summary>
    async Task RunQa()
    {
        Dictionary<string, object> plan = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(DeveloperProgram.QaFile, Encoding.UTF8));
        string outputFolder = DeveloperProgram.Str(plan, "output");
        Directory.CreateDirectory(outputFolder);
        bool passed = false; string message = null;
        try
        {
            foreach (object raw in (IEnumerable)plan["steps"])
            {
                Dictionary<string, object> step = (Dictionary<string, object>)raw;
                string operation = DeveloperProgram.Str(step, "operation");
                // A root key changes the work folder before the step's operation runs.
                if (step.ContainsKey("root")) folder.Text = DeveloperProgram.Str(step, "root");
                if (operation == "login") { email.Text = DeveloperProgram.Str(step, "email"); password.Text = DeveloperProgram.Str(step, "password"); await Login(); }
                else if (operation == "logout") Logout();
                else if (operation == "restore") { if (!await Restore()) throw new Exception("저장된 로그인으로 들어가지 못했다"); }
                else if (operation == "expect-session")
                {
                    if (login.Visible || !work.Visible || userLabel.Text != DeveloperProgram.Str(step, "email")) throw new Exception("로그인이 남아 있지 않다");
                    reports.Add(new { member = userLabel.Text });
                }
                else if (operation == "expect-signedout")
                {
                    if (!login.Visible || work.Visible) throw new Exception("로그아웃이 남지 않았다");
                    reports.Add(new { signedOut = true });
                }
                else if (operation == "expect-lists")
                {
                    // Waits up to 240 × 250 ms = 60 s for a running refresh to end, then runs its
                    // own ShowInfo so the checks read fresh lists.
                    for (int wait = 0; wait < 240 && refreshing; ++wait) await Task.Delay(250);
                    await ShowInfo();
                    string title = DeveloperProgram.Str(step, "pendingTitle"), incoming = DeveloperProgram.Str(step, "incomingTitle");
                    string pendingFile = DeveloperProgram.Str(step, "pendingFile"), incomingFile = DeveloperProgram.Str(step, "incomingFile");
                    if (title != "" && !pendingLabel.Text.Contains(title)) throw new Exception("올릴 파일 제목이 다르다: " + pendingLabel.Text);
                    if (incoming != "" && !incomingTitle.Text.Contains(incoming)) throw new Exception("받을 파일 제목이 다르다: " + incomingTitle.Text);
                    if (pendingFile != "" && !pendingList.Has(pendingFile)) throw new Exception("올릴 파일 목록에 " + pendingFile + " 이 없다");
                    if (incomingFile != "" && !incomingList.Has(incomingFile)) throw new Exception("받을 파일 목록에 " + incomingFile + " 이 없다");
                    reports.Add(new { pendingTitle = pendingLabel.Text + " / " + incomingTitle.Text });
                }
                else if (operation == "click")
                {
                    string choice = DeveloperProgram.Str(step, "button");
                    string expected = DeveloperProgram.Str(step, "expectStatus");
                    Button button = choice == "finish" ? finishButton : choice == "receive" ? receiveButton : null;
                    if (button == null) throw new Exception("모르는 단추: " + choice);
                    bool wasBusy = step.ContainsKey("busy");
                    // With busy set by hand, Guard refuses the click right away, so the step can
                    // check the refusal message. Without it, Guard has already set busy before its
                    // first await, which is before PerformClick returns, so the wait loop below
                    // covers the whole operation for up to 600 × 500 ms = 300 s.
                    if (wasBusy) { busy = true; working = DeveloperProgram.Str(step, "busy"); }
                    button.PerformClick();
                    if (wasBusy) { busy = false; working = ""; }
                    for (int wait = 0; wait < 600 && busy; ++wait) await Task.Delay(500);
                    if (!status.Text.Contains(expected)) throw new Exception("누른 뒤 상태 줄이 다르다: " + status.Text);
                    reports.Add(new { choice, status = status.Text });
                }
                else if (operation == "cli")
                {
                    string run = DeveloperProgram.Str(step, "run");
                    // The file name carries the report count, for example reports.Count 3 and run
                    // "sync" give cli-03-sync.json.
                    string output = Path.Combine(outputFolder, "cli-" + reports.Count.ToString("00") + "-" + run + ".json");
                    string expectedError = DeveloperProgram.Str(step, "expectError");
                    bool wasBusy = step.ContainsKey("busy");
                    // The simulated busy flag stays set while the child process runs, so a request
                    // reaching HandleRemote gets the busy refusal.
                    if (wasBusy) { busy = true; working = DeveloperProgram.Str(step, "busy"); }
                    ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,
                        "--data " + DeveloperProgram.Quote(DeveloperProgram.Data) + " --run " + run + " --folder " + DeveloperProgram.Quote(step.ContainsKey("folder") ? DeveloperProgram.Str(step, "folder") : folder.Text) + " --result " + DeveloperProgram.Quote(output))
                    { UseShellExecute = false };
                    // The child gets 900000 ms = 15 minutes; after that it is killed and reported
                    // as exit -1.
                    int exit = await Task.Run(delegate { using (Process process = Process.Start(info)) { if (!process.WaitForExit(900000)) { process.Kill(); return -1; } return process.ExitCode; } });
                    if (wasBusy) { busy = false; working = ""; }
                    Dictionary<string, object> answer = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(output, Encoding.UTF8));
                    bool ran = Convert.ToBoolean(answer["ok"]);
                    // HandleRemote always answers with window = true, and the step fails unless
                    // the result file says so.
                    bool reached = answer.ContainsKey("window") && Convert.ToBoolean(answer["window"]);
                    if (!reached) throw new Exception("명령줄 " + run + " 을 창이 받지 않았다: " + DeveloperProgram.Str(answer, "error"));
                    if (expectedError == "")
                    {
                        if (!ran || exit != 0) throw new Exception("명령줄 " + run + " 이 실패했다(종료 " + exit + "): " + DeveloperProgram.Str(answer, "error"));
                        string expected = DeveloperProgram.Str(step, "expectMessage");
                        if (expected != "" && !DeveloperProgram.Str(answer["result"] as Dictionary<string, object>, "message").Contains(expected)) throw new Exception("명령줄 " + run + " 결과가 다르다");
                    }
                    else if (ran || exit == 0 || (!DeveloperProgram.Str(answer, "error").Contains(expectedError))) throw new Exception("명령줄 " + run + " 이 막혀야 했다: " + DeveloperProgram.Str(answer, "error"));
                    reports.Add(new { run, ran, exit, error = DeveloperProgram.Str(answer, "error") });
                }
                else if (operation == "update")
                {
                    // A step with expectError passes only when the update throws a message
                    // containing that text.
                    bool fails = step.ContainsKey("expectError");
                    try
                    {
                        string nextQa = DeveloperProgram.Str(step, "nextQa");
                        string next = await Task.Run(() => DeveloperUpdate.Start(new[] { "--data", DeveloperProgram.Data, "--qa", nextQa,
                            "--install-to", Path.Combine(DeveloperProgram.Data, "AXDeveloper.exe") }));
                        if (next == null) throw new Exception("새 판이 없다고 했다");
                        if (fails) throw new Exception("막혀야 할 업데이트가 막히지 않았다");
                        reports.Add(new { nextQa = next });
                    }
                    catch (Exception caught) { if (!fails || !caught.Message.Contains(DeveloperProgram.Str(step, "expectError"))) throw; reports.Add(new { operation, error = caught.Message }); }
                }
                else if (operation == "expect-version")
                {
                    string version = DeveloperProgram.Str(config, "version");
                    if (version != DeveloperProgram.Str(step, "version")) throw new Exception("판 " + version + " 이 돈다");
                    // pending records whether DeveloperProgram.After is above zero.
                    reports.Add(new { version, path = Assembly.GetExecutingAssembly().Location, pending = DeveloperProgram.After > 0 });
                }
                else
                {
                    // Any other operation name is passed straight to Action, after the step's
                    // values are loaded into the qa fields that Action sends.
                    qaSummary = DeveloperProgram.Str(step, "summary"); qaNext = DeveloperProgram.Str(step, "next"); qaValidation = DeveloperProgram.Str(step, "validation");
                    qaTool = DeveloperProgram.Str(step, "tool"); qaFile = DeveloperProgram.Str(step, "file"); qaText = DeveloperProgram.Str(step, "text");
                    bool fails = step.ContainsKey("expectError");
                    try
                    {
                        Dictionary<string, object> result = await Action(operation);
                        if (fails) throw new Exception("막혀야 할 " + operation + " 가 막히지 않았다");
                        string expected = DeveloperProgram.Str(step, "expectMessage");
                        if (expected != "" && !DeveloperProgram.Str(result, "message").Contains(expected)) throw new Exception(operation + " 결과가 다르다: " + DeveloperProgram.Str(result, "message"));
                    }
                    catch (Exception caught) { if (!fails || !caught.Message.Contains(DeveloperProgram.Str(step, "expectError"))) throw; reports.Add(new { operation, error = caught.Message }); }
                }
                // Waits up to 120 × 250 ms = 30 s for a refresh so the screenshot shows the
                // settled lists, and the file is numbered by the report count.
                for (int wait = 0; wait < 120 && refreshing; ++wait) await Task.Delay(250);
                SaveCapture(Path.Combine(outputFolder, reports.Count.ToString("00") + "-" + operation + ".png"));
            }
            passed = true;
        }
        catch (Exception caught) { message = caught.Message; SaveCapture(Path.Combine(outputFolder, "failure.png")); ExitCode = 1; }
        // Written as UTF-8 without a BOM, and the report list includes the errors that Guard
        // collected during the plan.
        File.WriteAllText(Path.Combine(outputFolder, "result.json"), json.Serialize(new { ok = passed, error = message, reports = reports, headless = false, verificationOnly = DeveloperBuild.VerificationOnly }), new UTF8Encoding(false));
        Close();
    }

}
