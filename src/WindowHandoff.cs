using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// 같은 작업실 폴더에 떠 있는 창에 명령줄 요청을 넘깁니다 — 작업실 폴더마다 이름이 다른 파이프입니다.
internal static class WindowHandoff {
	private static string Name {
		get {
			using (SHA256 sha = SHA256.Create()) {
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(DeveloperProgram.Data.ToLowerInvariant()));
				return "AXDeveloper-" + BitConverter.ToString(hash, 0, 8).Replace("-", "");
			}
		}
	}

	/// 창 쪽 — 요청마다 창의 스레드에서 HandleRemote를 부르고 그 답을 돌려줍니다.
	public static void Serve(DeveloperWindow window) {
		new Thread(() => {
			while (true) {
				NamedPipeServerStream pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
				pipe.WaitForConnection();
				// Each request is answered on its own so a long action does not stop the next one from being refused.
				Task.Run(() => Answer(window, pipe));
			}
		}) { IsBackground = true }.Start();
	}

	private static void Answer(DeveloperWindow window, NamedPipeServerStream pipe) {
		using (pipe) {
			string line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
			// An empty connection only asked whether a window is open.
			if (line == null) { return; }
			Dictionary<string, object> request = DeveloperProgram.Json.Deserialize<Dictionary<string, object>>(line);
			Task<object> reply = (Task<object>)window.Invoke(new Func<Task<object>>(() => window.HandleRemote(request)));
			StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false));
			writer.WriteLine(DeveloperProgram.Json.Serialize(reply.GetAwaiter().GetResult()));
			writer.Flush();
		}
	}

	/// 이 작업실 폴더에 창이 떠 있는지
	public static bool Open() {
		using (NamedPipeClientStream pipe = Connect()) { return pipe != null; }
	}

	/// 떠 있는 창에 요청을 넘기고 그 답을 돌려줍니다. 창이 없으면 null입니다.
	public static Dictionary<string, object> Send(Dictionary<string, object> request) {
		using (NamedPipeClientStream pipe = Connect()) {
			if (pipe == null) { return null; }
			StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false));
			writer.WriteLine(DeveloperProgram.Json.Serialize(request));
			writer.Flush();
			return DeveloperProgram.Json.Deserialize<Dictionary<string, object>>(new StreamReader(pipe, Encoding.UTF8).ReadLine());
		}
	}

	private static NamedPipeClientStream Connect() {
		NamedPipeClientStream pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut);
		try { pipe.Connect(500); return pipe; }
		catch (Exception caught) when (caught is TimeoutException || caught is IOException) { pipe.Dispose(); return null; }
	}
}
