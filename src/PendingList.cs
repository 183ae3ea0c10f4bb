/*
 * Draws a scrollable table of pending files entirely by hand, with a fixed header row, body rows
 * of Row pixels, group title rows and a thin scrollbar on the right. offset is the index of the
 * first visible item. Fit, Shown, MaxOffset, Track and Thumb are all derived from offset, the item
 * count and the height. Every scroll path goes through ScrollTo, which clamps offset and repaints.
 * The mouse handlers keep hover, barHover and dragFrom, which OnPaint reads to highlight rows and
 * widen the thumb, and SetItems replaces the list and re-clamps the position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// 휠 · 스크롤 막대 · 클릭으로 길이에 맞게 움직입니다.
internal sealed class PendingList : Control {
	private const int Row = 24;
	private const int Bar = 8;

	/// <summary>
	/// Message drawn centered when there are no items.
	/// </summary>
	private readonly string empty;
	private int offset;
	/// <summary>
	/// Value of offset at the moment a thumb drag started.
	/// </summary>
	private int dragOffset;
	private bool barHover;
	private readonly ToolTip tip = new ToolTip { InitialDelay = 400 };
	private List<Item> items = new List<Item>();
	/// <summary>
	/// Index of the visible row under the mouse, or -1.
	/// </summary>
	private int hover = -1;
	/// <summary>
	/// Mouse Y where a thumb drag started, or -1 when no drag is in progress.
	/// </summary>
	private int dragFrom = -1;
	/// <summary>
	/// Last tooltip text set, so SetToolTip runs only when the text changes.
	/// </summary>
	private string tipText = "";

	public PendingList(string empty) {
		this.empty = empty;
		Font = Theme.Body;
		ForeColor = Theme.Text;
		BackColor = Theme.Surface;
		TabStop = true;
		// Selectable lets the list take focus for wheel scrolling, and double buffering avoids
		// flicker on repaint.
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
	}

	/// 화면에 넣을 항목 수 — 칸의 크기에서 정해 빈칸이 남지 않게 합니다.
	private int Fit { get { return Math.Max(1, (Height - 2 - Row) / Row); } }
	/// 지금 위치에서 이 표에 그릴 수 있는 항목 수
	private int Shown { get { return Math.Max(0, Math.Min(items.Count - offset, Fit)); } }
	/// 목록 한 줄 — Group이면 묶음 제목줄입니다.
	public sealed class Item {
		public bool Group;
		public string Path = "";
		public string Kind = "";
		public string At = "";
		public string Check = "";
	}
	/// <summary>
	/// With Height 170, Fit is (170 - 2 - 24) / 24 = 6 rows, so 10 items give MaxOffset 4; a list
	/// that fits gives 0.
	/// </summary>
	private int MaxOffset { get { return Math.Max(0, items.Count - Fit); } }
	private int RowAt(int y) {
		// The header covers y 1 to 24, so y 25 maps to row 0 and y 60 to row 1. Header hits and
		// rows past Fit give -1, but a row may still lie beyond the last item, which callers check
		// against Shown.
		int row = (y - 1 - Row) / Row;
		return y < 1 + Row || row >= Fit ? -1 : row;
	}
	private Rectangle Track {
		get {
			// There is no track when every item fits; otherwise it spans the right Bar pixels
			// below the header.
			return items.Count <= Fit ? Rectangle.Empty : new Rectangle(Width - Bar - 1, 1 + Row, Bar, Height - 2 - Row);
		}
	}
	private Rectangle Thumb {
		get {
			Rectangle track = Track;
			if (track.IsEmpty) { return track; }
			int room = track.Height - 4;
			// Thumb length follows the visible share but is at least 20 pixels, and its top moves
			// linearly with offset. With a 144-pixel track, Fit 6 and 10 items, room is 140 and
			// size 84; at offset 4 of 4, the top sits 2 + 56 pixels below the track start.
			int size = Math.Max(20, room * Fit / items.Count);
			int top = track.Top + 2 + (MaxOffset == 0 ? 0 : (room - size) * offset / MaxOffset);
			// The thumb widens from 4 to 6 pixels while hovered or dragged and stays centered in
			// the bar.
			int width = barHover || dragFrom >= 0 ? 6 : 4;
			return new Rectangle(track.Left + (Bar - width) / 2, top, width, size);
		}
	}
	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		g.Clear(BackColor);
		using (Pen border = new Pen(Theme.Line)) { g.DrawRectangle(border, 0, 0, Width - 1, Height - 1); }
		if (items.Count == 0) {
			TextRenderer.DrawText(g, empty, Theme.Small, ClientRectangle, Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
			return;
		}
		// Fixed x positions for the time, state and file columns. The right edge leaves extra room
		// when a scrollbar is shown, and the folder column is a quarter of the width, kept between
		// 90 and 200.
		int left = 12, kind = left + 92, name = kind + 64;
		int right = Width - (Track.IsEmpty ? 12 : 18);
		int folder = Math.Min(200, Math.Max(90, Width / 4));
		using (SolidBrush head = new SolidBrush(Theme.Back)) { g.FillRectangle(head, 1, 1, Width - 2, Row); }
		using (Pen line = new Pen(Theme.Line)) { g.DrawLine(line, 1, Row, Width - 2, Row); }
		Draw(g, "저장 시각", Theme.Small, left, 1, 84, Theme.Faint, TextFormatFlags.Default);
		Draw(g, "상태", Theme.Small, kind, 1, 56, Theme.Faint, TextFormatFlags.Default);
		Draw(g, "파일", Theme.Small, name, 1, 80, Theme.Faint, TextFormatFlags.Default);
		Draw(g, "폴더", Theme.Small, right - folder, 1, folder, Theme.Faint, TextFormatFlags.Right);
		using (SolidBrush rowOver = new SolidBrush(Theme.Raised))
		using (SolidBrush groupFill = new SolidBrush(Color.FromArgb(35, 35, 35)))
		for (int index = 0; index < Shown; index++) {
			Item item = items[offset + index];
			int y = 1 + Row + index * Row;
			if (item.Group) {
				/* 묶음 제목줄 — 머리글자 동그라미 · 이름 · 저장 시각과 상태 · 확인 내용 */
				g.FillRectangle(groupFill, 1, y, Width - 2, Row);
				// Group rows show the part of Path before the first '@', or all of it when there
				// is no '@' or it comes first. An empty Path is replaced by a placeholder, so the
				// initial letter below is never taken from an empty string.
				string fileName = item.Path.Length > 0 ? item.Path : "알 수 없음", folderName = fileName.IndexOf('@') > 0 ? fileName.Substring(0, fileName.IndexOf('@')) : fileName;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				using (SolidBrush circle = new SolidBrush(Color.FromArgb(58, 58, 58))) { g.FillEllipse(circle, left, y + 4, 16, 16); }
				g.SmoothingMode = SmoothingMode.Default;
				TextRenderer.DrawText(g, folderName.Substring(0, 1).ToUpperInvariant(), Theme.Small, new Rectangle(left, y + 4, 16, 16), Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				int width = TextRenderer.MeasureText(folderName, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
				Draw(g, folderName, Font, left + 24, y, width + 2, ForeColor, TextFormatFlags.Default);
				// The time and state text fill the space between the name and the 150-pixel check
				// column; a negative width becomes 0, which Draw skips.
				Draw(g, (item.At.Length > 0 ? item.At + " 올림 · " : "") + item.Kind, Theme.Small, left + 24 + width + 10, y, Math.Max(0, right - 160 - (left + 34 + width)), Theme.Faint, TextFormatFlags.EndEllipsis);
				Draw(g, item.Check, Theme.Small, right - 150, y, 150, Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.Right);
				continue;
			}
			/* 한 줄 — 저장 시각 · 상태 · 파일(폴더는 오른쪽에 어둡게). 각 칼럼을 따로 깎아 정렬을 지킵니다. */
			int cut = item.Path.LastIndexOf('/');
			// Row hover is not drawn while the mouse is on the scrollbar or dragging the thumb.
			if (index == hover && !barHover && dragFrom < 0) { g.FillRectangle(rowOver, 1, y, Width - 2, Row); }
			Draw(g, item.At.Length > 0 ? item.At : "—", Font, left, y, 84, Theme.Muted, TextFormatFlags.Default);
			Draw(g, KindText(item.Kind), Font, kind, y, 56, KindColor(item.Kind), TextFormatFlags.Default);
			// The name column ends left pixels before the folder column, keeping a gap between
			// them.
			Draw(g, cut < 0 ? item.Path : item.Path.Substring(cut + 1), Font, name, y, right - folder - left - name, ForeColor, TextFormatFlags.EndEllipsis);
			Draw(g, cut < 0 ? "" : item.Path.Substring(0, cut), Theme.Small, right - folder, y, folder, Theme.Faint, TextFormatFlags.PathEllipsis | TextFormatFlags.Right);
		}
		Rectangle thumb = Thumb;
		if (thumb.IsEmpty) { return; }
		using (SolidBrush fill = new SolidBrush(dragFrom >= 0 ? Color.FromArgb(122, 122, 122) : barHover ? Color.FromArgb(106, 106, 106) : Color.FromArgb(74, 74, 74)))
		using (GraphicsPath round = new GraphicsPath()) {
			int diameter = thumb.Width;
			// Two half-circle arcs, with the thumb's width as their diameter, round off both ends.
			round.AddArc(thumb.X, thumb.Y, diameter, diameter, 180, 180);
			round.AddArc(thumb.X, thumb.Bottom - diameter, diameter, diameter, 0, 180);
			round.CloseFigure();
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.FillPath(fill, round);
			g.SmoothingMode = SmoothingMode.Default;
		}
	}

	/// 값이 바뀌면 칠하고 다시 그립니다.
	public void SetItems(List<Item> value) {
		// offset is clamped to the new MaxOffset, so a shorter list never leaves the view past its
		// end. hover is cleared because the rows now hold other items.
		items = value; offset = Math.Max(0, Math.Min(offset, MaxOffset)); hover = -1; Invalidate();
	}
	/// 이 파일이 아직 백업되지 않았는지(씀이 백업 대기에 있는지)
	public bool Has(string path) {
		// Group title rows are skipped, and the comparison is exact and case-sensitive.
		foreach (Item item in items) { if (!item.Group && item.Path == path) { return true; } }
		return false;
	}

	/// <summary>
	/// Any kind other than added or deleted, including empty, gets the third label and the muted
	/// color.
	/// </summary>
	private static string KindText(string kind) { return kind == "added" ? "새 파일" : kind == "deleted" ? "삭제" : "수정"; }
	private static Color KindColor(string kind) { return kind == "added" ? Color.FromArgb(120, 196, 150) : kind == "deleted" ? Color.FromArgb(222, 134, 134) : Theme.Muted; }

	/// 폭이 0 이하인 칸은 그리지 않습니다.
	private void Draw(Graphics g, string text, Font font, int x, int y, int width, Color color, TextFormatFlags extra) {
		if (width <= 0) { return; }
		TextRenderer.DrawText(g, text, font, new Rectangle(x, y, width, Row), color, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | extra);
	}
	private void ScrollTo(int to) {
		// Clamps to the range 0 to MaxOffset and repaints only when the position actually changes.
		int target = Math.Max(0, Math.Min(MaxOffset, to));
		if (target != offset) { offset = target; hover = -1; Invalidate(); }
	}
	protected override void OnMouseMove(MouseEventArgs e) {
		base.OnMouseMove(e);
		if (dragFrom >= 0) {
			Rectangle thumb = Thumb;
			Rectangle track = Track;
			int room = track.Height - 4 - thumb.Height;
			// Maps mouse travel to offset by the ratio of MaxOffset to the thumb's free travel:
			// with 56 free pixels and MaxOffset 4, dragging 28 pixels moves 2 rows. The room > 0
			// check guards the division.
			if (room > 0) { ScrollTo(dragOffset + (e.Y - dragFrom) * MaxOffset / room); }
			return;
		}
		bool over = Track.Contains(e.Location);
		int row = RowAt(e.Y);
		if (over != barHover || row != hover) { barHover = over; hover = row; Invalidate(); }
		// A tooltip shows the full path only for a file row that holds an item, and never over the
		// scrollbar.
		string shown = !over && row >= 0 && row < Shown && !items[offset + row].Group ? items[offset + row].Path : "";
		if (shown != tipText) { tipText = shown; tip.SetToolTip(this, shown); }
	}
	protected override void OnMouseEnter(EventArgs e) {
		base.OnMouseEnter(e);
		Form f = FindForm();
		// Taking focus on hover lets wheel events reach the list, but not while another window is
		// active or a TextBox is being edited.
		if (f != null && f.ContainsFocus && !(f.ActiveControl is TextBox)) { Focus(); }
	}
	protected override void OnMouseLeave(EventArgs e) {
		base.OnMouseLeave(e);
		hover = -1; barHover = false; Invalidate();
	}
	protected override void OnMouseDown(MouseEventArgs e) {
		base.OnMouseDown(e);
		Focus();
		Rectangle thumb = Thumb;
		if (thumb.IsEmpty || !Track.Contains(e.Location)) { return; }
		// Pressing on the thumb starts a captured drag; pressing elsewhere on the track pages by
		// one screen toward the click.
		if (e.Y >= thumb.Top && e.Y < thumb.Bottom) { dragFrom = e.Y; dragOffset = offset; Capture = true; Invalidate(); }
		else { ScrollTo(offset + (e.Y < thumb.Top ? -Fit : Fit)); }
	}
	/// 칸이 커져 더 많은 줄이 들어가면 위치를 목록 길이에 맞춥니다.
	protected override void OnResize(EventArgs e) { base.OnResize(e); ScrollTo(offset); }
	/// <summary>
	/// Releasing the button ends the drag and the mouse capture.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (dragFrom >= 0) { dragFrom = -1; Capture = false; Invalidate(); } }
	/// <summary>
	/// Each wheel event moves three rows whatever its delta size, and rolling up scrolls toward the
	/// top.
	/// </summary>
	protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ScrollTo(offset - Math.Sign(e.Delta) * 3); }
	/// <summary>
	/// The tooltip component belongs to this control and is released with it.
	/// </summary>
	protected override void Dispose(bool disposing) { if (disposing) { tip.Dispose(); } base.Dispose(disposing); }
}
