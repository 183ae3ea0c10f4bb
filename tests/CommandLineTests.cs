using System.Collections.Generic;
using System.IO;
using Xunit;

public class CommandLineTests {
	[Fact]
	public void HandsRequestsToTheOpenWindow() {
		using (Harness harness = new Harness()) {
			WorkFolderTests.Upload(harness, "a.txt", "one");
			string work = Path.Combine(harness.Root, "work2");
			Dictionary<string, object> result = harness.Plan("dev2",
				WorkFolderTests.Login("dev2", work),
				new { operation = "cli", run = "sync", expectMessage = "최신 작업 1건" },
				new { operation = "cli", run = "finish", busy = "최신 작업 받기", expectError = "'최신 작업 받기' 중입니다" },
				new { operation = "cli", run = "status", folder = Path.Combine(harness.Root, "elsewhere"), expectError = "요청한 폴더" });
			Harness.Passed(result);
			Assert.True(File.Exists(Path.Combine(work, "a.txt")));
			string log = File.ReadAllText(Path.Combine(harness.Root, "dev2", "logs", "developer.log"));
			Assert.Contains("최신 작업 받기 · 명령줄 요청 · 받음", log);
			Assert.Contains("개발서버에 커밋 · 명령줄 요청 · 하지 않음", log);
		}
	}

	[Fact]
	public void RunsHeadlessWithTheSavedSignIn() {
		using (Harness harness = new Harness()) {
			WorkFolderTests.Upload(harness, "a.txt", "one");
			string data = DeveloperProgram.Quote(Path.Combine(harness.Root, "dev1")), answer = Path.Combine(harness.Root, "answer.json");
			Assert.Equal(0, Harness.Run("--data " + data + " --run status --folder " + DeveloperProgram.Quote(Path.Combine(harness.Root, "work1")) + " --result " + DeveloperProgram.Quote(answer)));
			Dictionary<string, object> result = Harness.Read(answer);
			Assert.Equal(true, result["ok"]);
			Assert.Equal(false, result["window"]);
			Dictionary<string, object> status = (Dictionary<string, object>)result["result"];
			Assert.Contains("add a.txt", (string)status["local"]);
			Assert.Equal(0, ((Dictionary<string, object>)status["pending"])["commits"]);
		}
	}

	[Fact]
	public void RefusesWithoutASavedSignInAndForAnUnknownAction() {
		using (Harness harness = new Harness()) {
			string data = DeveloperProgram.Quote(Path.Combine(harness.Root, "data")), answer = Path.Combine(harness.Root, "answer.json");
			Assert.Equal(1, Harness.Run("--data " + data + " --run sync --result " + DeveloperProgram.Quote(answer)));
			Assert.StartsWith("저장된 로그인이 없습니다", (string)Harness.Read(answer)["error"]);
			Assert.Equal(1, Harness.Run("--data " + data + " --run push --result " + DeveloperProgram.Quote(answer)));
			Assert.Equal("지원하지 않는 작업입니다: push", Harness.Read(answer)["error"]);
		}
	}
}
