using System;
using System.Drawing;
using System.Windows.Forms;

/// 창의 아이콘을 그립니다.
internal sealed class Mark : Control {
	private readonly Icon icon;

	public Mark(Icon icon) {
		this.icon = icon;
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
	}

	protected override void OnPaint(PaintEventArgs e) {
		e.Graphics.Clear(Parent.BackColor);
		e.Graphics.DrawIcon(icon, ClientRectangle);
	}
}
