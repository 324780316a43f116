/*
 * Lays out a fixed-size card at one scale factor and turns what the user types into requests
 * passed to a host callback. The host pushes context through UpdateContext: the project list, the
 * label for the project field and the timer start time. It answers each Submit by calling Receive.
 * Between a request and its reply, a waiting flag locks the inputs, so only one request is
 * outstanding at a time. The timer start value decides whether stop is offered and drives the
 * once-a-second elapsed clock. Closing the card or pressing Escape only hides it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Receive reads ok, and error when ok is false.
/// </summary>
internal sealed class DockReply { public string key {get;set;} public bool ok {get;set;} public string error {get;set;} }

internal sealed class QuickCard : Form
{
    private static readonly Color Ink = Color.FromArgb(29, 53, 69), Paper = Color.FromArgb(255, 253, 245),
        Sand = Color.FromArgb(248, 244, 226), Mint = Color.FromArgb(179, 231, 211), Gold = Color.FromArgb(255, 213, 123),
        Teal = Color.FromArgb(22, 102, 85);
    /// <summary>
    /// Scale factor applied to every design-pixel size through P.
    /// </summary>
    private readonly float k;
    internal readonly TextBox memo;
    internal readonly ComboBox project, kind;
    internal readonly RadioButton timing, just;
    internal readonly CheckBox done;
    internal readonly Button save, stop, full;
    private readonly Label hint, elapsed, axis;
    /// <summary>
    /// Refreshes the elapsed label each second; it is enabled only while the card is visible and a
    /// timer is running.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 1000 };
    /// <summary>
    /// Host callback; it must be set before the first Request, which calls it without a null check.
    /// </summary>
    internal Action<string, object> Submit;
    /// <summary>
    /// Timer start as Unix-epoch milliseconds (see Clock); zero means no timer is running.
    /// </summary>
    private long since;
    private bool waiting;
    /// <summary>
    /// The last operation sent, so Receive can tell a stop reply from the others.
    /// </summary>
    private string operation;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    /// <summary>
    /// Rounds a design pixel count to device pixels, e.g. k = 1.5 gives P(396) = 594.
    /// </summary>
    private int P(int n) { return (int)Math.Round(k * n); }
    private T Add<T>(T o, int x, int y, int w, int h, int px, bool bold = false) where T : Control
    {
        o.ForeColor = Ink;
        // The font is sized in pixels times k so text scales with the layout; AutoScaleMode.None
        // below stops WinForms from scaling it a second time.
        o.Font = new Font("Microsoft YaHei UI", px * k, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        o.SetBounds(P(x), P(y), P(w), P(h));
        Controls.Add(o);
        return o;
    }
    private Button B(string text, int x, int y, int w, int h, Color color, Action act)
    {
        Button b = Add(new Button { Text = text, BackColor = color, FlatStyle = FlatStyle.Flat }, x, y, w, h, 14, true);
        b.FlatAppearance.BorderColor = Ink; b.FlatAppearance.MouseOverBackColor = Gold; b.Click += delegate { act(); };
        return b;
    }
    private Label L(string text, int x, int y, int w, int h, int px, bool bold = false)
    { return Add(new Label { Text = text, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }, x, y, w, h, px, bold); }

    internal QuickCard(float dpi, bool hidden)
    {
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Uses the requested dpi unless the card would not fit the working area. Example: an
        // 800×600 area with dpi 2 gives 784/396 ≈ 1.98 and 576/365 ≈ 1.58, so k ≈ 1.58.
        k = Math.Min(dpi, Math.Min((area.Width - 16) / 396f, (area.Height - 24) / 365f));
        Text = "工位小钓 · 快捷随手记";
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = MaximizeBox = MinimizeBox = false;
        KeyPreview = DoubleBuffered = true; StartPosition = FormStartPosition.Manual; BackColor = Sand;
        ClientSize = new Size(P(396), P(365));
        if (hidden) Opacity = 0;

        Label title = L("快捷随手记", 18, 9, 305, 34, 19, true);
        // Releases the mouse and sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows drags the
        // borderless form as if its caption were grabbed.
        title.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 161, new IntPtr(2), IntPtr.Zero); } };
        B("×", 346, 11, 32, 30, Paper, HideQuick).TabStop = false;
        L("正在做什么？", 18, 49, 350, 21, 14, true);
        memo = Add(new TextBox { Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.FixedSingle,
            MaxLength = 2000, ScrollBars = ScrollBars.Vertical, BackColor = Paper, AccessibleName = "正在做什么" }, 18, 77, 360, 74, 15);
        axis = L("项目 / 产品", 18, 159, 204, 24, 13, true); L("类别", 249, 159, 122, 24, 13, true);
        project = Add(new ComboBox { MaxLength = 60, DropDownStyle = ComboBoxStyle.DropDown, BackColor = Paper, AccessibleName = "项目名称" }, 18, 186, 220, 32, 14);
        kind = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Paper, AccessibleName = "记录类别" }, 249, 186, 129, 32, 14);
        kind.Items.AddRange(new object[] { "工作", "会议", "调研", "休息", "摸鱼", "私人" }); kind.SelectedIndex = 0;
        just = Add(new RadioButton { Text = "只记事项", Checked = true }, 18, 221, 110, 29, 14);
        timing = Add(new RadioButton { Text = "开始计时" }, 138, 221, 111, 29, 14);
        done = Add(new CheckBox { Text = "已完成" }, 276, 221, 100, 29, 14);
        elapsed = L("", 18, 254, 225, 26, 13, true); elapsed.ForeColor = Teal;
        stop = B("结束计时", 266, 252, 112, 29, Mint, delegate { Request("stop"); });
        hint = L("", 18, 282, 361, 23, 12);
        full = B("完整随手记 ↗", 18, 314, 148, 36, Paper, delegate { Request("full"); });
        save = B("保存记录", 205, 314, 173, 36, Gold, delegate { Request(timing.Checked ? "start" : "note"); });
        timing.CheckedChanged += delegate { UpdateLabels(); };
        kind.SelectedIndexChanged += delegate { UpdateLabels(); };
        timer.Tick += delegate { Clock(); };
        VisibleChanged += delegate { timer.Enabled = Visible && since > 0; };
        UpdateLabels();
    }

    private void Clock()
    {
        if (since <= 0) { elapsed.Text = "Ctrl + Enter  快速保存"; return; }
        // Subtracting the 1970 epoch in ticks and dividing by 10000 gives Unix milliseconds.
        // Max(0, …) hides a start time later than now. TotalHours lets the hours pass 24:
        // 5,025,000 ms shows 01:23:45.
        TimeSpan span = TimeSpan.FromMilliseconds(Math.Max(0, (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000 - since));
        elapsed.Text = string.Format("计时中　{0:00}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
    }
    private void UpdateLabels()
    {
        // Every line below touches the buttons, so the method does nothing until they exist.
        if (save == null) return;
        // The done box applies only to the first three categories, and only when recording a note
        // rather than starting a timer.
        done.Visible = kind.SelectedIndex < 3 && !timing.Checked;
        // A new timer cannot be started while one runs; stop shows only while one runs.
        timing.Enabled = since == 0 && !waiting; stop.Visible = since != 0; stop.Enabled = !waiting;
        save.Enabled = full.Enabled = just.Enabled = project.Enabled = kind.Enabled = done.Enabled = !waiting;
        memo.ReadOnly = waiting;
        save.Text = waiting ? "请稍候…" : timing.Checked ? "开始计时" : "保存记录";
        hint.ForeColor = kind.SelectedIndex < 3 ? Teal : Color.SaddleBrown;
        hint.Text = kind.SelectedIndex < 3 ? "可写入正式报告 · 项目可输入或选择" : "仅进入个人统计，不自动写入正式报告";
        Clock();
    }
    internal void UpdateContext(TankScene scene)
    {
        if (scene == null) return;
        axis.Text = scene.axis ?? "项目 / 产品";
        // The old value is kept so the labels are rebuilt only when the timer state changes or the
        // card is hidden.
        long before = since; since = scene.since; timer.Enabled = Visible && since > 0;
        // The list is not rebuilt while the user is editing or browsing it, and the typed text is
        // put back after the items are replaced.
        if (!project.Focused && !project.DroppedDown) { string text = project.Text; project.BeginUpdate(); project.Items.Clear();
            project.Items.AddRange(scene.projects ?? new string[0]); project.Text = text; project.EndUpdate(); }
        // While timing, the card is forced back to note mode, so save records a note instead of
        // starting a second timer.
        if (since > 0) just.Checked = true;
        if (before != since || !Visible) UpdateLabels();
    }
    internal void Present(DesktopTank owner)
    {
        if (!Visible)
        {
            Rectangle area = Screen.FromRectangle(owner.Bounds).WorkingArea;
            // Prefers a spot above the owner, right-aligned with it. If there is no room above, it
            // goes below; failing that, it goes level with the owner's top, on its left or else
            // its right.
            int x = owner.Right - Width, y = owner.Top - Height - 7;
            if (y < area.Top) { if (owner.Bottom + Height + 7 <= area.Bottom) y = owner.Bottom + 7;
                else { y = owner.Top; x = owner.Left - Width - 7 >= area.Left ? owner.Left - Width - 7 : owner.Right + 7; } }
            // Clamps the result inside the working area whichever branch was taken.
            Location = new Point(Math.Max(area.Left, Math.Min(area.Right - Width, x)), Math.Max(area.Top, Math.Min(area.Bottom - Height, y)));
            TopMost = owner.TopMost; Show(owner);
        }
        BringToFront(); Activate(); memo.Focus(); memo.SelectionStart = memo.TextLength;
    }
    internal void Request(string op)
    {
        if (waiting) return;
        string text = memo.Text.Trim();
        // Only stop and full may be sent with an empty note.
        if (op != "stop" && op != "full" && text == "") { Error("先写下要记录的事。"); memo.Focus(); return; }
        // Locks the inputs before Submit, so a repeat click or Ctrl+Enter is ignored until
        // Receive.
        operation = op; waiting = true; UpdateLabels();
        // mark is sent only when the done box is visible; method is 1 for start-timer, 0 for a
        // note.
        Submit(op, new { text = text, project = project.Text.Trim(), kind = kind.SelectedIndex, mark = done.Checked && done.Visible, method = timing.Checked ? 1 : 0, since = since });
    }
    internal void Receive(DockReply reply)
    {
        waiting = false; UpdateLabels();
        // On failure the input is kept so the user can retry.
        if (!reply.ok) { Error(reply.error); return; }
        // After stop the card stays open with its text; every other success clears the fields and
        // hides the card.
        if (operation == "stop") { hint.Text = "计时已结束并保存，可继续记一条。"; return; }
        memo.Clear(); done.Checked = false; just.Checked = true; kind.SelectedIndex = 0; project.Text = ""; Hide();
    }
    private void Error(string msg) { hint.Text = msg; hint.ForeColor = Color.Firebrick; }
    /// <summary>
    /// Stays visible while a reply is pending.
    /// </summary>
    private void HideQuick() { if (!waiting) Hide(); }
    protected override void OnFormClosing(FormClosingEventArgs e)
    { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideQuick(); } else base.OnFormClosing(e); }
    protected override void OnPaint(PaintEventArgs e)
    { base.OnPaint(e); using (Pen pen = new Pen(Ink, P(3))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { HideQuick(); e.SuppressKeyPress = true; return; }
        // KeyPreview lets the form see Ctrl+Enter before the multiline memo turns it into a new
        // line.
        if (e.Control && e.KeyCode == Keys.Return) { save.PerformClick(); e.SuppressKeyPress = true; return; }
        base.OnKeyDown(e);
    }
    /// <summary>
    /// The timer is not in a components container, so it is disposed here.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
