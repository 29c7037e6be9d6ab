/*
 * Holds the main window's shared state and builds the window. The constructor loads the store,
 * wraps it in a DataHub, loads the hub's cache and the EA payload, then builds the shell, each
 * page and the tray before recomputing and showing the dashboard. The public fields carry the
 * loaded model and the current selection to other forms. The private fields hold each page's
 * controls, grouped by page, plus signature strings and flags. RefreshAiChoice and SwitchAiClicked
 * link the AI Coach page to the provider chosen in Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace LORVOTIA
{
    // ===================== App state and start =====================
    public partial class MainForm : Form
    {
        // model and the current selection, read by TradeForm, the dialogs, the report and the nested cards
        public Store S;
        public DataHub H;
        public List<Trade> Sel = new List<Trade>(), SelClosed = new List<Trade>();
        public Stats St;
        public List<Insight> Ins = new List<Insight>();
        public ToolTip tips = new ToolTip();
        internal DateTime diaryDate = DateTime.Today;

        string acctSig, page = "", selSig = "", balloonKey = "", anaSig = "", dashSig = "", folioSig = "", coachSig = "", tradesSig = "";
        readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        bool fillingAcct, firstBuild = true, loadingDiary, diaryDirty, loadingSettings, sortDesc = true, restoring;
        /// <summary>
        /// The custom range starts as today minus 29 days through today, which is 30 calendar days
        /// counting both ends.
        /// </summary>
        DateTime customFrom = DateTime.Today.AddDays(-29), customTo = DateTime.Today;
        int tickCount, sortCol;
        readonly HashSet<string> seenKeys = new HashSet<string>(), knownTerms = new HashSet<string>();

        // shell and tray
        Panel side, header, filterBar, content;
        Label title, subtitle, toast;
        ComboBox fPeriod, fAcct;
        readonly List<IconNav> nav = new List<IconNav>();
        NotifyIcon tray;

        // terminals
        List<TerminalInfo> terms = new List<TerminalInfo>();
        byte[] ex5, ex4;
        DataGridView termGrid, acctGrid;

        // analytics
        Tabs aTabs;
        Panel aBody;
        readonly List<Tuple<Control, double>> blocks = new List<Tuple<Control, double>>();

        // dashboard
        Panel dashBody, dCoachList;
        KpiTile[] kpi;
        LineChart dEquity;
        BarChart dDaily;
        QuoteCard dQuote;
        TodayCard dToday;
        CardPanel dCoach, dRecent, dOpen;
        DataGridView dRecentGrid, dOpenGrid;

        // calendar
        CalendarView cal;
        Label cDayTitle, cDayPl, cDiary;
        DataGridView cDayGrid;

        // diary
        ListBox dList;
        Label dDate, dDayStats, dCoachTip;
        Rating dMood, dEnergy, dFocus;
        NumericUpDown dSleep;
        CheckedListBox dRules;
        TextBox dPlan, dReview, dLessons, dWins;

        // portfolio
        Panel pBody;
        FlowLayoutPanel pTiles;
        Donut pByAcct, pExposure;
        DataGridView pCorr;

        // coach
        AiCoachBanner cBanner;
        TextBox cAsk, cAnswer;
        BButton cAskBtn;
        Label cUsing;
        LinkLabel cSwitch;
        CoachHead cHead;
        Panel cList;

        // goals
        TextBox gRules;
        NumericUpDown gMaxTrades, gDayLoss, gRisk, gWeek, gMonth;
        GoalBars gBars;

        // settings
        DataGridView sAccts;
        ComboBox sTime, sProv;
        CheckBox sPrompt, sAutoLink, sTray, sStartup;
        Label sKeyLbl, sProvNote;
        TextBox sKey, sModel, sSetups, sTags, sEmos, sMistakes;
        BButton sGetKey;

        // trades
        TextBox tSearch;
        ComboBox tSym, tSide, tResult, tJournal, tSource;
        List<Trade> tRows = new List<Trade>();
        Label tSummary;
        DataGridView tGrid;

        public MainForm()
        {
            Text = "GALBENO Trade Journal";
            ClientSize = new Size(1440, 900); MinimumSize = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Body;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            DoubleBuffer(this);

            // The hub is built on the loaded store, so Store.Load must come first, and the hub's
            // cache is loaded before any page is built or Recompute runs.
            S = Store.Load();
            H = new DataHub(S);
            H.LoadCache();
            ex5 = Payload.Ex5; ex4 = Payload.Ex4;
            LoadExtraFolders();

            BuildShell();
            BuildDashboard(); BuildTrades(); BuildCalendar(); BuildDiary(); BuildAnalytics(); BuildPortfolio();
            BuildCoach(); BuildGoals(); BuildTerminals(); BuildSettings(); BuildHelp();
            BuildTray();

            // The one-second timer starts only when the window is first shown, so no tick runs
            // during construction, and it is disposed together with the form.
            var timer = new Timer { Interval = 1000 };
            timer.Tick += TimerTick;
            Shown += StartUp;
            Shown += (s, e) => timer.Start();
            Resize += HideToTray;
            FormClosing += ShutDown;
            Disposed += (s, e) => timer.Dispose();
            Recompute(true);
            Show("dash");
        }

        /// <summary>Switches on the protected DoubleBuffered flag of any control.</summary>
        public static void DoubleBuffer(Control c)
        {
            // Reflection reaches DoubleBuffered, which is protected on Control. Setting it through
            // Control's own PropertyInfo works on any control instance without subclassing it.
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, true, null);
        }

        /// <summary>Shows on the AI Coach page which AI and model answer, and whether it is ready.</summary>
        void RefreshAiChoice()
        {
            AiProvider p = Ai.Current(S.Settings);
            // The relay is ready only when Licence.Valid is true; the first read after each start
            // asks the licence server with a 15-second timeout, so this call can wait on the
            // network. Other providers are ready when they need no key, as with Ollama, or have a
            // non-blank saved key: Groq with no saved key is not ready, and the link then reads
            // ADD A KEY OR SWITCH AI ›.
            bool ready = p.IsRelay ? Licence.Valid : !p.NeedsKey || Ai.Key(S.Settings, p) != "";
            // Only the relay sets NoModel. Other providers show the saved model or, when that is
            // blank, their default, so Gemini with no saved model shows gemini-2.5-flash.
            string model = p.NoModel ? "automatic model" : Ai.Model(S.Settings, p);
            cUsing.Text = "Answers come from " + p.Short + " · " + model;
            cSwitch.Text = ready ? "SWITCH AI ›" : "ADD A KEY OR SWITCH AI ›";
            cBanner.Status = ready ? p.Short.ToUpperInvariant() + " READY" : "SET UP NEEDED";
            cBanner.Sub = ready ? "Ask about the trades in the current view." : (p.IsRelay ? "Needs a valid licence: Help > Licence." : "Add your " + p.Short + " key in Settings > AI coach.");
            cBanner.Online = ready;
            cBanner.Invalidate();
        }

        /// <summary>Takes the user to the AI card in Settings.</summary>
        void SwitchAiClicked()
        {
            // The settings page is shown before scrolling and focusing, so both act on the visible
            // page; ScrollControlIntoView then brings the provider combo into view within that
            // page's panel.
            Show("settings");
            pages["settings"].ScrollControlIntoView(sProv);
            sProv.Focus();
        }
    }
}
