/*
 * Draws a borderless desktop window that animates sprite fish over a themed background and can
 * swap its whole surface for an in-window editor of residents and water theme. All drawing uses a
 * fixed 436×246 scene space scaled to the client size. Each paint rebuilds the actions and
 * swimmers hit maps, and Hit maps mouse points back into that space to pick a command id. Command
 * is the one dispatcher for mouse and keyboard input, and while a draft exists it forwards ids to
 * ManagerClick. Scene data arrives through SetScene, edits leave through Commit tagged with a
 * random key, and Reply matches that key to finish a save; position, size, pin and transparency
 * persist to a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal sealed class DesktopTank:Form
{
    /// <summary>
    /// Logical scene size; every rectangle drawn or hit-tested below is in these units, not in
    /// client pixels.
    /// </summary>
    const int W=436,H=246;
    /// <summary>
    /// Used as TransparencyKey in glass mode, so pixels cleared to this color become see-through.
    /// </summary>
    static readonly Color Key=Color.FromArgb(255,1,254);
    static readonly Color Ink=Color.FromArgb(29,53,69),Paper=Color.FromArgb(255,250,231),Mint=Color.FromArgb(172,231,211),Gold=Color.FromArgb(255,215,123);
    /// <summary>
    /// Scene widths for the small, medium and large presets, indexed by size; medium equals the
    /// scene width, so it scales 1:1 at a DPI factor of 1.
    /// </summary>
    static readonly int[] widths={350,436,546};
    readonly string layoutFile;
    /// <summary>
    /// bays holds one background per theme; sheet is a grid of 22×16 fish cells, 16 per row,
    /// addressed by catalog index.
    /// </summary>
    readonly Bitmap[] bays;readonly Bitmap sheet;
    /// <summary>
    /// names is indexed by catalog index, and lookup maps a fish code to that index.
    /// </summary>
    readonly string[] names;readonly Dictionary<string,int> lookup=new Dictionary<string,int>();
    /// <summary>
    /// 46 ms gives roughly 21–22 repaints per second.
    /// </summary>
    readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=46};
    /// <summary>
    /// Drives every animation and feed age; TogglePause stops it so fish and falling pellets freeze
    /// in place.
    /// </summary>
    readonly Stopwatch clock=Stopwatch.StartNew();
    readonly ToolTip hints=new ToolTip{InitialDelay=400,ReshowDelay=100};
    readonly float scale;readonly Action<bool> back;readonly Action feedMain;
    /// <summary>
    /// Button id to scene rectangle, refilled on every paint so only what is drawn can be clicked.
    /// </summary>
    readonly Dictionary<int,Rectangle> actions=new Dictionary<int,Rectangle>();
    /// <summary>
    /// Key 100+slot to the rectangle where that resident fish was last drawn.
    /// </summary>
    readonly Dictionary<int,Rectangle> swimmers=new Dictionary<int,Rectangle>();
    readonly Random rng=new Random();
    /// <summary>
    /// guests lists catalog indices in slot order; -1 in hover or pressed means no target.
    /// </summary>
    int[] guests=new int[0];int theme;int size=1;int hover=-1,pressed=-1;
    bool glass,paused;bool over,drag,dragCandidate;Point down,origin;
    /// <summary>
    /// lastFeed starts at -100 so age is far past 5 s and no pellets or feeding pose appear at
    /// startup; until of 0 means no timed message.
    /// </summary>
    float lastFeed=-100,feedX=216;string message="";long until;
    /// <summary>
    /// Kept separate from clock so messages still expire while the animation is paused.
    /// </summary>
    readonly Stopwatch notices=Stopwatch.StartNew();
    internal Action<object> Commit;

    static Stream Resource(string key){return typeof(DesktopTank).Assembly.GetManifestResourceStream(key);}
    static Bitmap LoadPic(string key)
    {
        // The copy lets the stream be disposed, since a GDI+ Bitmap built from a stream needs that
        // stream for its whole lifetime.
        using(var s=Resource(key))
        using(var b=new Bitmap(s))
            return new Bitmap(b);
    }

    internal int Count{get{return guests.Length;}}
    internal bool TransparentMode{get{return glass;}}
    internal bool Paused{get{return paused;}}
    internal int Theme{get{return theme;}}
    internal int Preset{get{return size;}}

    internal DesktopTank(string dir,Rectangle main,float dpi,Action<bool> onBack,Action onFeed)
    {
        Text="工位小钓 · 桌面鱼缸";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle=FormBorderStyle.None;AutoScaleMode=AutoScaleMode.None;
        StartPosition=FormStartPosition.Manual;ShowInTaskbar=false;
        MaximizeBox=false;MinimizeBox=false;DoubleBuffered=true;KeyPreview=true;
        BackColor=Ink;scale=dpi;back=onBack;feedMain=onFeed;
        layoutFile=Path.Combine(dir,"鱼缸位置.json");
        bays=new[]{LoadPic("bay0.png"),LoadPic("bay1.png"),LoadPic("bay2.png")};
        sheet=LoadPic("shoal.png");
        // Each line splits on '|' into code and display name, and the index is the line order; a
        // repeated code makes Dictionary.Add throw.
        using(var r=new StreamReader(Resource("shoal.txt"),Encoding.UTF8))
        {var list=new List<string>();while(!r.EndOfStream){var p=r.ReadLine().Split('|');lookup.Add(p[0],list.Count);list.Add(p[1]);}names=list.ToArray();}
        // Must follow the lookup fill, because InitCatalog resolves codes through it.
        InitCatalog();
        var area=Screen.FromRectangle(main).WorkingArea;TankLayout saved=null;
        if(File.Exists(layoutFile))
        {try{saved=Codec.J.Deserialize<TankLayout>(File.ReadAllText(layoutFile));}catch{}}
        if(saved!=null)
        {
            // Clamps the stored preset into 0..2 so it is always a valid widths index.
            size=Math.Max(0,Math.Min(2,saved.size));
            var savedLocation=new Point(saved.x,saved.y);
            var screen=Screen.FromPoint(savedLocation).WorkingArea;
            // The saved screen is used only if the stored corner lies on a working area; otherwise
            // the main window's screen is kept and Clamp pulls the window onto it.
            if(screen.Contains(savedLocation))area=screen;
            TopMost=saved.pin;glass=saved.glass;
        }
        else TopMost=true;
        var s=SizeFor(area);
        // With no saved layout the window sits 20 units from the right and 22 from the bottom of
        // the working area.
        var at=saved==null?new Point(area.Right-s.Width-20,area.Bottom-s.Height-22):new Point(saved.x,saved.y);
        Bounds=new Rectangle(Clamp(at,s,area),s);
        TransparencyKey=glass?Key:Color.Empty;
        // Stops repainting while hidden or managing, where the manager repaints only on input.
        timer.Tick+=delegate{
            if(!Visible || Managing)return;
            if(over)
            {
                // Polls the cursor to clear hover once the pointer leaves the window, except
                // mid-drag.
                if(!drag && !ClientRectangle.Contains(PointToClient(Cursor.Position)))
                {
                    over=false;hover=-1;Invalidate();
                }
            }
            // When paused, keeps repainting only until a pending message expires.
            if(!paused || until!=0)
            {
                if(until!=0 && notices.ElapsedMilliseconds>=until){until=0;message="";}
                Invalidate();
            }
        };
        VisibleChanged+=delegate{timer.Enabled=Visible;};
    }

    /// <summary>
    /// Showing the window does not take focus from the active application.
    /// </summary>
    protected override bool ShowWithoutActivation{get{return true;}}
    Size SizeFor(Rectangle a)
    {
        // Takes the smaller of the preset scale and the largest scale that fits the area minus 10
        // px. With scale 1, preset 1 and a 1920×1040 area: min(1, 4.38, 4.19) = 1, giving 436×246.
        var fit=Math.Min(scale*widths[size]/W,Math.Min((a.Width-10f)/W,(a.Height-10f)/H));
        return new Size((int)(W*fit),(int)(H*fit));
    }
    static Point Clamp(Point p,Size s,Rectangle a)
    {
        // Right and bottom limits apply first, so a window larger than the area still aligns to
        // its left and top.
        return new Point(Math.Max(a.Left,Math.Min(a.Right-s.Width,p.X)),Math.Max(a.Top,Math.Min(a.Bottom-s.Height,p.Y)));
    }
    void SaveLayout()
    {
        // A failed write shows a short message instead of throwing; this also runs from
        // OnFormClosed.
        try{var v=new TankLayout{x=Left,y=Top,size=size,pin=TopMost,glass=glass};
        Codec.Write(layoutFile,Codec.UTF.GetBytes(Codec.J.Serialize(v)),true);}
        catch{Say("窗口偏好未保存");}
    }
    internal void SetScene(TankScene scene)
    {
        // Accepts at most 8 distinct known codes and a theme of 0..2; anything else throws before
        // any field changes.
        if(scene==null || scene.ids==null || scene.ids.Length>8 || scene.ids.Distinct().Count()!=scene.ids.Length ||
            scene.ids.Any(k=>!lookup.ContainsKey(k)) || scene.theme<0 || scene.theme>2)throw new InvalidDataException();
        // Validates owned and may lock an open manager, so it runs before guests change.
        UpdateContext(scene);
        var next=scene.ids.Select(k=>lookup[k]).ToArray();
        // Only a change of members or order resets residents; a theme-only change keeps the
        // current message.
        if(!next.SequenceEqual(guests))
        {
            guests=next;swimmers.Clear();message="";until=0;
        }
        theme=scene.theme;Invalidate();
    }
    void Say(string text)
    {
        // Messages last 2300 ms on the notices clock; the timer tick clears them.
        message=text;until=notices.ElapsedMilliseconds+2300;Invalidate();
    }
    internal void Reposition()
    {
        var area=Screen.FromControl(this).WorkingArea;var s=SizeFor(area);
        Bounds=new Rectangle(Clamp(Location,s,area),s);
    }
    internal void Reveal()
    {
        Reposition();
        if(!Visible)Show();
        // Setting over makes controls visible in glass mode until the cursor check clears it.
        BringToFront();over=true;
        Say("拖动鱼缸移动 · 右键切换透明");
    }
    internal void Feed(bool notify)
    {
        // An empty tank only shows a hint and starts no feeding animation.
        if(Count==0){Say("先到水族箱选鱼入缸");return;}
        // Resumes first so the pellets and feeding swim can play.
        if(paused)TogglePause();
        // feedX lands in scene x 148..287, and age counts from now on the animation clock.
        feedX=rng.Next(148,288);lastFeed=(float)clock.Elapsed.TotalSeconds;
        // notify decides whether the onFeed callback fires.
        if(notify)feedMain();
        Invalidate();
    }
    void TogglePause()
    {
        paused=!paused;
        // Pausing stops the animation clock instead of just skipping repaints, so t resumes where
        // it stopped.
        if(paused)clock.Stop();else clock.Start();
        Invalidate();
    }
    /// <summary>
    /// Ids: 0 manager, 1 feed, 2 pin, 3 glass, 4 size, 5 close, 6 pause, 7 quick note, 100+slot
    /// fish name. Only 2, 3 and 4 reach SaveLayout.
    /// </summary>
    internal void Command(int i)
    {
        if(Managing){ManagerClick(i);return;}
        if(i==0){BeginManager();return;}
        if(i==7){OpenQuick();return;}
        if(i==1){Feed(true);return;}
        // The quick card follows the pin state so it stays above or below with the tank.
        if(i==2){TopMost=!TopMost;if(quick!=null && !quick.IsDisposed)quick.TopMost=TopMost;}
        else if(i==3){glass=!glass;TransparencyKey=glass?Key:Color.Empty;hover=-1;}
        else if(i==4)
        {
            // Cycles 0→1→2→0 and keeps the bottom-right corner fixed by placing the new top-left
            // at Right and Bottom minus the new size.
            size=(size+1)%3;var area=Screen.FromControl(this).WorkingArea;var s=SizeFor(area);
            Bounds=new Rectangle(Clamp(new Point(Right-s.Width,Bottom-s.Height),s,area),s);
        }
        else if(i==5){Close();return;}
        else if(i==6){TogglePause();return;}
        else{if(i>=100 && i<100+Count)Say(names[guests[i-100]]);return;}
        SaveLayout();Invalidate();
    }
    void Block(Graphics g,Rectangle r,Color c){using(var b=new SolidBrush(c))g.FillRectangle(b,r);}
    void TextAt(Graphics g,string text,Rectangle r,Color c,int px,bool bold=true)
    {
        using(var f=new Font("Microsoft YaHei UI",px,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel))
        using(var b=new SolidBrush(c))
        using(var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,FormatFlags=StringFormatFlags.NoWrap})
            g.DrawString(text,f,b,r,format);
    }
    void Btn(Graphics g,int id,int x,int w,string label,bool selected=false)
    {
        // Registering the rectangle while painting is what makes the button clickable; all buttons
        // share one row at y 211.
        var r=new Rectangle(x,211,w,27);actions[id]=r;
        Block(g,r,Ink);Block(g,Rectangle.Inflate(r,-1,-1),hover==id?Gold:(selected?Mint:Paper));
        TextAt(g,label,r,Ink,13);
    }
    void Badge(Graphics g,Rectangle r,string text)
    {
        Block(g,r,Ink);TextAt(g,text,r,Paper,13);
    }
    internal void PaintScene(Graphics g,bool controls)
    {
        // Glass mode clears to the key color, but the manager always paints opaque.
        g.Clear((glass && !Managing)?Key:Ink);
        var state=g.Save();
        // Maps scene units onto the client, so coordinates below never depend on window size.
        g.ScaleTransform((float)ClientSize.Width/W,(float)ClientSize.Height/H);
        // Nearest-neighbour keeps the pixel-art sprites sharp, and the half-pixel offset keeps
        // scaled cells aligned to pixel edges.
        g.InterpolationMode=InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode=PixelOffsetMode.Half;
        float t=(float)clock.Elapsed.TotalSeconds;
        float age=t-lastFeed;
        actions.Clear();swimmers.Clear();
        // The transform is restored before the early return so the caller's Graphics stays
        // unchanged.
        if(Managing){PaintManager(g);g.Restore(state);return;}
        if(!glass)
        {
            g.DrawImage(bays[theme],new Rectangle(2,2,432,201));
            Block(g,new Rectangle(2,205,432,39),Color.FromArgb(248,242,220));
            for(int i=0;i<19;i++)
            {
                // Bubble x spreads by stepping 131 mod 420 with a ±3 wobble; y rises at 10..17
                // units per second and wraps every 154 units. Bubble 0 at t=0 sits at (26,185).
                int x=(i*131+19)%420+7+(int)(3*Math.Sin(t+i));
                int y=185-(int)((t*(10+i%8)+i*17)%154);
                int dot=2+i%3;
                using(var p=new Pen(Color.FromArgb(142,178,249,249)))g.DrawEllipse(p,x,y,dot,dot);
            }
        }
        // Pellets show for 3.3 s after a feed. (i*83)%101−50 scatters x around feedX; i=1 gives
        // feedX+33. Only pellets within y 0..180 are drawn.
        if(age<3.3f)for(int i=0;i<24;i++)
        {
            int x=(int)feedX+i*83%101-50;
            int y=(int)(12+age*(36+i%13)-i%4*6);
            if(y>0 && y<180){Block(g,new Rectangle(x,y,3,3),Ink);Block(g,new Rectangle(x,y,2,2),Gold);}
        }
        // Feeding weight rises over the first 1.1 s, holds at 1, then falls to 0 over the 2 s
        // before age 5. Age 0.55 gives 0.5, and age 4 gives 0.5.
        double feeding=age<5?Math.Min(1,age/1.1)*Math.Min(1,(5-age)/2):0;
        for(int slot=0;slot<Count;slot++)
        {
            int id=guests[slot],row=slot%4,column=slot/4;
            // Width is 72 for up to four fish and 57 beyond, plus 0, 3 or 6 by id; height keeps
            // the 22:16 cell ratio, so 72 gives 52.
            int width=(Count<=4?72:57)+id%3*3,height=width*16/22;
            double phase=t*(0.44+(id%6)*0.045)+slot*2.13;
            // Crowding shrinks swim range. One fish is centred, two are offset diagonally, three
            // or four use a 2×2 grid, and five to eight use four columns in two rows.
            double amp=Count<=2?91:Count<5?48:26;
            double baseX=Count==1?218:Count==2?145+slot*145:(Count<=4?92+(slot%2)*241:60+row*105);
            double baseY=Count==1?99:(Count<=4?64+(Count==2?slot:slot/2)*75:65+column*76);
            double swimX=baseX+amp*Math.Sin(phase);
            double swimY=baseY+10*Math.Cos(phase*1.35+slot)+3*Math.Sin(t*3+slot);
            // While feeding, each fish heads for its own point on a ring around feedX with radius
            // min(99, Count*15+27), so four fish spread 87 units apart from the centre.
            double ring=Math.PI*2*slot/Count;
            double feedPointX=feedX+(Count==1?0:Math.Cos(ring)*Math.Min(99,Count*15+27));
            // While feeding, fish face toward feedX; otherwise they face their swim direction,
            // which is the sign of cos(phase).
            bool mirrored=feeding>.1?feedPointX<feedX:Math.Cos(phase)>0;
            // Blends the swim and feed positions by the feeding weight, kept 5 units inside the
            // side walls.
            int x=(int)Math.Max(5,Math.Min(W-width-5,swimX*(1-feeding)+feedPointX*feeding-width/2.0));
            // The feed target sinks up to 42 units over the first 3.5 s of age.
            int y=(int)(swimY*(1-feeding)+(69+Math.Sin(ring)*54+Math.Min(age*12,42))*feeding-height/2);
            y=Math.Max(8,Math.Min(198-height,y));
            var destination=new Rectangle(x,y,width,height);swimmers[100+slot]=destination;
            var swim=g.Save();
            // Mirroring translates to the right edge and then scales x by -1, so the sprite flips
            // in place.
            if(mirrored){g.TranslateTransform(x+width,y);g.ScaleTransform(-1,1);}
            else g.TranslateTransform(x,y);
            // The sprite cell is column id%16 and row id/16.
            g.DrawImage(sheet,new Rectangle(0,0,width,height),new Rectangle(id%16*22,id/16*16,22,16),GraphicsUnit.Pixel);
            g.Restore(swim);
        }
        if(Count==0)Badge(g,new Rectangle(96,85,244,34),"点「管理」选一条鱼来住吧");
        // In glass mode controls appear only while hovered or when the tank is empty.
        bool showControls=!glass || controls || Count==0;
        if(showControls)
        {
            Badge(g,new Rectangle(9,9,109,24),waterNames[theme]+"   "+Count+" / 8");
            if(!string.IsNullOrEmpty(message))Badge(g,new Rectangle(199,9,228,24),message);
            if(glass)Block(g,new Rectangle(3,207,430,35),Ink);
            Btn(g,0,8,46,"管理",false);
            Btn(g,7,58,61,"随手记",true);
            Btn(g,1,123,46,"投喂",false);
            Btn(g,6,173,46,paused?"继续":"暂停",paused);
            Btn(g,2,223,60,TopMost?"已置顶":"置顶",TopMost);
            Btn(g,3,287,48,glass?"背景":"透明",glass);
            Btn(g,4,339,48,new[]{"小号","中号","大号"}[size],false);
            Btn(g,5,391,37,"×",false);
        }
        else
        {
            // Registers the grip as -2; a press there counts as empty space, so it starts a drag,
            // and Command ignores the click.
            var grip=new Rectangle(12,209,66,23);Block(g,grip,Ink);
            TextAt(g,"⋮⋮  鱼缸",grip,Paper,12);actions[-2]=grip;
        }
        g.Restore(state);
    }
    protected override void OnPaint(PaintEventArgs e){PaintScene(e.Graphics,over);}
    int Hit(Point p)
    {
        // Converts client pixels back to scene units; Max(1) avoids division by zero on an empty
        // client. Buttons are searched before fish.
        var scene=new Point(p.X*W/Math.Max(1,ClientSize.Width),p.Y*H/Math.Max(1,ClientSize.Height));
        foreach(var target in actions)if(target.Value.Contains(scene))return target.Key;
        foreach(var target in swimmers)if(target.Value.Contains(scene))return target.Key;
        return -1;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if(dragCandidate && Capture)
        {
            var now=Cursor.Position;int dx=now.X-down.X;int dy=now.Y-down.Y;
            // A drag begins only after more than 4 px of combined x and y movement, and then
            // follows the cursor while clamped to that screen.
            if(drag || Math.Abs(dx)+Math.Abs(dy)>4)
            {
                drag=true;
                Location=Clamp(new Point(origin.X+dx,origin.Y+dy),Size,Screen.FromPoint(now).WorkingArea);
                return;
            }
        }
        int next=Hit(e.Location);
        if(hover!=next || !over)
        {
            // Hand marks a clickable target; SizeAll elsewhere signals that the window can be
            // dragged.
            hover=next;over=true;Cursor=next<0?Cursors.SizeAll:Cursors.Hand;
            string hint;
            if(!Managing)
            {
                if(next>=100 && next<100+Count)hint=names[guests[next-100]];
                else if(next==7)hint="快捷随手记 · Ctrl + J";
                else if(next==4)hint="切换鱼缸尺寸";
                else if(next==5)hint="只关闭桌面鱼缸";
                else if(next==0)hint="在鱼缸内管理住客和水色";
                else if(next==3)hint="透明背景 / 正常背景";
                else hint="";
            }
            else hint=ManagerHint(next);
            // The tooltip and repaint change only when the hovered target changes.
            hints.SetToolTip(this,hint);Invalidate();
        }
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Right-click toggles transparency, but not inside the manager.
        if(e.Button==MouseButtons.Right){if(!Managing)Command(3);return;}
        if(e.Button!=MouseButtons.Left)return;
        pressed=Hit(e.Location);
        // Only empty space or a fish can start a drag, never a button; capture keeps moves
        // arriving after the cursor leaves the window.
        dragCandidate=pressed<0 || pressed>=100;down=Cursor.Position;origin=Location;drag=false;Capture=true;
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if(e.Button!=MouseButtons.Left)return;
        var released=Hit(e.Location);var start=pressed;bool moved=drag;
        pressed=-1;drag=false;dragCandidate=false;Capture=false;
        // A completed drag saves the new position and suppresses the click.
        if(moved){SaveLayout();return;}
        // A click fires only when release lands on the same target as the press.
        if(released==start && released>=0)Command(released);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if(Managing)
        {
            // Manager keys: Escape is back (10), Enter is done (11), and the arrows page (16/17)
            // on the residents tab outside the confirm prompt.
            if(e.KeyCode==Keys.Escape)Command(10);
            else if(e.KeyCode==Keys.Return)Command(11);
            else if(!confirmFull && editTab==0 && (e.KeyCode==Keys.Left || e.KeyCode==Keys.Right))
                Command(e.KeyCode==Keys.Left?16:17);
            else return;
            e.SuppressKeyPress=true;return;
        }
        // Escape first leaves glass mode and closes the window only when it is opaque.
        if(e.Control && e.KeyCode==Keys.J)Command(7);
        else if(e.KeyCode==Keys.Space)Command(1);
        else if(e.KeyCode==Keys.Escape)Command(glass?3:5);
        else if(e.KeyCode==Keys.Return)Command(0);
        else return;
        e.SuppressKeyPress=true;
    }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {if(quick!=null && !quick.IsDisposed)quick.Dispose();SaveLayout();timer.Stop();base.OnFormClosed(e);}
    protected override void Dispose(bool disposing)
    {
        if(disposing){timer.Dispose();hints.Dispose();sheet.Dispose();foreach(var bay in bays)bay.Dispose();}
        base.Dispose(disposing);
    }

    /// <summary>
    /// The manager is open exactly while draft, the editable copy of the residents, is non-null.
    /// </summary>
    internal bool Managing{get{return draft!=null;}}
    internal QuickCard Quick{get{return quick;}}
    internal int DraftCount{get{return draft==null?0:draft.Count;}}
    internal int ManagerPage{get{return page;}}
    internal int ManagerTab{get{return editTab;}}
    static readonly string[] waterNames={"浅海湾","月光湾","薄荷湾"},groups={"全部","基础","职业","隐藏","合成"};
    static readonly Color Sand=Color.FromArgb(247,244,227),Slate=Color.FromArgb(74,99,105),Outline=Color.FromArgb(187,202,190),Green=Color.FromArgb(24,105,89);
    /// <summary>
    /// codes is the reverse of lookup; bios holds each fish's help text by catalog index.
    /// </summary>
    readonly Dictionary<int,string> codes=new Dictionary<int,string>();readonly Dictionary<int,string> bios=new Dictionary<int,string>();
    List<int> draft;int editTab,filter,page,draftTheme;bool confirmFull,conflict;
    /// <summary>
    /// tankRequest is non-empty while a save awaits its Reply; quickRequest tracks the latest
    /// quick-card submission.
    /// </summary>
    string tankRequest="",quickRequest="",status="";
    /// <summary>
    /// original is the scene captured when the manager opened; sceneNow is the latest scene
    /// received.
    /// </summary>
    TankScene sceneNow,original;
    /// <summary>
    /// Maps manager target ids (40+ resident slots, 50+ catalog cells) to catalog indices; refilled
    /// on each manager paint.
    /// </summary>
    readonly Dictionary<int,int> picks=new Dictionary<int,int>();
    QuickCard quick;
    void InitCatalog()
    {
        foreach(var pair in lookup)codes[pair.Value]=pair.Key;
        using(var r=new StreamReader(Resource("shoal.help")))
            foreach(var pair in Codec.J.Deserialize<Dictionary<string,string>>(r.ReadToEnd()))bios[lookup[pair.Key]]=pair.Value;
    }
    void UpdateContext(TankScene scene)
    {
        // Accepts at most 124 owned codes, all known; otherwise it throws before sceneNow changes.
        if(scene.owned==null || scene.owned.Length>124 || scene.owned.Any(k=>!lookup.ContainsKey(k)))throw new InvalidDataException();
        sceneNow=scene;
        // If the scene changes under an open manager with no save pending, editing locks and only
        // Back still works.
        if(Managing && tankRequest=="" && !SameAsOriginal()){confirmFull=false;conflict=true;status="鱼缸或职业已变化，请返回后重选";}
        if(quick!=null && !quick.IsDisposed)quick.UpdateContext(scene);
    }
    bool SameAsOriginal()
    {
        return original.role==sceneNow.role && original.theme==sceneNow.theme && original.ids.SequenceEqual(sceneNow.ids);
    }
    void BeginManager()
    {
        if(sceneNow==null || Managing)return;
        // The draft starts from the current residents and theme, with filter, page and tab reset.
        original=sceneNow;draft=guests.ToList();draftTheme=theme;filter=page=editTab=0;
        confirmFull=conflict=false;status="";
        // Clears the key so the opaque manager surface is not punched through.
        if(glass)TransparencyKey=Color.Empty;
        ResetView();
    }
    void ResetView()
    {
        // Clears hit maps and hover so stale targets from the previous layout cannot be hit before
        // the next paint.
        actions.Clear();swimmers.Clear();picks.Clear();hover=pressed=-1;hints.SetToolTip(this,"");Invalidate();
    }
    void ReturnTank()
    {
        draft=null;original=null;tankRequest="";
        TransparencyKey=glass?Key:Color.Empty;
        ResetView();
    }
    bool Dirty()
    {
        // Order matters: removing and re-adding a fish moves it to the end, which counts as a
        // change.
        return draftTheme!=original.theme || !draft.SequenceEqual(original.ids.Select(k=>lookup[k]));
    }
    void ApplyManager(bool full)
    {
        // Does nothing while locked or while a save is pending.
        if(conflict || tankRequest!="")return;
        // With no changes it closes without a request; full also opens the main window.
        if(!Dirty()){ReturnTank();if(full)back(false);return;}
        // A fresh key per save lets Reply ignore stale answers; confirmFull remembers whether the
        // main window opens on success.
        tankRequest=Guid.NewGuid().ToString("N");confirmFull=full;status="正在保存…";
        Commit(new{op="tank",key=tankRequest,ids=draft.Select(i=>codes[i]).ToArray(),theme=draftTheme,
            was=original.ids,water=original.theme,role=original.role});
        Invalidate();
    }
    internal void Reply(DockReply reply)
    {
        if(reply==null || string.IsNullOrEmpty(reply.key))return;
        if(tankRequest==reply.key)
        {
            tankRequest="";
            // On failure the draft stays open with the error shown, and conflict is recomputed
            // against the latest scene.
            if(!reply.ok){status=reply.error;confirmFull=false;conflict=!SameAsOriginal();ResetView();return;}
            bool full=confirmFull;ReturnTank();Say("鱼缸已更新");
            if(full)back(false);
            return;
        }
        if(quickRequest==reply.key)
        {
            quickRequest="";if(quick==null || quick.IsDisposed)return;quick.Receive(reply);
            // Only a successful reply adds the tank-side message; the card receives every matched
            // reply.
            if(reply.ok)Say("随手记已更新");
        }
    }
    int Group(int id)
    {
        var code=codes[id];
        // Codes with the H- prefix map to 3 and C- to 4, ALL- or GEN- map to 1, and all others to
        // 2, matching filter indices 1..4.
        if(code.StartsWith("H-"))return 3;if(code.StartsWith("C-"))return 4;
        return code.StartsWith("ALL-") || code.StartsWith("GEN-")?1:2;
    }
    List<int> Available()
    {
        // Original residents come first, then owned fish, without duplicates, so current residents
        // stay pickable; filter 0 shows every group.
        return original.ids.Concat(sceneNow.owned).Distinct().Select(k=>lookup[k]).Where(i=>filter==0 || Group(i)==filter).ToList();
    }
    void ToggleGuest(int i)
    {
        // Removes the fish if present, otherwise appends it, with a cap of 8.
        if(!draft.Remove(i))
        {
            if(draft.Count>=8){status="已住满，先移出一条鱼";Invalidate();return;}
            draft.Add(i);
        }
        ResetView();
    }
    internal void ManagerClick(int i)
    {
        // Ignores every click while a save is pending.
        if(!Managing || tankRequest!="")return;
        if(i==10)
        {
            // Back from the confirm prompt returns to editing; otherwise it discards the draft.
            if(confirmFull)
            {
                confirmFull=false;
                ResetView();
            }
            else ReturnTank();
            return;
        }
        if(conflict)return;
        status="";
        // When the confirm prompt is showing, Done saves and then opens the main window.
        if(i==11)ApplyManager(confirmFull);
        else if(i==12)
        {
            // An unchanged draft opens the main window at once; otherwise the confirm prompt
            // appears.
            if(!Dirty()){ReturnTank();back(false);}
            else{confirmFull=true;ResetView();}
        }
        else if(i==13){ReturnTank();back(false);}
        else
        {
            if(i==14 || i==15)editTab=i-14;
            if(i==16 && page>0)page--;
            // Twelve fish per page; with 25 fish, pages 0..2 exist and page 2 cannot advance.
            if(i==17 && (page+1)*12<Available().Count)page++;
            if(i>=20 && i<25){filter=i-20;page=0;}
            if(i>=30 && i<33)draftTheme=i-30;
            // ToggleGuest does its own reset, so this returns early.
            if(picks.ContainsKey(i)){ToggleGuest(picks[i]);return;}
            ResetView();
        }
    }
    void ButtonAt(Graphics g,int id,Rectangle r,string title,Color color,int fs=13,bool enabled=true)
    {
        // Disabled buttons are never registered, so they cannot be hovered or clicked.
        if(enabled)actions[id]=r;
        Block(g,r,enabled?(hover==id?Ink:Outline):Outline);
        Block(g,Rectangle.Inflate(r,-1,-1),enabled?(hover==id?Gold:color):Sand);
        TextAt(g,title,r,enabled?Ink:Slate,fs);
    }
    void FishAt(Graphics g,int id,Rectangle r)
    {
        g.DrawImage(sheet,r,new Rectangle(id%16*22,id/16*16,22,16),GraphicsUnit.Pixel);
    }
    void PaintManager(Graphics g)
    {
        Block(g,new Rectangle(2,2,432,242),Sand);
        bool busy=tankRequest!="";
        ButtonAt(g,10,new Rectangle(9,8,57,26),"‹ 返回",Paper,13,!busy);
        ButtonAt(g,14,new Rectangle(101,8,90,26),"我的住客",editTab==0?Mint:Paper,13,true);
        ButtonAt(g,15,new Rectangle(191,8,90,26),"鱼缸外观",editTab==1?Mint:Paper,13,true);
        TextAt(g,draft.Count+" / 8",new Rectangle(288,8,63,26),Green,14);
        ButtonAt(g,11,new Rectangle(357,8,70,26),busy?"保存中":"完成",Gold,14,!busy && !conflict);
        Block(g,new Rectangle(9,40,418,1),Outline);
        picks.Clear();
        if(confirmFull)
        {
            // Drops the header targets registered above, so only the prompt's three buttons
            // respond.
            actions.Clear();
            TextAt(g,"打开完整水族箱前，保存本次修改吗？",new Rectangle(8,68,420,38),Ink,17);
            TextAt(g,"只有打开完整页面时才会展开主窗口。",new Rectangle(10,109,416,22),Slate,13,false);
            ButtonAt(g,10,new Rectangle(40,155,86,32),"继续编辑",Paper,13,!busy);
            ButtonAt(g,13,new Rectangle(136,155,122,32),"放弃并打开",Paper,13,!busy);
            ButtonAt(g,11,new Rectangle(268,155,126,32),busy?"保存中":"保存并打开",Gold,13,!busy);
            return;
        }
        if(editTab==0)
        {
            for(int i=0;i<8;i++)
            {
                int x=11+i*52;Rectangle r=new Rectangle(x,46,49,34);
                Block(g,r,Outline);Block(g,Rectangle.Inflate(r,-1,-1),Paper);
                if(i<draft.Count)
                {
                    // A filled slot maps to its draft entry, and clicking it removes that fish.
                    int id=40+i;actions[id]=r;picks[id]=draft[i];
                    FishAt(g,draft[i],new Rectangle(x+4,48,41,30));
                    if(hover==id)Badge(g,new Rectangle(x+32,46,17,17),"×");
                }
                else TextAt(g,"+",r,Outline,16);
            }
            for(int f=0;f<5;f++)ButtonAt(g,20+f,new Rectangle(11+f*83,85,80,23),groups[f],filter==f?Mint:Paper,13,true);
            // Page count is the ceiling of count/12, at least 1, so 13 fish give 2. The page is
            // clamped when a filter shrinks the list.
            var list=Available();int pages=Math.Max(1,(list.Count+11)/12);page=Math.Min(page,pages-1);
            if(list.Count==0)TextAt(g,filter==0?"还没有住客，先去海边钓一条鱼吧。":"这一类还没有收集到鱼。",
                new Rectangle(8,136,420,37),Slate,14,false);
            for(int s=0;s<12 && page*12+s<list.Count;s++)
            {
                // Cells form a grid of six columns and two rows.
                int id=list[page*12+s],x=11+69*(s%6),y=113+46*(s/6);
                int target=50+s;Rectangle r=new Rectangle(x,y,66,43);actions[target]=r;picks[target]=id;
                bool selected=draft.Contains(id);
                Block(g,r,selected?Green:Outline);
                Block(g,Rectangle.Inflate(r,-1,-1),hover==target?Gold:(selected?Mint:Paper));
                FishAt(g,id,new Rectangle(x+14,y+1,37,26));
                TextAt(g,names[id],new Rectangle(x,y+24,66,19),Ink,names[id].Length>5?10:12,false);
                if(selected){Block(g,new Rectangle(x+51,y+1,14,14),Green);TextAt(g,"✓",new Rectangle(x+51,y,14,15),Paper,12);}
            }
            ButtonAt(g,16,new Rectangle(11,210,27,26),"‹",Paper,17,page>0);
            TextAt(g,(page+1)+" / "+pages,new Rectangle(39,209,53,27),Ink,12);
            ButtonAt(g,17,new Rectangle(93,210,27,26),"›",Paper,17,page+1<pages);
        }
        else
        {
            for(int i=0;i<3;i++)
            {
                Rectangle r=new Rectangle(11+i*140,57,133,113);actions[30+i]=r;
                Block(g,r,draftTheme==i?Green:Outline);
                Block(g,Rectangle.Inflate(r,-2,-2),hover==30+i?Gold:(draftTheme==i?Mint:Paper));
                g.DrawImage(bays[i],new Rectangle(r.X+4,r.Y+4,125,73));
                // The theme previews use the first resident as their sample fish.
                if(draft.Count>0)FishAt(g,draft[0],new Rectangle(r.X+42,r.Y+22,46,34));
                TextAt(g,(draftTheme==i?"✓  ":"")+waterNames[i],new Rectangle(r.X,r.Y+79,r.Width,29),Ink,14);
            }
            TextAt(g,"外观会同步到主鱼缸，透明模式下隐藏水色。",new Rectangle(7,176,420,25),Slate,13,false);
        }
        if(status!="")TextAt(g,status,new Rectangle(editTab==0?121:9,208,editTab==0?188:298,30),Color.Maroon,12);
        else if(editTab==0)TextAt(g,"点鱼加入或移出",new Rectangle(126,210,170,26),Slate,12,false);
        ButtonAt(g,12,new Rectangle(311,210,114,26),"完整水族箱 ↗",Paper,13,!busy && !conflict);
    }
    string ManagerHint(int id)
    {
        if(picks.ContainsKey(id))
        {int f=picks[id];return names[f]+" · "+(draft.Contains(f)?"点击移出":"点击入缸")+"\n"+bios[f];}
        if(id==10)return "取消本次修改";
        if(id==11)return "保存住客与外观";
        if(id==12)return "展开主窗口";
        return "";
    }
    internal void OpenQuick()
    {
        if(quick==null || quick.IsDisposed)
        {
            // Created on first use and again after the card is disposed.
            quick=new QuickCard(scale,Opacity==0);
            // Each submission gets a new key, so only the reply to the newest one reaches the
            // card.
            quick.Submit=(op,payload)=>{quickRequest=Guid.NewGuid().ToString("N");
                Commit(new{op,key=quickRequest,body=payload});};
            quick.UpdateContext(sceneNow);
        }
        quick.Present(this);
    }
}
