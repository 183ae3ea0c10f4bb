/*
 * Starts the developer workspace program. Main reads paired command-line flags, fixes the data
 * folder, loads the embedded config and rewrites client.mjs there, then picks one path. A --run
 * action is checked against RunActions and handed to a running window through WindowHandoff. A
 * plain launch brings an already open window forward or checks for a newer release, and otherwise
 * DeveloperWindow opens. The update path downloads and verifies a new executable, starts it with
 * --after and --install-to, and exits; the new process waits for the old one, then copies itself
 * over the workspace executable. All steps share the static Data, Config and Json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// 이미 떠 있는 작업실 창 찾기
internal static class ExistingWindow {
	/// <summary>
	/// Callback for EnumWindows; returning true continues the enumeration and false stops it.
	/// </summary>
	private delegate bool EnumProc(IntPtr window, IntPtr state);

	[StructLayout(LayoutKind.Sequential)]
	private struct Rect { public int Left, Top, Right, Bottom; }

	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumProc callback, IntPtr state);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetWindowText(IntPtr window, StringBuilder text, int size);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetClassName(IntPtr window, StringBuilder text, int size);
	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(IntPtr window);
	[DllImport("user32.dll")]
	private static extern bool IsIconic(IntPtr window);
	[DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr window, int command);
	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(IntPtr window, out Rect rect);
	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr window);

	/// 이미 떠 있는 창을 찾을 때까지 잠시 기다렸다가 앞으로 가져옵니다.
	public static bool Bring() {
		// Polls up to 20 times, 250 ms apart, so an existing window has about five seconds to
		// appear before this gives up with false.
		for (int attempt = 0; attempt < 20; attempt++) {
			IntPtr window = Find();
			if (window != IntPtr.Zero) { Show(window); return true; }
			Thread.Sleep(250);
		}
		return false;
	}

	private static IntPtr Find() {
		IntPtr found = IntPtr.Zero;
		// This process's own id, used to skip its own windows so a second instance never finds
		// itself.
		uint self = (uint)Process.GetCurrentProcess().Id;
		EnumWindows((window, state) => {
			uint process;
			GetWindowThreadProcessId(window, out process);
			if (process == self) { return true; }   // 자기 창은 건너뜁니다
			StringBuilder caption = new StringBuilder(128), klass = new StringBuilder(128);
			GetWindowText(window, caption, caption.Capacity);
			GetClassName(window, klass, klass.Capacity);
			// Matches only an exact caption together with a Windows Forms window class prefix; on
			// a match the handle is kept and returning false ends the enumeration early.
			if (caption.ToString() == "AX 개발 작업실" && klass.ToString().StartsWith("WindowsForms10.Window", StringComparison.Ordinal)) { found = window; return false; }
			return true;
		}, IntPtr.Zero);
		return found;
	}

	private static void Show(IntPtr window) {
		if (IsIconic(window) || !IsWindowVisible(window)) { ShowWindow(window, 9); }   // SW_RESTORE
		Rect rect;
		if (GetWindowRect(window, out rect)) {
			Rectangle bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
			Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
			// Moves the window only when it is not fully inside the working area of the monitor
			// under the cursor. The flags keep its size and z-order, and the offsets center it: an
			// 800x600 window on a 1920x1040 area at 0,0 goes to 560,220. Math.Max pins a window
			// larger than the area to its top-left corner.
			if (!work.Contains(bounds)) {
				SetWindowPos(window, IntPtr.Zero, work.Left + Math.Max(0, (work.Width - bounds.Width) / 2), work.Top + Math.Max(0, (work.Height - bounds.Height) / 2), 0, 0, 0x0001 | 0x0004);
			}
		}
		SetForegroundWindow(window);
	}
}

/// 새 판 받기 — 판 대조 → 실행 파일 받기 · 크기와 해시 확인 → 새 판을 열고 이 판은 끝납니다.
internal static class DeveloperUpdate {
	/// <summary>
	/// Upper bound on the advertised download size, 50 MiB or 52,428,800 bytes.
	/// </summary>
	private const long MaxBytes = 50 * 1024 * 1024;

	private static string Folder { get { return Path.Combine(DeveloperProgram.Data, "updates"); } }

	/// <summary>
	/// Appends one timestamped line to logs/update.log under the data folder; any failure, such as
	/// an unwritable folder, is swallowed so logging never interrupts an update.
	/// </summary>
	public static void Log(string line) {
		try {
			Directory.CreateDirectory(Path.Combine(DeveloperProgram.Data, "logs"));
			File.AppendAllText(Path.Combine(DeveloperProgram.Data, "logs", "update.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine, new UTF8Encoding(false));
		} catch { }
	}

	/// HTTPS · 계정 없는 주소만 받습니다(검증판은 이 컴퓨터의 시험 주소만).
	private static Uri Safe(string value) {
		Uri uri;
		if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) { throw new InvalidOperationException("업데이트 주소를 확인할 수 없습니다."); }
		bool allowed = DeveloperBuild.VerificationOnly ? uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.Port == 8790 : uri.Scheme == "https";
		if (!allowed || !string.IsNullOrEmpty(uri.UserInfo)) { throw new InvalidOperationException("안전한 업데이트 주소가 아닙니다."); }
		return uri;
	}

	/// 판 번호 세 자리를 숫자로 나눕니다.
	private static int[] Parts(string version) {
		// A null version becomes an empty string, which splits into one part and throws; a
		// non-numeric part makes int.Parse throw.
		string[] parts = (version ?? "").Split('.');
		if (parts.Length != 3) { throw new InvalidOperationException("판 모양이 올바르지 않습니다: " + version); }
		int[] value = new int[3];
		for (int index = 0; index < 3; index++) { value[index] = int.Parse(parts[index]); }
		return value;
	}
	public static bool Newer(string offered, string current) {
		int[] a = Parts(offered), b = Parts(current);
		// Compares major, minor and patch in order and decides at the first difference: 1.10.0
		// against 1.9.3 is newer because 10 > 9. Equal versions are not newer.
		for (int index = 0; index < 3; index++) { if (a[index] != b[index]) { return a[index] > b[index]; } }
		return false;
	}

	private static string Sha256(string file) {
		using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
			// Produces lower-case hex without dashes, the same form as the lower-cased hash taken
			// from the release data.
			using (FileStream stream = File.OpenRead(file)) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
		}
	}

	/// 새 판을 받아 두고 그 판을 엽니다(이 판의 종료는 호출부가 맡습니다).
	/// relaunch는 새 판에 넘길 인자입니다(--after <pid> 뒤에 붙습니다). 새 판을 열었으면 그 판 번호를 돌려줍니다.
	public static string Start(string[] relaunch) {
		string url = DeveloperProgram.Str(DeveloperProgram.Config, "releaseUrl");
		string current = DeveloperProgram.Str(DeveloperProgram.Config, "version");
		// An empty releaseUrl in the config turns updates off, and the caller continues with the
		// current version.
		if (url.Length == 0) { return null; }
		string meta;
		using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) })
			meta = client.GetStringAsync(Safe(url).AbsoluteUri + "?v=" + DateTime.UtcNow.Ticks).GetAwaiter().GetResult();
		Dictionary<string, object> data = DeveloperProgram.Json.Deserialize<Dictionary<string, object>>(meta);
		string offered = DeveloperProgram.Str(data, "version");
		string hash = DeveloperProgram.Str(data, "sha256").ToLowerInvariant();
		// JavaScriptSerializer turns JSON true into a bool, which Str renders as "True". Any other
		// value, or a version that is not strictly newer, means no update.
		if (DeveloperProgram.Str(data, "ready") != "True" || !Newer(offered, current)) { return null; }
		// A missing bytes entry counts as 0 and fails the next check.
		long length = Convert.ToInt64(data.ContainsKey("bytes") ? data["bytes"] : 0);
		// A SHA-256 hex digest has 64 characters; the length must be positive and no more than
		// MaxBytes.
		if (hash.Length != 64 || length <= 0 || length > MaxBytes) { throw new InvalidOperationException("업데이트 정보가 올바르지 않습니다."); }
		Uri source = Safe(DeveloperProgram.Str(data, "url"));
		Directory.CreateDirectory(Folder);
		// The download goes to a .partial file first, so a file named for the version exists only
		// after its size and hash have matched.
		string local = Path.Combine(Folder, "AXDeveloper-" + offered + ".exe"), temporary = local + ".partial";
		using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
		using (Stream response = client.GetStreamAsync(source).GetAwaiter().GetResult())
		using (FileStream file = File.Create(temporary)) {
			response.CopyTo(file);
		}
		// Both size and hash must match the release data. On a mismatch the partial file is
		// deleted, and the exception leads the caller to keep running the current version.
		if (new FileInfo(temporary).Length != length || Sha256(temporary) != hash) {
			File.Delete(temporary);
			throw new InvalidOperationException("받은 새 판의 크기 · 해시가 다릅니다(" + offered + "). 지금 판으로 엽니다.");
		}
		// File.Move fails when the destination exists, so an earlier copy of the same version is
		// removed first.
		if (File.Exists(local)) { File.Delete(local); }
		File.Move(temporary, local);
		// The new process gets this process id after --after, so it can wait for this one to exit
		// before replacing the executable. The caller's arguments follow, each quoted by Quote.
		List<string> arguments = new List<string> { "--after", Process.GetCurrentProcess().Id.ToString() };
		arguments.AddRange(relaunch);
		StringBuilder quoted = new StringBuilder();
		foreach (string argument in arguments) { quoted.Append(quoted.Length > 0 ? " " : "").Append(DeveloperProgram.Quote(argument)); }
		Process.Start(new ProcessStartInfo(local, quoted.ToString()) { UseShellExecute = false, WorkingDirectory = DeveloperProgram.Data });
		Log(current + " → " + offered + " 받기 · 해시 확인 · 다시 시작");
		// A non-null return tells Main that the new version is starting and this process should
		// exit.
		return offered;
	}

	/// 실행 파일 교체를 위해 이전 판이 끝나기를 기다립니다(--after <pid>).
	public static void WaitFor(int pid) {
		// GetProcessById throws ArgumentException when the process has already exited, which
		// counts as done; otherwise the wait is capped at 30 seconds and continues either way.
		try { using (Process process = Process.GetProcessById(pid)) { process.WaitForExit(30000); } } catch (ArgumentException) { }
	}

	/// 받은 판의 실행 파일을 작업실 폴더에 복사합니다 — 새 판이 현재 판이 됩니다.
	public static void InstallSelf(string target) {
		string self = Assembly.GetExecutingAssembly().Location;
		// Refuses any target other than AXDeveloper.exe directly in the data folder, compared
		// case-insensitively after resolving the full path.
		if (!string.Equals(Path.GetFullPath(target), Path.Combine(DeveloperProgram.Data, "AXDeveloper.exe"), StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException("작업실 폴더 밖에는 설치하지 않습니다."); }
		// When this process already runs from the target, there is nothing to copy.
		if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) { return; }
		// Tries the copy up to 21 times, 250 ms apart, while the old executable may still be
		// locked; the last IOException or UnauthorizedAccessException is rethrown.
		for (int attempt = 0; ; attempt++) {
			try { File.Copy(self, target, true); Log("새 판 설치 · " + DeveloperProgram.Str(DeveloperProgram.Config, "version")); break; }
			catch (IOException) { if (attempt >= 20) { throw; } Thread.Sleep(250); }
			catch (UnauthorizedAccessException) { if (attempt >= 20) { throw; } Thread.Sleep(250); }
		}
	}
}

internal static class DeveloperBuild {
	/// <summary>
	/// When true, Safe accepts only the local test address instead of https.
	/// </summary>
	public static readonly bool VerificationOnly = false;
}

internal class CountTable {
	internal static Dictionary<string, int> Counts;
}

/// 명령줄 읽기 · 설정 · 기록 — 창과 새 판 받기가 함께 씁니다.
internal static class DeveloperProgram {
	/// 명령줄로 할 수 있는 작업
	public static readonly string[] RunActions = { "status", "sync", "finish", "start" };
	/// <summary>
	/// One serializer shared by config reading, release data and command-line results.
	/// </summary>
	public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
	/// <summary>
	/// Parsed from the embedded config.json at startup and read through Str for keys such as
	/// releaseUrl and version.
	/// </summary>
	public static Dictionary<string, object> Config;
	public static string Data, RunAction, RunTool, RunFolder, QaFile, Probe;
	public static int After;
	private static string resultFile, installTo;

	[STAThread]
	public static int Main(string[] args) {
		string data = null;
		// Flags come in name-value pairs, and an unknown name skips its value. A trailing name
		// with no value is ignored, so --run sync --tool sets only RunAction.
		for (int index = 0; index + 1 < args.Length; index += 2) {
			string value = args[index + 1];
			switch (args[index]) {
				case "--data": data = value; break;
				case "--run": RunAction = value; break;
				case "--tool": RunTool = value; break;
				case "--folder": RunFolder = value; break;
				case "--result": resultFile = value; break;
				case "--qa": QaFile = value; break;
				case "--probe": Probe = value; break;
				case "--after": After = int.Parse(value); break;
				case "--install-to": installTo = value; break;
			}
		}
		// Without --data the folder is AXDeveloper under local application data. The path is made
		// absolute so the later comparisons in InstallSelf and SameFolder line up.
		Data = Path.GetFullPath(data ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AXDeveloper"));
		Directory.CreateDirectory(Data);
		Config = Json.Deserialize<Dictionary<string, object>>(Resource("config.json"));
		// 창은 client.mjs를 작업실 폴더에서 돌립니다. 새 판은 실행 파일만 바꾸므로 시작할 때마다 다시 씁니다.
		File.WriteAllText(Path.Combine(Data, "client.mjs"), Resource("client.mjs"), new UTF8Encoding(false));
		// Waiting for the previous process has to come before InstallSelf, which overwrites the
		// executable that process may still be running from.
		if (After > 0) { DeveloperUpdate.WaitFor(After); }
		if (installTo != null) { DeveloperUpdate.InstallSelf(installTo); }
		if (RunAction != null) {
			// An action outside RunActions is reported with window set to false and exit code 1,
			// without contacting any window.
			if (Array.IndexOf(RunActions, RunAction) < 0) {
				Log(ActionName(RunAction, RunTool) + " · 명령줄 · 지원하지 않는 작업");
				WriteRunResult(false, "지원하지 않는 작업입니다: " + RunAction, null, false);
				return 1;
			}
			// The folder is sent as an absolute path, or as empty when --folder was not given.
			Dictionary<string, object> reply = WindowHandoff.Send(new Dictionary<string, object> { { "action", RunAction }, { "tool", RunTool }, { "folder", RunFolder == null ? "" : Path.GetFullPath(RunFolder) } });
			// With no reply, control falls through and this process opens its own window.
			if (reply != null) {
				bool ran = Convert.ToBoolean(reply["ok"]);
				WriteRunResult(ran, reply["error"] as string, reply["result"], true);
				return ran ? 0 : 1;
			}
		} else if (QaFile == null && Probe == null && After == 0) {
			if (WindowHandoff.Open()) { ExistingWindow.Bring(); return 0; }
			try {
				// The relaunch arguments make the new version install itself as AXDeveloper.exe in
				// this data folder. Any failure while checking or downloading is logged, and the
				// current version opens instead.
				if (DeveloperUpdate.Start(new[] { "--data", Data, "--install-to", Path.Combine(Data, "AXDeveloper.exe") }) != null) { return 0; }
			} catch (Exception caught) { DeveloperUpdate.Log("새 판 확인 실패 · " + caught.Message); }
		}
		Application.EnableVisualStyles();
		Application.Run(new DeveloperWindow());
		// The exit code is whatever the window left in DeveloperWindow.ExitCode.
		return DeveloperWindow.ExitCode;
	}

	private static string Resource(string name) {
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
		using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) { return reader.ReadToEnd(); }
	}

	/// 없는 키 · null 값은 ""입니다.
	public static string Str(Dictionary<string, object> values, string key) {
		object value;
		// A missing key, a null value or a null dictionary all give an empty string. Other values
		// go through Convert.ToString, so a bool becomes "True" or "False".
		return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
	}

	/// Windows 명령줄의 인자 하나 — 따옴표로 감싸고 안의 따옴표와 그 앞 역슬래시를 살립니다.
	public static string Quote(string argument) {
		StringBuilder quoted = new StringBuilder("\"");
		int slashes = 0;
		foreach (char letter in argument) {
			if (letter == '\\') { slashes++; continue; }
			// Backslashes are doubled only before a quote, which is then escaped.
			quoted.Append('\\', letter == '"' ? slashes * 2 + 1 : slashes).Append(letter);
			slashes = 0;
		}
		// Trailing backslashes are doubled because the closing quote follows them: C:\dir\ becomes
		// "C:\dir\\", and a\"b becomes "a\\\"b". An empty argument becomes a bare pair of quotes.
		return quoted.Append('\\', slashes * 2).Append('"').ToString();
	}

	public static void Log(string line) {
		try {
			// Follows the same pattern as DeveloperUpdate.Log but writes logs/developer.log;
			// errors are swallowed.
			Directory.CreateDirectory(Path.Combine(Data, "logs"));
			File.AppendAllText(Path.Combine(Data, "logs", "developer.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine, new UTF8Encoding(false));
		} catch { }
	}

	/// 창의 Guard가 부르는 그 작업 이름
	public static string ActionName(string action, string tool) {
		// An unknown action returns its own name. For start, the tool name is prefixed, and a null
		// tool adds nothing before the suffix.
		return action == "sync" ? "최신 작업 받기" : action == "finish" ? "개발서버에 커밋" : action == "start" ? tool + " 실행" : action == "status" ? "상태 확인" : action;
	}

	/// Windows처럼 대소문자를 가리지 않고 같은 폴더인지 봅니다.
	public static bool SameFolder(string a, string b) {
		// Trailing separators are trimmed after resolving, so C:\a\ and c:\A count as the same
		// folder.
		return string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
	}

	/// 명령줄 결과 — --result 파일에, 없으면 표준 출력에 씁니다.
	public static void WriteRunResult(bool ran, string failure, object result, bool window) {
		// The anonymous object serializes to ok, error, result and window keys; the file is
		// written as UTF-8 without a byte order mark.
		string text = Json.Serialize(new { ok = ran, error = failure, result = result, window = window });
		if (resultFile == null) { Console.WriteLine(text); } else { File.WriteAllText(resultFile, text, new UTF8Encoding(false)); }
	}
}
