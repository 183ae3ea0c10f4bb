using System;
using System.Drawing;
using System.Runtime.InteropServices;

/// 창의 색과 글꼴 — 어두운 회색 바탕입니다.
internal static class Theme {
	public static readonly Color Back = Color.FromArgb(24, 24, 24);
	public static readonly Color Surface = Color.FromArgb(30, 30, 30);
	public static readonly Color Raised = Color.FromArgb(44, 44, 44);
	public static readonly Color Line = Color.FromArgb(52, 52, 52);
	public static readonly Color LineStrong = Color.FromArgb(84, 84, 84);
	public static readonly Color Text = Color.FromArgb(236, 236, 236);
	public static readonly Color Muted = Color.FromArgb(160, 160, 160);
	public static readonly Color Faint = Color.FromArgb(112, 112, 112);

	public static readonly Font Title = new Font("Malgun Gothic", 11f, FontStyle.Bold);
	public static readonly Font Heading = new Font("Malgun Gothic", 15f, FontStyle.Bold);
	public static readonly Font Body = new Font("Malgun Gothic", 9.5f);
	public static readonly Font BodyBold = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
	public static readonly Font Small = new Font("Malgun Gothic", 8.5f);
	public static readonly Font Control = new Font("Malgun Gothic", 9.5f);

	/// 각 빛깔을 amount만큼 밝힙니다.
	public static Color Lighter(Color color, int amount) {
		return Color.FromArgb(color.A, Math.Min(255, color.R + amount), Math.Min(255, color.G + amount), Math.Min(255, color.B + amount));
	}

	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

	/// 창 제목줄도 어둡게 해 달라고 Windows에 청합니다(DWMWA_USE_IMMERSIVE_DARK_MODE).
	public static void DarkCaption(IntPtr window) {
		int on = 1;
		DwmSetWindowAttribute(window, 20, ref on, sizeof(int));
	}
}
