using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class WorkFolderTests {
	internal static object Login(string who, string root) { return new { operation = "login", email = who + "@ax.test", password = who + "-pass", root = root }; }

	/// dev1이 파일 하나를 커밋해 올립니다.
	internal static void Upload(Harness harness, string file, string text) {
		Harness.Passed(harness.Plan("dev1",
			Login("dev1", Path.Combine(harness.Root, "work1")),
			new { operation = "write", file = file, text = text },
			new { operation = "commit", summary = "add " + file, next = "more", validation = "checked by hand" },
			new { operation = "expect-lists", pendingTitle = "올릴 파일 1개", pendingFile = file },
			new { operation = "finish", expectMessage = "커밋 1개 · 파일 1개를 개발서버에 올렸습니다." },
			new { operation = "expect-lists", pendingTitle = "올릴 파일 없음", incomingTitle = "받을 파일 없음" }));
	}

	[Fact]
	public void UploadsAndReceives() {
		using (Harness harness = new Harness()) {
			Upload(harness, "AXD/notes.txt", "from dev1");
			string work = Path.Combine(harness.Root, "work2");
			Dictionary<string, object> result = harness.Plan("dev2",
				Login("dev2", work),
				new { operation = "expect-lists", incomingTitle = "받을 파일 1개", incomingFile = "AXD/notes.txt" },
				new { operation = "sync", expectMessage = "최신 작업 1건 · 파일 1개를 받았습니다." },
				new { operation = "expect-lists", pendingTitle = "올릴 파일 없음", incomingTitle = "받을 파일 없음" });
			Harness.Passed(result);
			Assert.Equal("from dev1", File.ReadAllText(Path.Combine(work, "AXD", "notes.txt")));
		}
	}

	[Fact]
	public void RefusesToReceiveOverUncommittedFilesAndToUploadBeforeReceiving() {
		using (Harness harness = new Harness()) {
			Upload(harness, "a.txt", "one");
			string work = Path.Combine(harness.Root, "work2");
			Harness.Passed(harness.Plan("dev2",
				Login("dev2", work),
				new { operation = "write", file = "b.txt", text = "two" },
				new { operation = "sync", expectError = "커밋하지 않은 파일이 1개 있어 받지 않았습니다" },
				new { operation = "commit", summary = "add b" },
				new { operation = "expect-lists", pendingTitle = "올릴 파일 1개", pendingFile = "b.txt", incomingFile = "a.txt" },
				new { operation = "finish", expectError = "받을 작업 1건이 있어 올리지 않았습니다" }));
			Assert.False(File.Exists(Path.Combine(work, "a.txt")));
		}
	}

	[Fact]
	public void StartsAToolThatOutlivesTheActionAndRefusesAMissingOne() {
		using (Harness harness = new Harness()) {
			string work = Path.Combine(harness.Root, "work1");
			Harness.Passed(harness.Plan("dev1",
				Login("dev1", work),
				new { operation = "write", file = "AXE/main.mjs", text = "import fs from 'node:fs'; setTimeout(() => fs.writeFileSync('ran.txt', 'ok'), 1500);" },
				new { operation = "start", tool = "AXE", expectMessage = "AXE 개발자 버전을 시작했습니다." },
				new { operation = "start", tool = "AXP", expectError = "AXP/main.mjs 가 작업 폴더에 없습니다" }));
			string ran = Path.Combine(work, "AXE", "ran.txt");
			for (int wait = 0; wait < 40 && !File.Exists(ran); wait++) { Thread.Sleep(250); }
			Assert.True(File.Exists(ran));
		}
	}

	/// 목록 끝까지 내린 뒤 칸을 키우면 첫 줄(묶음 제목줄)부터 다시 보입니다.
	[Fact]
	public void AnEnlargedListShowsItsFirstRowsAgain() {
		List<PendingList.Item> items = new List<PendingList.Item> { new PendingList.Item { Group = true, Path = "dev1@ax.test" } };
		for (int index = 1; index < 20; index++) { items.Add(new PendingList.Item { Path = "f" + index + ".txt" }); }
		using (PendingList list = new PendingList("없음") { Size = new Size(400, 146) }) {
			list.SetItems(items);
			MethodInfo wheel = typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance);
			for (int turn = 0; turn < 10; turn++) { wheel.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.None, 0, 10, 60, -120) }); }
			list.Height = 2 + 24 + 20 * 24;
			using (Bitmap bitmap = new Bitmap(list.Width, list.Height)) {
				list.DrawToBitmap(bitmap, new Rectangle(Point.Empty, list.Size));
				Assert.Equal(Color.FromArgb(35, 35, 35).ToArgb(), bitmap.GetPixel(list.Width - 4, 1 + 24 + 2).ToArgb());
			}
		}
	}
}
