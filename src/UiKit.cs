/*
 * Static helpers that build Unity uGUI screen-overlay widgets in fixed colors. Canvas creates a
 * hidden object kept across scene loads, and the other helpers add rectangles, images, labels,
 * buttons and outlines under a given transform.
 */
using System; using System.Linq;
using UnityEngine; using UnityEngine.UI;
namespace RailroadsAutomation { internal static class UiKit {
  public static readonly Color Gold=new Color(.88f,.75f,.48f),Ink=new Color(.045f,.053f,.065f),TextColor=new Color(.89f,.87f,.81f);
  private static Font font;
  /// <summary>
  /// Scales from a 1920×1080 reference, weighting width and height equally; a GraphicRaycaster is
  /// added only when the canvas must take clicks.
  /// </summary>
  public static GameObject Canvas(string name,int sort,bool clicks){var o=new GameObject(name,typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));o.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(o);var c=o.GetComponent<Canvas>();c.renderMode=RenderMode.ScreenSpaceOverlay;c.sortingOrder=sort;var s=o.GetComponent<CanvasScaler>();s.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;s.referenceResolution=new Vector2(1920,1080);s.matchWidthOrHeight=.5f;if(clicks)o.AddComponent<GraphicRaycaster>();return o;}
  public static RectTransform Rect(Transform parent,string name,Vector2 min,Vector2 max,Vector2 low,Vector2 high){var o=new GameObject(name,typeof(RectTransform));o.transform.SetParent(parent,false);var r=(RectTransform)o.transform;r.anchorMin=min;r.anchorMax=max;r.offsetMin=low;r.offsetMax=high;return r;}
  /// <summary>
  /// Both anchors sit on one point, so x,y is the lower-left offset from it and w,h the size.
  /// </summary>
  public static RectTransform Box(Transform parent,string name,float x,float y,float w,float h,Vector2 anchor){return Rect(parent,name,anchor,anchor,new Vector2(x,y),new Vector2(x+w,y+h));}
  public static Image Image(RectTransform r,Color color,bool clicks=false){var i=r.gameObject.AddComponent<Image>();i.color=color;i.raycastTarget=clicks;return i;}
  /// <summary>
  /// The first font whose name contains the search text is cached; if none exists the search
  /// repeats on every call and the built-in font is used.
  /// </summary>
  public static Text Label(RectTransform r,string text,int size=17,Color? color=null,TextAnchor align=TextAnchor.UpperLeft){if(!font)font=Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f=>f&&f.name.IndexOf("Averia",StringComparison.OrdinalIgnoreCase)>=0);var t=r.gameObject.AddComponent<Text>();t.font=font?font:Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");t.text=L.Render(text);t.fontSize=size;t.color=color??TextColor;t.supportRichText=false;t.raycastTarget=false;t.alignment=align;return t;}
  /// <summary>
  /// A highlight tint above 1 brightens the button image; the caption is inset 6 by 3 pixels so
  /// text stays off the edges.
  /// </summary>
  public static Button Button(RectTransform r,string text,Action action,int size=17){var image=Image(r,new Color(.12f,.135f,.15f),true);var b=r.gameObject.AddComponent<Button>();b.targetGraphic=image;Label(Rect(r,"Caption",Vector2.zero,Vector2.one,new Vector2(6,3),new Vector2(-6,-3)),text,size,Gold,TextAnchor.MiddleCenter);var colors=b.colors;colors.highlightedColor=new Color(1.3f,1.25f,1.1f);colors.pressedColor=new Color(.8f,.8f,.8f);b.colors=colors;b.onClick.AddListener(()=>action());return b;}
  /// <summary>
  /// The outline is drawn one pixel right and one pixel down.
  /// </summary>
  public static void Border(RectTransform r,Color color){var o=r.gameObject.AddComponent<Outline>();o.effectColor=color;o.effectDistance=new Vector2(1,-1);}
 }
}
