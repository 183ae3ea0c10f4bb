using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class UpdateTests {
	/// 이 소스를 설정의 판만 바꿔 다시 짓습니다.
	static string Build(string root, string version) {
		string source = Path.Combine(root, "source"), output = Path.Combine(root, "build");
		Directory.CreateDirectory(source);
		foreach (string file in Directory.GetFiles(Path.Combine(Harness.Repo, "src"))) { File.Copy(file, Path.Combine(source, Path.GetFileName(file))); }
		string config = Path.Combine(source, "config.json");
		File.WriteAllText(config, File.ReadAllText(config).Replace("\"version\": \"1.0.0\"", "\"version\": \"" + version + "\""));
		using (Process build = Process.Start(new ProcessStartInfo("dotnet", "build -nologo -v q -o " + DeveloperProgram.Quote(output) + " " + DeveloperProgram.Quote(source)) { UseShellExecute = false })) {
			build.WaitForExit();
			Assert.Equal(0, build.ExitCode);
		}
		return Path.Combine(output, "AXDeveloper.exe");
	}

	/// 대역 배포 서버에 release.json과 실행 파일을 둡니다.
	static void Offer(Harness harness, string exe, string version, string sha256, bool ready) {
		File.Copy(exe, Path.Combine(harness.Root, "releases", "AXDeveloper-" + version + ".exe"), true);
		using (SHA256 hash = SHA256.Create()) {
			sha256 = sha256 ?? BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(exe))).Replace("-", "").ToLowerInvariant();
		}
		File.WriteAllText(Path.Combine(harness.Root, "releases", "release.json"), Harness.Json.Serialize(new { version, ready, sha256, bytes = new FileInfo(exe).Length, url = "https://localhost:8781/AXDeveloper-" + version + ".exe" }));
	}

	[Fact]
	public void InstallsANewerVersionThatThenRuns() {
		using (Harness harness = new Harness()) {
			Offer(harness, Build(harness.Root, "1.0.1"), "1.0.1", null, true);
			string next = Path.Combine(harness.Root, "next");
			string plan = harness.WritePlan(next, new { operation = "expect-version", version = "1.0.1" });
			Harness.Passed(harness.Plan("data", new { operation = "update", nextQa = plan }));
			string result = Path.Combine(next, "result.json");
			for (int wait = 0; wait < 240 && !File.Exists(result); wait++) { Thread.Sleep(250); }
			Harness.Passed(Harness.Read(result));
			Assert.Contains("새 판 설치 · 1.0.1", File.ReadAllText(Path.Combine(harness.Root, "data", "logs", "update.log")));
			Assert.True(File.Exists(Path.Combine(harness.Root, "data", "AXDeveloper.exe")));
		}
	}

	[Fact]
	public void RefusesAWrongHashAndIgnoresAnOfferThatIsNotNewerOrNotReady() {
		using (Harness harness = new Harness()) {
			Offer(harness, Harness.Exe, "1.0.2", new string('0', 64), true);
			Harness.Passed(harness.Plan("data", new { operation = "update", expectError = "받은 새 판의 크기 · 해시가 다릅니다" }));
			Assert.False(File.Exists(Path.Combine(harness.Root, "data", "updates", "AXDeveloper-1.0.2.exe")));
			Offer(harness, Harness.Exe, "1.0.0", null, true);
			Harness.Passed(harness.Plan("data", new { operation = "update", expectError = "새 판이 없다고 했다" }));
			Offer(harness, Harness.Exe, "1.0.3", null, false);
			Harness.Passed(harness.Plan("data", new { operation = "update", expectError = "새 판이 없다고 했다" }));
		}
	}

	[Fact]
	public void ComparesVersionsAsNumbers() {
		Assert.True(DeveloperUpdate.Newer("1.10.0", "1.9.3"));
		Assert.False(DeveloperUpdate.Newer("1.0.0", "1.0.0"));
		Assert.False(DeveloperUpdate.Newer("0.9.9", "1.0.0"));
		Assert.Throws<InvalidOperationException>(() => DeveloperUpdate.Newer("1.0", "1.0.0"));
	}
}
