/*
 * Drives one shared control panel for a single Site at a time. Show builds the canvas lazily and
 * rebuilds it after a language change. Tick closes the panel when the site or player becomes
 * unusable, then every half second rereads the site's ZDO book and error string to refresh the
 * texts and the plan preview. Buttons send commands with the typed line name over the RA_Command
 * RPC.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RailroadsAutomation {
 internal static class Window {
  private static GameObject root,preview;private static Site site;private static InputField name;private static Text status,stock,progress,selection;
  private static string shownLine,builtLanguage;private static float refresh,suppress;private static string previewId;private static Material previewMaterial;
  /// <summary>
  /// Suppress stays true for 0.15 seconds after Hide.
  /// </summary>
  internal static bool Open=>root&&root.activeSelf;internal static bool Suppress=>Time.unscaledTime<suppress;
  /// <summary>
  /// The name field starts as the selected line; clearing refresh and previewId makes the next Tick
  /// update and redraw at once.
  /// </summary>
  internal static void Show(Site target){if(!target.View||!target.View.IsValid())return;RailBridge.Ready();if(root&&builtLanguage!=L.Selected){UnityEngine.Object.Destroy(root);root=null;}if(!root)Build();site=target;shownLine=Engine.ReadBook(target.View.GetZDO()).Selected;name.text=shownLine;root.SetActive(true);refresh=0;previewId=null;}
  /// <summary>
  /// Clearing site makes Send and Choose do nothing until Show runs again.
  /// </summary>
  internal static void Hide(){if(root)root.SetActive(false);site=null;ClearPreview();previewId=null;suppress=Time.unscaledTime+.15f;}
  internal static void Dispose(){Hide();if(root)UnityEngine.Object.Destroy(root);root=null;}
  private static void Build(){
   builtLanguage=L.Selected;
   root=UiKit.Canvas("RailroadsAutomation",65,true);var p=UiKit.Box(root.transform,"Panel",-460,-374,920,748,new Vector2(.5f,.5f));UiKit.Image(p,new Color(.055f,.065f,.075f,.97f),true);UiKit.Border(p,UiKit.Gold);
   Label(p,"Title",L.Key("raa_window_001"),28,28,580,34,23);Button(p,"Close",L.Key("raa_window_002"),740,24,150,40,Hide);
   // The input box follows Label's top-left layout: y=80 with height 40 gives offsets -120 to -80.
   Label(p,"LineLabel",L.Key("raa_window_003"),28,86,95,30,20);var inputRect=UiKit.Box(p,"LineName",125,-40-80,440,40,new Vector2(0,1));UiKit.Image(inputRect,new Color(.12f,.14f,.15f),true);var text=UiKit.Label(UiKit.Rect(inputRect,"Text",Vector2.zero,Vector2.one,new Vector2(10,3),new Vector2(-10,-3)),"",20,null,TextAnchor.MiddleLeft);name=inputRect.gameObject.AddComponent<InputField>();name.textComponent=text;name.characterLimit=40;name.lineType=InputField.LineType.SingleLine;Button(p,"Rename",L.Key("raa_window_004"),590,80,195,40,()=>Send("line"));
   Button(p,"PreviousLine","◀",28,132,55,36,()=>Choose(-1));selection=Label(p,"SelectedLine","",95,132,700,36,19);Button(p,"NextLine","▶",825,132,55,36,()=>Choose(1));
   status=Label(p,"Status","",28,184,864,106,20);status.color=UiKit.Gold;progress=Label(p,"Progress","",28,294,864,40,20);stock=Label(p,"Stock","",28,340,864,140,19);
   Label(p,"Help",L.Key("raa_window_005"),28,500,864,100,17);
   Button(p,"RemoveMarkers",L.Key("raa_window_006"),28,632,280,40,()=>Send("remove_markers"));
   Label(p,"RemoveMarkersHint",L.Key("raa_window_007"),320,636,572,38,16);
   // Store reads the container before Hide, because Hide clears site.
   Button(p,"Plan",L.Key("raa_window_008"),28,684,195,40,()=>Send("plan"));Button(p,"Start",L.Key("raa_window_009"),244,684,195,40,()=>Send("start"));Button(p,"Pause",L.Key("raa_window_010"),460,684,195,40,()=>Send("pause"));Button(p,"Store",L.Key("raa_window_011"),676,684,216,40,()=>{var c=site?site.GetComponent<Container>():null;Hide();if(c)c.Interact(Player.m_localPlayer,false,true);});
  }
  /// <summary>
  /// Positions are measured down from the panel's top-left corner: y=28 and h=34 give a box from
  /// -62 to -28.
  /// </summary>
  private static Text Label(Transform p,string id,string value,float x,float y,float w,float h,int size){return UiKit.Label(UiKit.Box(p,id,x,-y-h,w,h,new Vector2(0,1)),value,size);}
  private static void Button(Transform p,string id,string text,float x,float y,float w,float h,Action action){UiKit.Button(UiKit.Box(p,id,x,-y-h,w,h,new Vector2(0,1)),text,action);}
  /// <summary>
  /// Commands other than line are refused while the typed name differs from the selected line;
  /// resetting refresh lets the next Tick show the result.
  /// </summary>
  private static void Send(string command){if(!site||!site.View.IsValid())return;if(name.text!=Engine.ReadBook(site.View.GetZDO()).Selected&&command!="line"){status.text=L.Render(L.Key("raa_window_012"));return;}site.View.InvokeRPC("RA_Command",command,name.text);refresh=0;}
  /// <summary>
  /// Cycles with wraparound, an unfound selection counting as index 0: with three lines, index 2
  /// and direction +1 gives (2+1+3)%3=0.
  /// </summary>
  private static void Choose(int direction){if(!site||!site.View.IsValid())return;var z=site.View.GetZDO();var lines=Engine.Lines(z);var selected=Engine.ReadBook(z).Selected;int index=Array.FindIndex(lines,s=>string.Equals(s,selected,StringComparison.OrdinalIgnoreCase));name.text=lines[(Math.Max(0,index)+direction+lines.Length)%lines.Length];Send("line");}
  internal static void Tick(){
   if(!Open)return;
   // Closes on a lost site or view, a missing or dead local player, distance over 12 units, or
   // Escape.
   if(!site||!site.View||!site.View.IsValid()||!Player.m_localPlayer||Player.m_localPlayer.IsDead()||Vector3.Distance(Player.m_localPlayer.transform.position,site.transform.position)>12||Input.GetKeyDown(KeyCode.Escape)){Hide();return;}
   // Rebuilds for a new language while keeping the site and the typed text.
   if(builtLanguage!=L.Selected){var kept=site;var typed=name.text;Dispose();Show(kept);name.text=typed;return;}
   if(Time.unscaledTime<refresh)return;refresh=Time.unscaledTime+.5f;
   try{
    var z=site.View.GetZDO();var book=Engine.ReadBook(z);var job=book.Current;var error=z.GetString(Keys.Error,"");
    // A selection changed elsewhere overwrites the name field and forces a new preview.
    if(shownLine!=book.Selected){shownLine=book.Selected;name.text=shownLine;previewId=null;}
    var all=Engine.Lines(z);int at=Array.FindIndex(all,s=>string.Equals(s,book.Selected,StringComparison.OrdinalIgnoreCase));
    // A non-empty ZDO error replaces the job status; another job with a pending entry is appended
    // to it.
    selection.text=L.Render(book.Selected+" · "+(at+1)+" / "+all.Length+L.Key("raa_window_013")+book.Jobs.Count(j=>j.Active));status.text=L.Render(String.IsNullOrEmpty(error)?job.Status:error);var waiting=book.Jobs.FirstOrDefault(j=>j.Pending!=null);if(waiting!=null&&waiting!=job)status.text+=L.Render(L.Key("raa_window_014")+waiting.Line+"».");
    progress.text=L.Render((job.Active?L.Key("raa_window_015"):L.Key("raa_window_016"))+" · "+job.Index+" / "+job.Segments.Count+L.Key("raa_window_017")+Math.Round(job.Segments.Sum(s=>s.Length))+L.Key("raa_window_018"));
    // Each estimated material shows its required amount against summed stacks of container items
    // whose drop prefab has that name.
    var inventory=site.GetComponent<Container>().GetInventory();stock.text=L.Render(L.Key("raa_window_019")+String.Join("\n",job.Estimate.Select(c=>RailBridge.Display(c.Prefab)+": "+c.Amount+" / "+inventory.GetAllItems().Where(i=>i.m_dropPrefab&&i.m_dropPrefab.name==c.Prefab).Sum(i=>i.m_stack)).ToArray()));
    // Redraws only when the job id or its plan revision changes.
    var id=job.Id+":"+job.PlanRevision;if(id!=previewId){Draw(job);previewId=id;}
   }catch(Exception e){status.text=L.Render(e.GetBaseException().Message);}
  }
  /// <summary>
  /// Only plans of the current revision are previewed; the material is created here and
  /// destroyed in ClearPreview.
  /// </summary>
  private static void Draw(Job job){ClearPreview();if(job.Segments.Count==0||job.PlanRevision!=Job.CurrentPlanRevision)return;preview=new GameObject("RailroadsAutomationPreview");var line=preview.AddComponent<LineRenderer>();var shader=Shader.Find("Sprites/Default");if(!shader){UnityEngine.Object.Destroy(preview);return;}previewMaterial=new Material(shader);line.sharedMaterial=previewMaterial;line.startColor=line.endColor=new Color(.2f,.8f,1,.8f);line.startWidth=line.endWidth=.12f;line.useWorldSpace=true;
   // Points of all segments are joined into one line, lifted 0.25 units above the track.
   var points=job.Segments.SelectMany(s=>RailBridge.Points(s)).Select(p=>RailBridge.U(p)+Vector3.up*.25f).ToArray();line.positionCount=points.Length;line.SetPositions(points);}
  private static void ClearPreview(){if(preview)UnityEngine.Object.Destroy(preview);if(previewMaterial)UnityEngine.Object.Destroy(previewMaterial);}
 }
}
