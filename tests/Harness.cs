using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// 시험 하나의 자리 — 새 데이터 폴더로 띄운 대역 서버와, 빈칸이 든 임시 폴더
internal sealed class Harness : IDisposable {
	public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
	public static readonly string Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
	public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AXDeveloper.exe");
	public readonly string Root = Path.Combine(Path.GetTempPath(), "ax test " + Guid.NewGuid().ToString("N").Substring(0, 8));
	private readonly Process server;

	public Harness() {
		Directory.CreateDirectory(Path.Combine(Root, "releases"));
		server = Process.Start(new ProcessStartInfo("node", "stubs/devserver.mjs --data " + DeveloperProgram.Quote(Path.Combine(Root, "server")) + " --releases " + DeveloperProgram.Quote(Path.Combine(Root, "releases"))) { WorkingDirectory = Repo, UseShellExecute = false, RedirectStandardOutput = true });
		string line;
		do { line = server.StandardOutput.ReadLine(); } while (line != null && !line.StartsWith("devserver: http://localhost:8780"));
		Assert.True(line != null, "the stand-in server did not start (is another one running?)");
	}

	private static string Up(string folder) {
		while (!File.Exists(Path.Combine(folder, "stubs", "devserver.mjs"))) { folder = Path.GetDirectoryName(folder); }
		return folder;
	}

	/// 실행 파일을 돌려 끝나기를 기다리고 종료 코드를 돌려줍니다.
	public static int Run(string arguments) {
		using (Process process = Process.Start(new ProcessStartInfo(Exe, arguments) { UseShellExecute = false })) {
			Assert.True(process.WaitForExit(300000), "timed out: " + arguments);
			return process.ExitCode;
		}
	}

	/// 자체 시험 계획을 쓰고 돌립니다. result.json을 돌려줍니다.
	public Dictionary<string, object> Plan(string data, params object[] steps) {
		string output = Path.Combine(Root, "out-" + Guid.NewGuid().ToString("N").Substring(0, 6));
		string plan = WritePlan(output, steps);
		int exit = Run("--data " + DeveloperProgram.Quote(Path.Combine(Root, data)) + " --qa " + DeveloperProgram.Quote(plan));
		Dictionary<string, object> result = Read(Path.Combine(output, "result.json"));
		Assert.Equal(Convert.ToBoolean(result["ok"]) ? 0 : 1, exit);
		return result;
	}
	public string WritePlan(string output, params object[] steps) {
		string plan = output + ".json";
		File.WriteAllText(plan, Json.Serialize(new { output, steps }), Encoding.UTF8);
		return plan;
	}
	public static Dictionary<string, object> Read(string file) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8)); }
	public static void Passed(Dictionary<string, object> result) { Assert.True(Convert.ToBoolean(result["ok"]), Convert.ToString(result["error"])); }
	public static string Reports(Dictionary<string, object> result) { return Json.Serialize(result["reports"]); }

	public void Dispose() {
		try { server.Kill(); } catch (InvalidOperationException) { }
		server.WaitForExit();
	}
}
