/*
 * Gathers per-login account info, closed trades, balance operations, open positions and equity
 * series from text files in Paths.Common, and mirrors trades and accounts into Paths.Cache.
 * LoadCache seeds state from the cache. Poll rereads only files whose write time changed, merges
 * them and calls Build when something relevant arrived. Build flattens terminal trades, open
 * positions and the store's manual trades into All, newest first. Display-time conversion, balance
 * reconstruction and manual-to-terminal linking all read All and the per-login Offsets.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace LORVOTIA
{
public class DataHub
{
 /// <summary>
 /// Version rises by one on every Build.
 /// </summary>
 public Store S; public int Version; public DataHub(Store s){ S=s; }

 // data from terminals
 public readonly Dictionary<string,AcctInfo> Accts=new Dictionary<string,AcctInfo>();
 public readonly Dictionary<string,List<OpenPos>> Open=new Dictionary<string,List<OpenPos>>();
 public readonly Dictionary<string,Dictionary<string,Trade>> TermTrades=new Dictionary<string,Dictionary<string,Trade>>();
 public readonly Dictionary<string,Dictionary<string,BalanceOp>> Ops=new Dictionary<string,Dictionary<string,BalanceOp>>();
 public readonly Dictionary<string,List<Tuple<DateTime,double,double>>> Equity=new Dictionary<string,List<Tuple<DateTime,double,double>>>();
 public readonly Dictionary<string,string> Platform=new Dictionary<string,string>();
 /// <summary>
 /// Per-login value passed to the parsers and to time conversion; it is replaced by each account
 /// file and by the offset that ParseTrades returns.
 /// </summary>
 public readonly Dictionary<string,long> Offsets=new Dictionary<string,long>();
 public List<Trade> All=new List<Trade>();

 // change detection
 readonly Dictionary<string,DateTime> stamps=new Dictionary<string,DateTime>();
 /// <summary>
 /// A missing file counts as changed only if it was tracked before (its stamp is dropped), so a
 /// file that reappears is read again. An I/O error returns false, leaving the stamp untouched so
 /// the next poll retries.
 /// </summary>
 bool Changed(string path){ DateTime tm; try{ if(!File.Exists(path)){ return stamps.Remove(path); } tm=File.GetLastWriteTimeUtc(path); }catch{ return false; } DateTime old; if(stamps.TryGetValue(path,out old)&&old==tm) return false; stamps[path]=tm; return true; }

 public void LoadCache()
 {
  if(!Directory.Exists(Paths.Cache)) return;
  // The 7-character "trades_" prefix is cut from the name, so "trades_12345.txt" gives login
  // "12345"; persist is false, so the cache is not rewritten while it is being read.
  foreach(var f in Directory.GetFiles(Paths.Cache,"trades_*.txt")){ string login=Path.GetFileNameWithoutExtension(f).Substring(7); MergeTradesText(login,Util.ReadShared(f),false); }
  // Cached accounts never replace ones already loaded, and their Heartbeat is set to 0, one of the
  // conditions under which Poll clears that login's open positions.
  foreach(var f in Directory.GetFiles(Paths.Cache,"acct_*.txt")){ var ai=AcctInfo.Parse(Util.ReadShared(f)); if(ai!=null && !Accts.ContainsKey(ai.Login)){ ai.Heartbeat=0; Accts[ai.Login]=ai; } }
 }

 bool MergeTradesText(string login,string text,bool persist)
 {
  if(string.IsNullOrEmpty(text)) return false;
  Dictionary<string,Trade> map; if(!TermTrades.TryGetValue(login,out map)){ map=new Dictionary<string,Trade>(); TermTrades[login]=map; }
  Dictionary<string,BalanceOp> ops; if(!Ops.TryGetValue(login,out ops)){ ops=new Dictionary<string,BalanceOp>(); Ops[login]=ops; }
  // An unknown login parses with offset 0.
  long off; Offsets.TryGetValue(login,out off);
  var fresh=new Dictionary<string,Trade>();
  var fops=new Dictionary<string,BalanceOp>();
  long newOff; string plat;
  EaFiles.ParseTrades(text,login,off,fresh,fops,out newOff,out plat);
  Offsets[login]=newOff;
  // An empty platform from the parser keeps the previously known one.
  if(plat!="") Platform[login]=plat;
  bool changed=false;
  foreach(var kv in fresh)
  {
   // A fresh MAE below zero does not overwrite a stored non-negative one; for example, stored MAE
   // 12.5 and fresh -1 keeps 12.5, and MFE is carried along with it.
   Trade old; if(map.TryGetValue(kv.Key,out old)) { if(kv.Value.MAE<0 && old.MAE>=0){ kv.Value.MAE=old.MAE; kv.Value.MFE=old.MFE; } }
   // Only differences in Net, MAE, SL or CloseUtc mark a change; other fields are still stored but
   // do not trigger a rebuild.
   if(old==null || old.Net!=kv.Value.Net || old.MAE!=kv.Value.MAE || old.SL!=kv.Value.SL || old.CloseUtc!=kv.Value.CloseUtc) changed=true;
   map[kv.Key]=kv.Value;
  }
  // Balance operations count as a change only when their key is new.
  foreach(var kv in fops){ if(!ops.ContainsKey(kv.Key)) changed=true; ops[kv.Key]=kv.Value; }
  if(persist && changed)
  {
   // The whole merged map is written, including trades missing from this text. A failed write is
   // ignored and the change flag is still returned.
   try{ Util.WriteAtomic(Path.Combine(Paths.Cache,"trades_"+login+".txt"),EaFiles.Serialize(login,plat==""?Plat(login):plat,newOff,map.Values,ops.Values)); }catch{}
  }
  return changed;
 }

 public string Plat(string login){ string p; return Platform.TryGetValue(login,out p)?p:""; }

 public bool Poll()
 {
  bool any=false;
  if(Directory.Exists(Paths.Common))
  {
   foreach(var f in Directory.GetFiles(Paths.Common,"acct_*.txt"))
   {
    if(!Changed(f)) continue;
    // The account is stored under the login read from the file contents; the 5-character "acct_"
    // prefix is cut from the file name only to reach the entry that gets a zero Heartbeat when
    // parsing fails.
    var ai=AcctInfo.Parse(Util.ReadShared(f)); var lo=Path.GetFileNameWithoutExtension(f).Substring(5);
    if(ai==null){ AcctInfo a; if(Accts.TryGetValue(lo,out a)) a.Heartbeat=0; continue; }
    bool first=!Accts.ContainsKey(ai.Login);
    Accts[ai.Login]=ai; Offsets[ai.Login]=ai.Offset; Platform[ai.Login]=ai.Platform;
    try{ Util.WriteAtomic(Path.Combine(Paths.Cache,"acct_"+ai.Login+".txt"),ai.ToLine()); }catch{}
    // Only a newly seen login forces a rebuild; updates to a known account replace its entry
    // without one.
    if(first) any=true;
   }
   foreach(var f in Directory.GetFiles(Paths.Common,"trades_*.txt"))
   {
    if(!Changed(f)) continue;
    var login=Path.GetFileNameWithoutExtension(f).Substring(7);
    if(MergeTradesText(login,Util.ReadShared(f),true)) any=true;
   }
   foreach(var f in Directory.GetFiles(Paths.Common,"open_*.txt"))
   {
    if(!Changed(f)) continue;
    var login=Path.GetFileNameWithoutExtension(f).Substring(5);
    long off; Offsets.TryGetValue(login,out off);
    // Each changed open file replaces that login's whole position list and always triggers a
    // rebuild.
    Open[login]=EaFiles.ParseOpen(Util.ReadShared(f),login,off);
    any=true;
   }
   foreach(var f in Directory.GetFiles(Paths.Common,"eq_*.csv"))
   {
    if(!Changed(f)) continue;
    var login=Path.GetFileNameWithoutExtension(f).Substring(3);
    long off; Offsets.TryGetValue(login,out off);
    // Equity updates do not set any, so they alone never cause a Build.
    Equity[login]=EaFiles.ParseEquity(Util.ReadShared(f),off);
   }
  }
  foreach(var kv in Accts)
   if(!kv.Value.Online && Open.ContainsKey(kv.Key) && Open[kv.Key].Count>0 && kv.Value.Heartbeat==0){ Open[kv.Key]=new List<OpenPos>(); any=true; }
  // Also builds when All is still empty but terminal or manual trades exist, so the list is filled
  // even if no file changed.
  if(any || (All.Count==0 && (TermTrades.Count>0 || S.Manual.Count>0))){ Build(); return true; }
  return false;
 }

 // screenshot files for a trade written by the EA
 public IEnumerable<string> AutoShots(Trade t)
 {
  if(t.Manual!=null) yield break;
  AcctInfo a=null; if(!Accts.TryGetValue(t.Login,out a) || string.IsNullOrEmpty(a.DataPath)) yield break;
  // MT4 accounts use the MQL4 folder and every other platform uses MQL5; login 123 with id 456
  // looks for "123_456_open.png", then "123_456_close.png".
  string dir=Path.Combine(Path.Combine(Path.Combine(Path.Combine(a.DataPath,a.Platform=="MT4"?"MQL4":"MQL5"),"Files"),"BHJournal"),"shots");
  foreach(string suf in new[]{"open","close"})
  {
   string f=Path.Combine(dir,t.Login+"_"+t.Id+"_"+suf+".png");
   if(File.Exists(f)){ yield return f; }
  }
 }

 public void Build()
 {
  // EA trades
  var term=new List<Trade>();
  foreach(var kv in TermTrades) term.AddRange(kv.Value.Values);
  // Links are reset because the manual pass below reattaches them on every build.
  foreach(var t in term) t.LinkedPlan=null;
  // open positions become trades too
  foreach(var kv in Open)
   foreach(var p in kv.Value)
   {
    // The open position's current price goes into ClosePrice and its floating PL into Profit.
    var t=new Trade{ Key="T:"+p.Login+":"+p.Id, Id=p.Id, Login=p.Login, Source=Plat(p.Login), Symbol=p.Symbol, Side=p.Side, Lots=p.Lots,
     OpenUtc=p.OpenUtc, OpenPrice=p.OpenPrice, ClosePrice=p.Price, SL=p.SL, TP=p.TP, Profit=p.PL,
     Magic=p.Magic, Comment=p.Comment, IsOpen=true };
    // A closed trade with the same key wins over the open position.
    if(!term.Any(x=>x.Key==t.Key)) term.Add(t);
   }

  // manual trades, possibly linked
  var lkMap=new Dictionary<string,Trade>();
  foreach(var t in term) lkMap[t.Key]=t;
  foreach(var m in S.Manual)
  {
   var mt=m.ToTrade();
   Trade host;
   // A linked manual trade hangs off its host as LinkedPlan instead of being listed. If the host
   // is not present, it is listed on its own.
   if(m.LinkedKey!="" && lkMap.TryGetValue(m.LinkedKey,out host)) host.LinkedPlan=mt;
   else { term.Add(mt); lkMap[mt.Key]=mt; }
  }
  foreach(var t in term) t.J=S.Entry(t.Key);

  // Sorted by SortTime descending, so the newest trade comes first.
  term.Sort((a,b)=>b.SortTime.CompareTo(a.SortTime));
  All=term;
  Version++;
 }

 public string Label(string login)
 {
  // Order is nickname, then broker plus "#login" (for example "Broker #12345"), then the bare
  // login.
  AccountMeta m; if(S.Accounts.TryGetValue(login,out m) && m.Nickname!="") return m.Nickname;
  AcctInfo a; if(Accts.TryGetValue(login,out a)) return a.Broker+" #"+login;
  return login;
 }

 // display time
 public DateTime Disp(DateTime utc,string login)
 {
  // MinValue passes through unchanged, so an unset time stays recognisable.
  if(utc==DateTime.MinValue) return utc;
  if(S.Settings.LocalTime) return utc.ToLocalTime();
  long off; Offsets.TryGetValue(login??"",out off);
  // An offset of 0 counts as unknown and 7200 is used in its place; ServerTime.OffsetAt returns
  // the seconds added to UTC.
  long sec=ServerTime.OffsetAt(utc,off==0?7200:off);
  return utc.AddSeconds(sec);
 }
 public DateTime Disp(Trade t){ return Disp(t.Closed?t.CloseUtc:t.OpenUtc,t.Login); }
 public DateTime DispOpen(Trade t){ return Disp(t.OpenUtc,t.Login); }
 public DateTime FromDisp(DateTime shown,string login)
 {
  if(S.Settings.LocalTime) return DateTime.SpecifyKind(shown,DateTimeKind.Local).ToUniversalTime();
  long off; Offsets.TryGetValue(login??"",out off);
  // Subtracting the base offset gives an approximate UTC moment. OffsetAt is evaluated there, and
  // its result is subtracted from the shown time.
  var tmp=shown.AddSeconds(-(off==0?7200:off));
  long sec=ServerTime.OffsetAt(tmp,off==0?7200:off);
  return DateTime.SpecifyKind(shown.AddSeconds(-sec),DateTimeKind.Utc);
 }

 public string Currency(string login)
 {
  AcctInfo a; return Accts.TryGetValue(login,out a)?a.Currency:"";
 }
 public bool Hidden(string login){ AccountMeta m; return S.Accounts.TryGetValue(login,out m) && m.Hidden; }
 public List<string> Logins()
 {
  var set=new HashSet<string>();
  foreach(var k in Accts.Keys) set.Add(k);
  foreach(var k in TermTrades.Keys) set.Add(k);
  // A manual trade adds its account only while it is unlinked.
  foreach(var m in S.Manual) if(m.LinkedKey=="") set.Add(m.Account);
  return set.OrderBy(x=>Label(x)).ToList();
 }

 public List<BalanceOp> OpsFor(IEnumerable<string> logins)
 {
  var list=new List<BalanceOp>();
  foreach(var lo in logins)
  {
   Dictionary<string,BalanceOp> o; if(Ops.TryGetValue(lo,out o)) list.AddRange(o.Values.Where(x=>!x.IsCost));
  }
  return list;
 }

 // running balance at a moment
 public double BalanceAt(string login,DateTime utc)
 {
  AccountMeta m; S.Accounts.TryGetValue(login,out m);
  // pnl sums closed nets before utc; eqAll sums every closed net for the login.
  double pnl=0,eqAll=0,dep=0; bool any=false;
  foreach(var t in All)
  {
   if(t.Login!=login || !t.Closed) continue;
   eqAll+=t.Net;
   if(t.CloseUtc<utc) pnl+=t.Net;
  }
  Dictionary<string,BalanceOp> o; bool has=Ops.TryGetValue(login,out o);
  if(has) any=o.Values.Any(x=>!x.IsCost && x.Amount>0);
  double cost=any?o.Values.Where(x=>x.IsCost && x.Utc<utc).Sum(x=>x.Amount):0;
  if(m!=null && m.StartBalance>0)
  {
   // only deposits after the first trade's open are added to the start balance
   double topUps=0;
   if(any)
   {
    // With no closed trades, first is MaxValue, so no top-ups qualify.
    var first=All.Where(t=>t.Login==login && t.Closed).Select(t=>t.OpenUtc).DefaultIfEmpty(DateTime.MaxValue).Min();
    topUps=o.Values.Where(x=>!x.IsCost && x.Utc>first && x.Utc<utc).Sum(x=>x.Amount);
   }
   // For example, StartBalance 5000, one later deposit of 1000, pnl 300 and cost -20 gives 6280.
   return m.StartBalance+topUps+pnl+cost;
  }
  if(any) return o.Values.Where(x=>!x.IsCost && x.Utc<utc).Sum(x=>x.Amount)+pnl+cost;
  AcctInfo a;
  // Current balance minus all closed results recovers the pre-trading balance: 12000 with eqAll
  // 1500 gives 10500. Without a positive balance, 10000 is used.
  double start=Accts.TryGetValue(login,out a)&&a.Balance>0?a.Balance-eqAll:10000.0;
  return Math.Max(1,start)+pnl;
 }

 // starting equity for a selection: the balance at the first trade's open
 public double StartFor(IEnumerable<Trade> sel)
 {
  double start=0;
  // Only closed trades count, grouped per login.
  foreach(var g in sel.Where(t=>t.Closed).GroupBy(t=>t.Login))
  {
   DateTime first=g.Min(t=>t.OpenUtc);
   double b=BalanceAt(g.Key,first);
   if(b<=0)
   {
    // fall back to the balance right after the first close, less that trade's result
    double afterFirst=BalanceAt(g.Key,g.Min(t=>t.CloseUtc).AddSeconds(1));
    b=afterFirst-g.OrderBy(t=>t.CloseUtc).First().Net;
   }
   // Each login adds at least 1, so the 10000 below applies only when there are no closed trades.
   start+=Math.Max(1,b);
  }
  return start<=0 ? 10000 : start;
 }

 public Trade FindMatch(ManualTrade m)
 {
  // A missing open time or one before the year 2000 cannot be matched.
  if(m.OpenUtc==DateTime.MinValue || m.OpenUtc.Year<2000) return null;
  string inst=Util.Instrument(m.Symbol);
  Trade best=null; double bestScore=double.MaxValue;
  foreach(var t in All)
  {
   // Manual, planned, already-linked trades and trades of another instrument or side are skipped.
   if(t.Manual!=null || t.IsPlanned || t.Instrument!=inst || t.Side!=m.Side) continue;
   if(t.LinkedPlan!=null) continue;
   double dt=Math.Abs((t.OpenUtc-m.OpenUtc).TotalMinutes);
   if(dt>20) continue;
   double dl=m.Lots>0&&t.Lots>0?Math.Abs(Math.Log(t.Lots/m.Lots)):0;
   // Score is minutes apart plus ten times the absolute log lot ratio: 4 minutes with 0.2 against
   // 0.1 lots gives 4 + 6.93 = 10.93. With strict less-than, ties keep the newer trade.
   double sc=dt+dl*10;
   if(sc<bestScore){ bestScore=sc; best=t; }
  }
  return best;
 }

 public void Link(ManualTrade m,Trade t)
 {
  m.LinkedKey=t.Key;
  JournalEntry eFake=S.Entry(m.Key), eReal=S.Entry(t.Key);
  // journal text and screenshots follow the trade
  if(!eReal.HasContent && eFake.HasContent)
  {
   var moved=eFake.Clone(); moved.Key=t.Key;
   moved.Shots=eReal.Shots.Concat(eFake.Shots).Distinct().ToList();
   eReal=moved;
  } else eReal.Shots=eReal.Shots.Concat(eFake.Shots).Distinct().ToList();
  // Plan levels fill only missing values, preferring the manual trade's prices over the old
  // entry's plan.
  if(eReal.PlanEntry<=0) eReal.PlanEntry=m.OpenPrice>0?m.OpenPrice:eFake.PlanEntry;
  if(eReal.PlanSL<=0) eReal.PlanSL=m.SL>0?m.SL:eFake.PlanSL;
  if(eReal.PlanTP<=0) eReal.PlanTP=m.TP>0?m.TP:eFake.PlanTP;
  S.PutEntry(eReal);
  S.SaveManual();
  // Build attaches the manual trade as the host's LinkedPlan.
  Build();
 }
 public void Unlink(Trade t){ if(t.LinkedPlan!=null && t.LinkedPlan.Manual!=null){ t.LinkedPlan.Manual.LinkedKey=""; S.SaveManual(); Build(); } }
 public int AutoLink()
 {
  int n=0;
  // The filter runs once before any Link. Because each Link rebuilds and sets LinkedPlan on its
  // host, FindMatch skips hosts already claimed in this loop.
  foreach(var m in S.Manual.Where(x=>x.LinkedKey==""&&x.Source=="Manual"&&!x.Sample).ToList())
  {
   var t=FindMatch(m); if(t!=null){ Link(m,t); n++; }
  }
  return n;
 }
}
}
