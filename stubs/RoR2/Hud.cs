// Stand-in for the game's HUD (RoR2.UI): the local user's HUD with its containers, health bar, icons and event system.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace RoR2.UI {
// The HUD of one local user; it follows the user's body and raises onHudTargetChangedGlobal when that changes.
public partial class HUD : MonoBehaviour {
    static readonly List<HUD> instances = new();
    public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
    public static event Action<HUD> onHudTargetChangedGlobal;
    public LocalUser localUserViewer; public CameraRigController cameraRigController;
    public GameObject targetBodyObject;
    public GameObject mainContainer; public HealthBar healthBar; public ExpBar expBar; public LevelText levelText; public BuffDisplay buffDisplay;
    public SkillIcon[] skillIcons; public EquipmentIcon[] equipmentIcons;
    void OnEnable() => instances.Add(this);
    void OnDisable() => instances.Remove(this);
    void Update() {
        var target = cameraRigController && cameraRigController.target ? cameraRigController.target : localUserViewer?.cachedBodyObject;
        if (target != targetBodyObject) { targetBodyObject = target; onHudTargetChangedGlobal?.Invoke(this); }
        var body = target ? target.GetComponent<CharacterBody>() : null;
        if (healthBar) healthBar.source = body ? body.healthComponent : null;
    }
    // Host entry: the HUD of a local user, laid out as a 1920x1080 canvas: health and level at the bottom left,
    // skills and equipment at the bottom right, buffs above the health bar.
    public static HUD Create(LocalUser user) {
        var root = Rect("HUDSimple", null, Vector2.zero, new Vector2(1920, 1080), Vector2.zero); root.gameObject.AddComponent<Canvas>();
        var main = Rect("MainContainer", root, Vector2.zero, new Vector2(1920, 1080), Vector2.zero);
        var area = Rect("MainUIArea", main, Vector2.zero, new Vector2(1840, 1000), Vector2.zero);
        var left = Rect("BottomLeftCluster", area, new Vector2(0, 0), new Vector2(480, 120), new Vector2(250, 70));
        var bars = Rect("BarRoots", left, new Vector2(0, 0), new Vector2(440, 60), new Vector2(0, -20));
        var layout = bars.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = 4;
        var level = Rect("LevelDisplayCluster", bars, new Vector2(.5f, .5f), new Vector2(440, 20), new Vector2(0, 12));
        var exp = Rect("ExpBarRoot", level, new Vector2(.5f, .5f), new Vector2(380, 8), new Vector2(30, 0));
        var lvl = Rect("LevelText", level, new Vector2(.5f, .5f), new Vector2(50, 20), new Vector2(-195, 0));
        var barRoot = Rect("HealthbarRoot", bars, new Vector2(.5f, .5f), new Vector2(440, 28), new Vector2(0, -14));
        var container = Rect("BarContainer", barRoot, new Vector2(.5f, .5f), new Vector2(440, 28), Vector2.zero);
        var buffs = Rect("BuffDisplayRoot", left, new Vector2(.5f, .5f), new Vector2(440, 30), new Vector2(0, 35));
        var right = Rect("BottomRightCluster", area, new Vector2(1, 0), new Vector2(420, 120), new Vector2(-230, 70));
        var hud = root.gameObject.AddComponent<HUD>(); hud.localUserViewer = user; hud.cameraRigController = user?.cameraRigController;
        hud.mainContainer = main.gameObject;
        hud.expBar = exp.gameObject.AddComponent<ExpBar>(); hud.buffDisplay = buffs.gameObject.AddComponent<BuffDisplay>();
        hud.levelText = lvl.gameObject.AddComponent<LevelText>(); Text("Level", lvl, "Lv. 1");
        var bar = barRoot.gameObject.AddComponent<HealthBar>(); bar.barContainer = container; hud.healthBar = bar;
        bar.healthFill = Fill("HealthFill", container, new Color(.36f, .85f, .31f)); bar.shieldFill = Fill("ShieldFill", container, new Color(.22f, .55f, 1f));
        bar.barrierFill = Fill("BarrierFill", container, new Color(1f, .86f, .3f, .6f)); bar.label = Text("HealthText", container, "");
        hud.skillIcons = new SkillIcon[4];
        for (int i = 0; i < 4; i++) hud.skillIcons[i] = Rect("Skill" + (i + 1) + "Root", right, new Vector2(.5f, .5f), new Vector2(64, 64), new Vector2(-150 + i * 76, -20)).gameObject.AddComponent<SkillIcon>();
        hud.equipmentIcons = new[] { Rect("EquipmentSlot", right, new Vector2(.5f, .5f), new Vector2(64, 64), new Vector2(160, 40)).gameObject.AddComponent<EquipmentIcon>() };
        return hud;
    }
    static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 size, Vector2 position) {
        var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.gameObject.layer = 5;
        if (parent) r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = anchor; r.pivot = new Vector2(.5f, .5f); r.sizeDelta = size; r.anchoredPosition = position; return r;
    }
    static Image Fill(string name, RectTransform container, Color color) {
        var r = Rect(name, container, new Vector2(0, .5f), container.sizeDelta, Vector2.zero); r.pivot = new Vector2(0, .5f);
        var image = r.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false; return image;
    }
    static TextMeshProUGUI Text(string name, RectTransform parent, string text) {
        var t = Rect(name, parent, new Vector2(.5f, .5f), parent.sizeDelta, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>(); t.text = text; return t;
    }
}
// The bar of a HealthComponent: health, shield and barrier as shares of its width, with a "health/max" label.
public partial class HealthBar : MonoBehaviour {
    public HealthComponent source; public RectTransform barContainer; public Image healthFill, shieldFill, barrierFill; public TextMeshProUGUI label;
    void Update() => UpdateHealthbar(Time.deltaTime);
    void UpdateHealthbar(float deltaTime) => On.RoR2.UI.HealthBar.RunUpdateHealthbar(this, deltaTime, (self, dt) => self.Plain());
    void Plain() {
        if (!barContainer) return;
        float width = barContainer.rect.width, full = source ? Mathf.Max(1f, source.fullCombinedHealth) : 1f;
        float health = source ? Mathf.Max(0, source.health) / full : 0, shield = source ? Mathf.Max(0, source.shield) / full : 0, barrier = source ? Mathf.Clamp01(source.barrier / full) : 0;
        Place(healthFill, 0, health * width); Place(shieldFill, health * width, shield * width); Place(barrierFill, 0, barrier * width);
        if (label) label.text = source ? Mathf.CeilToInt(source.health + source.shield) + "/" + Mathf.CeilToInt(full) : "";
    }
    static void Place(Image image, float x, float w) {
        if (!image) return; var r = image.rectTransform; r.anchoredPosition = new Vector2(x, 0);
        r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
    }
}
// The event system of one local user; cursorOpenerCount > 0 frees the cursor for menus.
public partial class MPEventSystem : MonoBehaviour {
    static readonly List<MPEventSystem> instances = new();
    public static readonly ReadOnlyCollection<MPEventSystem> readOnlyInstancesList = instances.AsReadOnly();
    /// <summary>
    /// Nothing here reads cursorOpenerCount, so raising it frees no cursor; in the game the event
    /// system shows and frees the cursor while the count is above zero.
    /// </summary>
    public LocalUser localUser; public int cursorOpenerCount;
    void OnEnable() => instances.Add(this);
    void OnDisable() => instances.Remove(this);
    void OnDestroy() => LocalUserManager.Forget(localUser);
}
public partial class SkillIcon : MonoBehaviour { }
public partial class EquipmentIcon : MonoBehaviour { }
public partial class ExpBar : MonoBehaviour { }
public partial class LevelText : MonoBehaviour { }
public partial class BuffDisplay : MonoBehaviour { }
}
