/*
 * Supplies the text of the Help & Guide page as a fixed list of titled sections, each one a pair
 * of strings: the title, then a plain-text body. The whole list is rebuilt every time Sections is
 * read. The only value not written into the source is the data folder path from Paths.Data, which
 * sits inside the last section. Bodies use \n for line breaks and \n\n between paragraphs.
 * Numbered steps such as "1.  " are typed into the text itself rather than produced by any list
 * formatting.
 */
using System.Collections.Generic;

namespace LORVOTIA
{
    // The Help & Guide page: one card per {title, body}, body in plain text.
    public static class HelpText
    {
        /// <summary>
        /// The declared type is IEnumerable&lt;string[]&gt;, but the value is an array of 13
        /// arrays, each exactly two strings long: index 0 is the card title and index 1 is its
        /// body. Callers should treat it as a sequence read in the order the entries are written.
        /// To add a section, add one more two-element array; keeping every entry to exactly title
        /// then body is the shape the class comment promises.
        /// </summary>
        public static IEnumerable<string[]> Sections
        {
            // The getter allocates fresh arrays on each read, so a caller that changes an entry
            // changes only its own copy. Paths.Data is also read again on each call, so if the
            // data folder path changes while the program runs, the next read shows the new path.
            // The cost is a handful of small allocations per read.
            get
            {
                // Much of this wording names menus, buttons and messages used elsewhere, and it
                // must change along with them. The AI Coach section lists the same providers as
                // Ai's table (the licensed relay, Groq, Google Gemini, OpenRouter, Ollama and
                // Claude) and repeats its Help > Licence and Settings > AI coach pointers. The
                // last section points to Help > ERROR LOG, as Crash's message does. Numbers in the
                // text, such as JOURNAL NOW's 7 days, linking within 20 minutes and 14 backups
                // kept, are written by hand, and nothing checks that they match the code that
                // applies them.
                return new[]
                {
                    new[]{"Getting started",
                        "1.  Go to Terminals - the journal EA is already installed into every MT4/MT5 terminal it found.\n" +
                        "2.  In each terminal, drag 'GALBENO Trade Journal' from Navigator > Expert Advisors onto any one chart. It never trades; it only sends your history here.\n" +
                        "3.  Your trades appear within seconds. Double-click any trade to journal it.\n\n" +
                        "Want to look around first? Settings > Your data > LOAD SAMPLE DATA fills the journal with 'Sample' accounts; REMOVE SAMPLE DATA takes them out again."},
                    new[]{"Terminals",
                        "Every MT4 and MT5 terminal on this PC is listed with its platform, whether it is running, the state of the journal EA and the accounts sending data.\n" +
                        "1.  The journal EA is installed into every terminal automatically (Journal EA = Installed). INSTALL EA IN ALL does it again by hand.\n" +
                        "2.  In the terminal, open Navigator (Ctrl+N) > Expert Advisors > GALBENO Technical Solutions. Right-click > Refresh if you do not see it.\n" +
                        "3.  Drag 'GALBENO Trade Journal' onto ANY one chart and press OK. It is read-only: it never opens, closes or changes trades.\n" +
                        "4.  Your full history appears within seconds. Keep the EA on that chart so new trades, screenshots and open positions keep flowing.\n\n" +
                        "RESCAN looks for terminals again, START TERMINAL starts the selected one, OPEN DATA FOLDER shows its data folder, and ADD FOLDER… adds a folder with portable installs. " +
                        "A terminal that has never been started has no data folder yet, so start it once first. Double-click an account below the list to set a nickname and prop-firm limits."},
                    new[]{"Account and period",
                        "The Dashboard, Trades, Calendar, Analytics, Portfolio and AI Coach pages show the account and period picked at the top right: one account or All accounts, and Today, This week, This month, " +
                        "Last 30 days, Last 90 days, This year, All time or a Custom… range. Open trades are always included. Hidden accounts are left out of All accounts.\n" +
                        "+ NEW TRADE types in a trade by hand, or plans one before you take it. Planned trades link to the real trade from your terminal automatically."},
                    new[]{"Dashboard",
                        "Your trading at a glance: net P/L, win rate, profit factor, expectancy, max drawdown, Sharpe ratio, trades and average win / loss - hover a tile to see what it means. " +
                        "Below them are the equity curve of closed P/L, the daily P/L of the last 30 trading days, today's trades against your cap and daily loss limit, the coach's top findings, " +
                        "recent trades and open positions. Double-click a trade to open it."},
                    new[]{"Trades",
                        "Every trade from your terminals plus the ones you add. Search notes, symbols and tags, or filter by symbol, side, result, journal state and source. Click a column heading to sort.\n" +
                        "Double-click a trade (or press Enter) to journal it. JOURNAL NOW steps through every trade from the last 7 days that has no notes yet; the number on Trades in the menu counts them. " +
                        "EXPORT CSV saves the trades in the list.\n" +
                        "Right-click a trade to edit or delete a manual trade, link it to a terminal trade (one opened within 20 minutes, same symbol and direction) or unlink a plan."},
                    new[]{"Journaling a trade",
                        "The left side shows the facts: times, prices, stop, P/L, risk, R multiple, worst and best move (MAE / MFE) and exit efficiency. " +
                        "Fill in the planned entry, stop, target and risk to compare planned vs actual.\n" +
                        "On the right: setup, trade quality, confidence, whether you followed your plan, how you felt before entry and after exit, mistakes, tags, notes and the lesson for next time. " +
                        "The lists come from Settings > Your lists.\n" +
                        "Screenshots: paste with Ctrl+V, add a file or snap your screen. Pictures the EA takes are attached by themselves.\n" +
                        "SAVE (Ctrl+S) keeps your notes, SAVE & NEXT moves on to the next trade, PREVIOUS and NEXT step through the list."},
                    new[]{"Calendar and Diary",
                        "Calendar: green and red days. Click a day for its trades and diary; OPEN DIARY writes that day's entry and JOURNAL THESE steps through its trades.\n" +
                        "Diary: plan the day before, review it after. Rate your mood, energy and focus, note your sleep, tick the rules you kept, and write your pre-market plan, post-session review, " +
                        "lessons and wins. Your mood and sleep feed the coach. SAVE DIARY saves the day; changes are also saved when you move to another day or page."},
                    new[]{"Analytics",
                        "Where you make money, where you lose it, and why. Overview: equity curve, drawdown, R-multiples, monthly P/L and the spread of results. Instruments: P/L and share of trades per symbol. " +
                        "Time: weekday, session, hour opened and time held. Setups & psychology: results by setup, plan, emotion, mistake, tag, rating and diary mood. " +
                        "Behaviour: what happens after wins and losses, long vs short, time held and MAE vs result, exits and risk. All statistics: every figure in two tables."},
                    new[]{"Portfolio and prop-firm limits",
                        "All accounts side by side, with prop-firm limits. Each tile shows the period's net, win rate, profit factor and drawdown, and bars for the daily loss limit, max loss, " +
                        "profit target, trading days and best-day consistency. Click a tile to set its limits; the presets are starting points only - check your firm's rules and adjust the numbers."},
                    new[]{"AI Coach",
                        "Personal findings from your own trades, worked out on this PC - no AI needed for them.\n" +
                        "Ask your coach anything with a quick question or your own. It sees the trades in the current view - numbers, setups, mistakes, emotions and your diary. " +
                        "Pick an AI and add its key in Settings > AI coach: Groq, Google Gemini and OpenRouter give you a free key in a minute, Ollama is free, needs no key and runs on this PC, " +
                        "and Claude (Anthropic) is billed to your own account. Where offered, the GALBENO AI Coach comes with a valid licence on this PC: Help > Licence."},
                    new[]{"Goals & Rules",
                        "Your rules, one per line, show as a checklist in the Diary every day. Limits and targets: max trades per day, daily loss limit, default risk per trade " +
                        "(used to work out R for trades without a stop loss) and weekly and monthly profit targets. The bars show your progress, and the journal checks every day against your rules and limits."},
                    new[]{"Settings",
                        "Accounts: edit the nickname, starting balance and prop-firm limits, hide an account, or forget one (your notes stay). General: show times in your PC's local time or broker server time, " +
                        "remind you to journal each trade when it closes, link planned trades automatically, minimise to the system tray and start with Windows. " +
                        "AI coach: provider, key and model. Your lists: setups, tags, emotions and mistakes, one per line."},
                    new[]{"Your data",
                        "Everything is stored on this PC in " + Paths.Data + ". A backup is made automatically once a day (last 14 kept); BACK UP NOW makes one at once. " +
                        "RESTORE BACKUP… backs up your current journal first, then replaces it and restarts.\n" +
                        "IMPORT CSV… reads a broker's trade export (it needs Symbol, Profit and Open time columns) into an account name you choose; imported trades are added as manual trades and duplicates are skipped. " +
                        "EXPORT ALL TRADES saves every trade as CSV. PRINTABLE REPORT opens a report of the current view in your browser - print it or save it as PDF.\n" +
                        "Something not working? Help > ERROR LOG opens the list of errors the journal has logged."},
                };
            }
        }
    }
}
