using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services
{
    /// <summary>
    /// Which of the simulator apps, GSPro and the Jallelia Manager, a restart closes and which it starts.
    /// </summary>
    /// <remarks>The tokens are the lower-case app keys, <c>gspro</c> and <c>jallelia</c>.</remarks>
    public sealed record AppRestartPlan(IReadOnlyList<string> Closes, IReadOnlyList<string> Starts)
    {
        /// <summary>Is there nothing to close and nothing to start.</summary>
        public bool IsEmpty => Closes.Count == 0 && Starts.Count == 0;

        /// <summary>Does the plan close <paramref name="app"/>.</summary>
        public bool WillClose(string app) => Closes.Contains(app);

        /// <summary>Does the plan start <paramref name="app"/>.</summary>
        public bool WillStart(string app) => Starts.Contains(app);

        /// <summary>Does the plan do anything to <paramref name="app"/>.</summary>
        public bool Covers(string app) => WillClose(app) || WillStart(app);
    }

    /// <summary>
    /// A restart plan as offered, with what it means in words.
    /// </summary>
    public sealed record AppRestartOffer(AppRestartPlan Plan, bool JalleliaShowsView, bool RoundLive)
    {
        /// <summary>What the plan means, said in plain words, for the dialogue's body.</summary>
        public string Says => AppRestartRules.Says(Plan, JalleliaShowsView, RoundLive);
    }

    /// <summary>
    /// The decisions about the two apps.
    /// </summary>
    public static class AppRestartRules
    {
        /// <summary>The reason a staff restart is asked under.</summary>
        public const string StaffReason = "staff_restart";

        /// <summary>The reason a guest restart is asked under.</summary>
        public const string GuestReason = "guest_restart";

        /// <summary>The guest menu's item.</summary>
        public const string GuestMenuItem = "Restart Apps";

        /// <summary>The guest menu's icon.</summary>
        public const string GuestMenuGlyph = "\U0001F504";

        /// <summary>The guest dialogue's words.</summary>
        public const string GuestTitle = "Restart the apps?";
        public const string GuestPrimary = "Restart";
        public const string GuestCancel = "Keep playing";
        public const string GuestRestarting = "Restarting…";

        /// <summary>The plan said when there is nothing to do.</summary>
        public const string NothingToRestart =
            "Nothing is running, and nothing is wanted running right now.";

        /// <summary>Said when a close would end a round being played.</summary>
        public const string EndsARound = "The round being played ends.";

        /// <summary>Is the reason one of the two restarts.</summary>
        public static bool IsRestart(string reason) =>
            reason == StaffReason || reason == GuestReason;

        /// <summary>The app token a scope names.</summary>
        public static string ScopeToken(AppRestartScope scope) => scope switch
        {
            AppRestartScope.Gspro => "gspro",
            AppRestartScope.Jallelia => "jallelia",
            _ => "all",
        };

        private static bool InScope(AppRestartScope scope, string app) =>
            scope == AppRestartScope.All || ScopeToken(scope) == app;

        /// <summary>
        /// What the plan closes and starts. GSPro is closed first and started last. An app that is
        /// not managed or not in scope does nothing; a running app is closed, and it is started
        /// again where it is wanted, or, with no wish known, where it was running.
        /// </summary>
        public static AppRestartPlan Plan(AppRestartScope scope, AppRestartFacts gspro, AppRestartFacts jallelia)
        {
            var closeTo = new List<string>();
            var startTo = new List<string>();
            var startLast = new List<string>();
            Add("gspro", gspro, closeTo, startLast);
            Add("jallelia", jallelia, closeTo, startTo);
            startTo.AddRange(startLast);
            return new AppRestartPlan(closeTo, startTo);

            void Add(string app, AppRestartFacts f, List<string> closes, List<string> starts)
            {
                if (!InScope(scope, app) || !f.Managed)
                    return;
                if (f.Running)
                    closes.Add(app);
                if (f.Want ?? f.Running)
                    starts.Add(app);
            }
        }

        /// <summary>Does a managed app end closed and up.</summary>
        public static bool Restarts(AppRestartFacts f) =>
            f.Managed && (f.Running || f.Want == true);

        /// <summary>Does the guest's shortcut menu show the restart at all: this app runs one of
        /// the two.</summary>
        public static bool GuestMenuShows(bool gsproRunByWelmeTor, bool jalleliaRunByWelmeTor) =>
            gsproRunByWelmeTor || jalleliaRunByWelmeTor;

        /// <summary>Does the guest menu offer the restart: the bay is held, the stand is not told
        /// to stand down for the bay, no round is being played, and there is something to
        /// restart.</summary>
        public static bool GuestMenuOffers(bool bayHeld, bool standDownCoversAnApp, AppRestartFacts gspro, AppRestartFacts jallelia) =>
            bayHeld && !standDownCoversAnApp && !gspro.Busy && !jallelia.Busy &&
            !Plan(AppRestartScope.All, gspro, jallelia).IsEmpty;

        /// <summary>Why the restart is not on the guest's menu, or <c>null</c> where it is on
        /// it.</summary>
        public static string GuestMenuWhyNot(bool bayHeld, bool standDownCoversAnApp,
            AppRestartFacts gspro, AppRestartFacts jallelia)
        {
            if (GuestMenuOffers(bayHeld, standDownCoversAnApp, gspro, jallelia))
                return null;
            return "Not available right now. Ask a staff member.";
        }

        /// <summary>
        /// What the plan means, said in plain words: what stops and comes up, whether the Jallelia
        /// manager's VIEW window comes along, and that closing GSPro ends a round in play.
        /// </summary>
        public static string Says(AppRestartPlan plan, bool jalleliaShowsView, bool roundLive)
        {
            if (plan.IsEmpty)
                return NothingToRestart;

            var sentences = new List<string>();
            if (plan.Covers("gspro"))
                sentences.Add(Sentence("GSPro", false, plan.WillClose("gspro"), plan.WillStart("gspro")));
            if (plan.Covers("jallelia"))
                sentences.Add(Sentence(jalleliaShowsView ? "The Jallelia launcher and VIEW" : "The Jallelia launcher",
                    jalleliaShowsView, plan.WillClose("jallelia"), plan.WillStart("jallelia")));
            if (roundLive && plan.WillClose("gspro"))
                sentences.Add(EndsARound);
            return string.Join(" ", sentences);
        }

        private static string Sentence(string subject, bool plural, bool closes, bool starts)
        {
            string V(string verb) => plural ? verb : verb + "s";
            if (closes && starts)
                return $"{subject} {V("close")} and {V("start")} again.";
            if (!closes)
                return $"{subject} {V("start")}.";
            return $"{subject} {V("close")} and {V("stay")} closed: the bay is not running {(plural ? "them" : "it")} right now.";
        }

        /// <summary>
        /// The staff dialogue's title for one app.
        /// </summary>
        public static string StaffTitle(string app) => app == "gspro" ? "Restart GSPro" : "Restart Jallelia";

        /// <summary>What the menu calls a scope.</summary>
        public static string ScopeLabel(AppRestartScope scope) => scope switch
        {
            AppRestartScope.Gspro => "GSPro",
            AppRestartScope.Jallelia => "Jallelia",
            _ => "GSPro and Jallelia",
        };

        /// <summary>The menu's entries, in the order the menu lists them.</summary>
        public static IReadOnlyList<AppRestartScope> Scopes { get; } =
            [AppRestartScope.Gspro, AppRestartScope.Jallelia, AppRestartScope.All];

        /// <summary>Does the confirmation ask which apps, because the plan changes both.</summary>
        public static bool Asks(AppRestartPlan everything) =>
            everything.Covers("gspro") && everything.Covers("jallelia");
    }
}
