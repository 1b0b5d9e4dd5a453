// Stand-in for the engine's text package (TMPro): texts hold their string and settings; no glyphs are laid out.
using UnityEngine;
using UnityEngine.UI;
namespace TMPro {
public enum TextAlignmentOptions { Left, Center, Right }
public enum TextOverflowModes { Overflow, Ellipsis }
public partial class TMP_FontAsset : ScriptableObject { }
public static partial class TMP_Settings {
  static TMP_FontAsset font;
  // The game ships one default font; here it is an empty asset made on first use.
  public static TMP_FontAsset defaultFontAsset { get { if(!font){font=ScriptableObject.CreateInstance<TMP_FontAsset>();font.name="Default font";} return font; } }
}
public partial class TMP_Text : MaskableGraphic {
  string value="";
  public TMP_FontAsset font;
  public float fontSize=36,fontSizeMin,fontSizeMax;
  public TextAlignmentOptions alignment=TextAlignmentOptions.Left;
  public bool enableWordWrapping=true,enableAutoSizing;
  public TextOverflowModes overflowMode;
  public string text { get=>value; set { if(this.value==value)return; this.value=value; SetVerticesDirty(); } }
  public float alpha { get=>color.a; set { var c=color; c.a=value; color=c; } }
  // No glyph geometry: a text's mesh stays empty.
  protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
}
public partial class TextMeshProUGUI : TMP_Text { }
}
