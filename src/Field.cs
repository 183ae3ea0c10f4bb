using System;
using System.Drawing;
using System.Windows.Forms;

/// 테두리 안에 테두리 없는 입력 칸을 둡니다. 앞머리 글이 있으면 입력 앞에 보입니다.
internal sealed class Field : Control {
	public readonly TextBox Box;
	private readonly string prefix;

	public Field(bool secret, string prefix) {
		this.prefix = prefix;
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		BackColor = Theme.Surface;
		Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Body, UseSystemPasswordChar = secret };
		Controls.Add(Box);
	}

	private int PrefixWidth { get { return prefix.Length == 0 ? 0 : TextRenderer.MeasureText(prefix, Theme.Small, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 12; } }

	protected override void OnResize(EventArgs e) {
		base.OnResize(e);
		int left = 10 + PrefixWidth;
		Box.SetBounds(left, (Height - Box.Height) / 2, Math.Max(0, Width - left - 10), Box.Height);
	}
	/// 테두리 안 어디를 눌러도 입력 칸으로 갑니다.
	protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Box.Focus(); }
	protected override void OnPaint(PaintEventArgs e) {
		e.Graphics.Clear(BackColor);
		using (Pen pen = new Pen(Theme.Line)) { e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
		if (prefix.Length > 0) { TextRenderer.DrawText(e.Graphics, prefix, Theme.Small, new Rectangle(10, 0, PrefixWidth, Height), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter); }
	}
}
