/*
 * Saves a set of AutoCAD system variables before IC commands or IC Lisp expressions run, and puts
 * them back afterwards. Each open document gets a State with a nesting depth, the captured values
 * and a stack of Lisp starts. The outermost start captures, and the matching outermost end
 * restores if that document is active. Otherwise the restore waits until it is activated. Every
 * event handler sends exceptions to a log file, so none escape into AutoCAD's event dispatch.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text.RegularExpressions; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.ApplicationServices.Core; using Autodesk.AutoCAD.Runtime; using AcApp=Autodesk.AutoCAD.ApplicationServices.Core.Application; using Exception=System.Exception;
namespace RenraRel.Workspace {
    public sealed class PreferenceGuard:IExtensionApplication {
        /// <summary>
        /// Capture skips any name whose read throws, so only variables that could be read are later
        /// restored.
        /// </summary>
        internal static readonly string[] Names={"FILEDIA","CMDDIA","DYNMODE","DYNPROMPT","OSMODE","3DOSMODE","SNAPMODE","ORTHOMODE","POLARMODE","CMDECHO","GRIDMODE","GRIDDISPLAY","SNAPTYPE","SNAPSTYL","AUTOSNAP","AUTOSNAPSIZE","AUTOSNAPCOLOR","POLARANG","POLARADDANG","OSNAPCOORD","OSNAPZ","PICKFIRST","PICKADD","PICKBOX","PICKAUTO","PICKDRAG","PICKSTYLE","SELECTIONPREVIEW","SELECTIONCYCLING","SELECTIONEFFECT","HIGHLIGHT","DYNINFOTIPS","DYNTOOLTIPS","DYNCONSTRAINTDISPLAY","DIMZIN","PDMODE","PDSIZE","UCSICON","UCSFOLLOW","CURSORSIZE","STATUSBAR","NAVBARDISPLAY"};
        /// <summary>
        /// Values stays non-null while a restore is pending, whether it was deferred or failed.
        /// </summary>
        sealed class State { public int Depth; public Dictionary<string,object> Values; public readonly Stack<bool> Lisp=new Stack<bool>(); }
        readonly Dictionary<Document,State> states=new Dictionary<Document,State>();
        /// <summary>
        /// Documents already open are attached here, since DocumentCreated only covers later ones.
        /// </summary>
        public void Initialize() { foreach(Document doc in AcApp.DocumentManager) Attach(doc); AcApp.DocumentManager.DocumentCreated+=Created; AcApp.DocumentManager.DocumentActivated+=Activated; AcApp.DocumentManager.DocumentToBeDestroyed+=Destroyed; }
        /// <summary>
        /// Keys are copied first because Detach removes entries from the dictionary being looped
        /// over.
        /// </summary>
        public void Terminate() { AcApp.DocumentManager.DocumentCreated-=Created; AcApp.DocumentManager.DocumentActivated-=Activated; AcApp.DocumentManager.DocumentToBeDestroyed-=Destroyed; foreach(var doc in new List<Document>(states.Keys)) Detach(doc); }
        void Activated(object sender,DocumentCollectionEventArgs e) { try { ActivatedCore(sender,e); } catch(Exception ex) { Log(ex); } }
        /// <summary>
        /// Restores pending values only when no tool is running. After a partial failure Values is
        /// kept, so the next activation tries again.
        /// </summary>
        void ActivatedCore(object sender,DocumentCollectionEventArgs e) { if(e==null||e.Document==null) return; State state; if(states.TryGetValue(e.Document,out state) && state.Depth==0 && state.Values!=null) { var failed=Restore(state.Values); if(failed.Count==0) state.Values=null; else e.Document.Editor.WriteMessage("\nIC Tools could not restore: "+string.Join(", ",failed.ToArray())); } }
        void Created(object sender,DocumentCollectionEventArgs e) { try { CreatedCore(sender,e); } catch(Exception ex) { Log(ex); } }
        void CreatedCore(object s,DocumentCollectionEventArgs e) { if(e!=null&&e.Document!=null) Attach(e.Document); }
        void Destroyed(object sender,DocumentCollectionEventArgs e) { try { DestroyedCore(sender,e); } catch(Exception ex) { Log(ex); } }
        void DestroyedCore(object s,DocumentCollectionEventArgs e) { if(e!=null&&e.Document!=null) Detach(e.Document); }
        /// <summary>
        /// Calling it twice is harmless. Cancel and fail events share the end handlers, so every
        /// way out lowers the depth.
        /// </summary>
        void Attach(Document d) { if(d==null||states.ContainsKey(d)) return; states.Add(d,new State()); d.LispWillStart+=LispStart; d.LispEnded+=LispEnd; d.LispCancelled+=LispEnd; d.CommandWillStart+=Start; d.CommandEnded+=End; d.CommandCancelled+=End; d.CommandFailed+=End; }
        /// <summary>
        /// Any values still waiting to be restored are dropped along with the State.
        /// </summary>
        void Detach(Document d) { if(d==null) return; d.LispWillStart-=LispStart; d.LispEnded-=LispEnd; d.LispCancelled-=LispEnd; d.CommandWillStart-=Start; d.CommandEnded-=End; d.CommandCancelled-=End; d.CommandFailed-=End; states.Remove(d); }
        /// <summary>
        /// Logging failures are swallowed, so logging itself never throws.
        /// </summary>
        static void Log(Exception e) { try { string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JaldaLin","IC Tools","Diagnostics"); Directory.CreateDirectory(folder); File.AppendAllText(Path.Combine(folder,"preference-guard.log"),DateTime.UtcNow.ToString("o")+" "+e.ToString()+Environment.NewLine); } catch {} }
        /// <summary>
        /// Leading _ . and - are stripped, so "_.ICPTS" and "-ICX" both count.
        /// </summary>
        static bool IsTool(string s) { return s!=null && s.TrimStart('_','.','-').StartsWith("IC",StringComparison.OrdinalIgnoreCase); }
        internal static Dictionary<string,object> Capture() { var d=new Dictionary<string,object>(); foreach(string n in Names) { try { d[n]=AcApp.GetSystemVariable(n); } catch {} } return d; }
        /// <summary>
        /// Sets only variables that differ, then reads them back. object.Equals compares boxed
        /// values, so type and value must both match for the check to pass. Names that stay
        /// different or throw are returned.
        /// </summary>
        internal static List<string> Restore(Dictionary<string,object> values) { var failed=new List<string>(); if(values==null) return failed; foreach(var v in values) { try { if(!object.Equals(AcApp.GetSystemVariable(v.Key),v.Value)) { AcApp.SetSystemVariable(v.Key,v.Value); if(!object.Equals(AcApp.GetSystemVariable(v.Key),v.Value)) failed.Add(v.Key); } } catch { failed.Add(v.Key); } } return failed; }
        void LispStart(object sender,LispWillStartEventArgs e) { try { LispStartCore(sender,e); } catch(Exception ex) { Log(ex); } }
        /// <summary>
        /// Every Lisp start pushes an entry, managed or not, so each end pops its own match. Only
        /// expressions like "(c:ICPTS)", "-ICX" or "(ic-managed-form …)" count as managed.
        /// </summary>
        void LispStartCore(object sender,LispWillStartEventArgs e) { Document d=sender as Document; State s; if(d==null||e==null||!states.TryGetValue(d,out s)) return; bool managed=Regex.IsMatch(e.FirstLine??"",@"^\s*\(?\s*(?:C:)?[-_.]*IC[-A-Z0-9_]+(?:\s|\)|$)",RegexOptions.IgnoreCase); s.Lisp.Push(managed); if(managed) Begin(d,s); }
        void LispEnd(object sender,EventArgs e) { try { LispEndCore(sender,e); } catch(Exception ex) { Log(ex); } }
        /// <summary>
        /// Every end pops, but only a managed entry finishes. An end with an empty stack is
        /// ignored.
        /// </summary>
        void LispEndCore(object sender,EventArgs e) { Document d=sender as Document; State s; if(d!=null&&states.TryGetValue(d,out s)&&s.Lisp.Count>0&&s.Lisp.Pop()) Finish(d,s); }
        /// <summary>
        /// Depth counts nested tool commands and scripts. Only the outermost one captures, so a
        /// script running an IC command saves the original values once.
        /// Values still waiting to be restored are kept, not captured again.
        /// </summary>
        void Begin(Document d,State s) { if(s.Depth++==0&&s.Values==null) s.Values=Capture(); }
        void Start(object sender,CommandEventArgs e) { try { StartCore(sender,e); } catch(Exception ex) { Log(ex); } }
        void StartCore(object sender,CommandEventArgs e) { Document d=sender as Document; State s; if(d!=null&&e!=null&&IsTool(e.GlobalCommandName)&&states.TryGetValue(d,out s)) Begin(d,s); }
        void End(object sender,CommandEventArgs e) { try { EndCore(sender,e); } catch(Exception ex) { Log(ex); } }
        void EndCore(object sender,CommandEventArgs e) { Document d=sender as Document; State s; if(d!=null&&e!=null&&IsTool(e.GlobalCommandName)&&states.TryGetValue(d,out s)) Finish(d,s); }
        /// <summary>
        /// The zero check ignores ends that have no matching start. Trace: a script starts (depth
        /// 1), an IC command starts inside it (2), the command ends (1, nothing happens), the
        /// script ends (0, restore). If another document is active, Values waits for ActivatedCore.
        /// </summary>
        void Finish(Document d,State s) { if(s.Depth==0 || --s.Depth>0) return; if(AcApp.DocumentManager.MdiActiveDocument!=d) return; var failed=Restore(s.Values); if(failed.Count==0) s.Values=null; else d.Editor.WriteMessage("\nIC Tools could not restore these preferences: "+string.Join(", ",failed.ToArray())); }
    }
}
