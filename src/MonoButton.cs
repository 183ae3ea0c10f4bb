/*
 * Paints a flat button itself: the fill and a one-pixel border come from the enabled, ghost, hover
 * and focus states, and the label is centered on one line with an ellipsis.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class MonoButton : Button {
	/// 바탕을 부모 색으로 두고 테두리로만 보이는 버튼입니다.
	public bool Ghost;
	/// 마우스가 버튼 위에 있는지
	private bool hot;
	/// <summary>
	/// Invalidate makes OnPaint pick up the hover color at once.
	/// </summary>
	protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }
	protected override void OnPaint(PaintEventArgs e) {
		// Disabled overrides every other state, and a ghost button blends into its parent until
		// hovered.
		Color fill = !Enabled ? Theme.Surface : Ghost ? (hot ? Theme.Raised : Parent.BackColor) : hot ? Theme.Lighter(BackColor, 12) : BackColor;
		e.Graphics.Clear(fill);
		Color rim = Focused && ShowFocusCues ? Theme.Muted : Ghost || hot ? Theme.LineStrong : Theme.Line;
		using (Pen pen = new Pen(rim)) { e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
		TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}
}
