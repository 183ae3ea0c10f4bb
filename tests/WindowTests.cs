using System.IO;
using Xunit;

public class WindowTests {
	[Fact]
	public void ProbeOpensTheWindowAndSavesAScreenshot() {
		using (Harness harness = new Harness()) {
			string shot = Path.Combine(harness.Root, "shot.png");
			Assert.Equal(0, Harness.Run("--data " + DeveloperProgram.Quote(Path.Combine(harness.Root, "data")) + " --probe " + DeveloperProgram.Quote(shot)));
			Assert.True(new FileInfo(shot).Length > 1000);
		}
	}
}
