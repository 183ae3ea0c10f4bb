using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class SignInTests {
	[Fact]
	public void SignsInStaysSignedInAndSignsOut() {
		using (Harness harness = new Harness()) {
			Dictionary<string, object> result = harness.Plan("data",
				new { operation = "login", email = "dev1@ax.test", password = "dev1-pass" },
				new { operation = "expect-session", email = "dev1@ax.test" },
				new { operation = "restore" },
				new { operation = "expect-session", email = "dev1@ax.test" },
				new { operation = "logout" },
				new { operation = "expect-signedout" });
			Harness.Passed(result);
			Assert.Contains("\"session\":\"AXDeveloper\"", Harness.Reports(result));
			Assert.False(File.Exists(Path.Combine(harness.Root, "data", "session.bin")));
		}
	}

	[Fact]
	public async Task TakesOverTheSiblingWorkroomsSignIn() {
		using (Harness harness = new Harness())
		using (HttpClient http = new HttpClient()) {
			HttpResponseMessage signedIn = await http.PostAsync("http://localhost:8780/auth/accounts:signInWithPassword?key=local", new StringContent("{\"email\":\"dev2@ax.test\",\"password\":\"dev2-pass\",\"returnSecureToken\":true}", Encoding.UTF8, "application/json"));
			string refresh = (string)Harness.Json.Deserialize<Dictionary<string, object>>(await signedIn.Content.ReadAsStringAsync())["refreshToken"];
			Directory.CreateDirectory(Path.Combine(harness.Root, "TradingLifeDeveloper"));
			File.WriteAllBytes(Path.Combine(harness.Root, "TradingLifeDeveloper", "session.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(refresh), Encoding.UTF8.GetBytes("TradingLifeDeveloper"), DataProtectionScope.CurrentUser));
			Dictionary<string, object> result = harness.Plan("data", new { operation = "restore" }, new { operation = "expect-session", email = "dev2@ax.test" });
			Harness.Passed(result);
			Assert.Contains("\"session\":\"TradingLifeDeveloper\"", Harness.Reports(result));
		}
	}

	[Fact]
	public void RefusesAWrongPasswordAnEmptyEmailAndANonDeveloper() {
		using (Harness harness = new Harness()) {
			Dictionary<string, object> wrong = harness.Plan("data", new { operation = "login", email = "dev1@ax.test", password = "nope" });
			Assert.Contains("로그인 정보를 확인하세요", (string)wrong["error"]);
			Dictionary<string, object> empty = harness.Plan("data", new { operation = "login", email = "", password = "dev1-pass" });
			Assert.Equal("개발자 이메일을 입력하세요.", empty["error"]);
			Dictionary<string, object> guest = harness.Plan("data",
				new { operation = "login", email = "guest@ax.test", password = "guest-pass" });
			Assert.Contains("등록된 개발자 계정이 아닙니다", (string)guest["error"]);
			Assert.False(File.Exists(Path.Combine(harness.Root, "data", "session.bin")));
		}
	}
}
