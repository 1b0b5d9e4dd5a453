/*
 * Draws a custom combat readout, a fabrication module and a hidden engineering panel on a Risk of
 * Rain 2 HUD whenever the HUD's target body carries a live BastionController. Update finds the
 * controller again each frame, builds the UI the first time mainContainer is available, and then
 * refreshes text, bars and buttons from the controller's bank. Every quarter second it also moves
 * the combat module above the skill and equipment icons. Button clicks go through Purchase, which
 * only submits requests. SetOpen pairs each panel open with one raise of a cursor opener count,
 * and OnDisable and OnDestroy close the panel so that count is released.
 */
using RoR2;
using RoR2.UI;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BastionPalette = IvoryBastion.BastionResourcePalette;
namespace IvoryBastion
{
 public sealed class BastionHud:MonoBehaviour
 {
  HUD hud;
  /// <summary>
  /// Found again at the start of every Update; it is null whenever the target body has no
  /// BastionController.
  /// </summary>
  BastionController c;
  RectTransform root,factory,panel,parent;
  TMP_FontAsset font;
  /// <summary>
  /// SetOpen returns early when this already matches, so the cursor count is raised or lowered only
  /// once per real change.
  /// </summary>
  bool open;
  MPEventSystem cursor;
  TMP_Text title,ammo,feed,system,currency,key,factoryStatus,factoryRate,header,notice;
  Image portrait,fabFill;
  BastionChrome chrome;
  BastionResourceBar ammoFill,secondaryFill,factoryFill;
  /// <summary>
  /// shownAmmo, shownFuel and shownFab are smoothed fractions that ease toward their targets;
  /// nextLayout is the unscaled time of the next Position call.
  /// </summary>
  float nextLayout,shownAmmo,shownFuel,shownFab;
  /// <summary>
  /// Indexed [branch, rank]: four upgrade branches with three ranks each.
  /// </summary>
  readonly TMP_Text[,] tiers=new TMP_Text[4,3];
  readonly Image[,] rankPips=new Image[4,3];
  /// <summary>
  /// Two buy buttons per branch: index branch*2 is the main purchase (choice 0) and branch*2+1 is
  /// the alternative (choice 1), which is shown only at a choice rank.
  /// </summary>
  readonly TMP_Text[] buyLabels=new TMP_Text[8],unitLabels=new TMP_Text[3],rankLabels=new TMP_Text[4];
  readonly Button[] buys=new Button[8],unitButtons=new Button[3];
  readonly Image[] unitArt=new Image[3];
  /// <summary>
  /// Indexed by loadout kind 0 to 3; Update clamps the kind before using it here and in UnitAssets.
  /// </summary>
  static readonly string[] UnitNames={"BULWARK","GUNNER","INTERCEPTOR","REPAIRER"};
  static readonly string[] UnitAssets={"guardian","gunner","interceptor","repair"};
  static readonly Color Quiet=new Color(.56f,.68f,.79f),Gold=new Color(1,.78f,.29f),Ready=new Color(.55f,.88f,1);
  /// <summary>
  /// Skips batch mode and HUDs that already have the component, so repeated calls add at most one
  /// instance.
  /// </summary>
  internal static void Attach(HUD target){if(target&&!Application.isBatchMode&&!target.GetComponent<BastionHud>())target.gameObject.AddComponent<BastionHud>();}
  void Awake(){hud=GetComponent<HUD>();}
  /// <summary>
  /// Anchors and pivot sit at the parent's centre, so x and y are offsets from that centre. The new
  /// object copies the parent's layer so the same camera renders it.
  /// </summary>
  RectTransform Rect(string name,Transform p,float x,float y,float w,float h){var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(p,false);r.gameObject.layer=p.gameObject.layer;r.pivot=r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(w,h);return r;}
  /// <summary>
  /// Auto-sizing may shrink text by at most one point before it truncates with an ellipsis. An
  /// empty initial text falls back to the object name "Readout".
  /// </summary>
  TMP_Text Label(Transform p,string text,float x,float y,float w,float h,float size,Color color,bool wrap=false){var t=Rect(text.Length>0?text:"Readout",p,x,y,w,h).gameObject.AddComponent<TextMeshProUGUI>();t.font=font;t.text=text;t.fontSize=size;t.color=color;t.alignment=TextAlignmentOptions.Left;t.raycastTarget=false;t.enableWordWrapping=wrap;t.enableAutoSizing=true;t.fontSizeMin=size-1;t.fontSizeMax=size;t.overflowMode=TextOverflowModes.Ellipsis;return t;}
  Image Image(Transform p,float x,float y,float w,float h,Color color,string asset=null){var i=Rect("Artwork",p,x,y,w,h).gameObject.AddComponent<Image>();i.color=color;i.raycastTarget=false;if(asset!=null){i.sprite=BastionContent.Icon(asset);i.preserveAspect=true;}return i;}
  /// <summary>
  /// Stacks a border, a dark meter and a fill pivoted on its left edge, so Fill shrinks it toward
  /// the left. Seven dividers mark eighths; for w=984 they sit every 123 units from -492.
  /// </summary>
  Image Bar(Transform p,float x,float y,float w,Color tint){Image(p,x,y,w+2,7,new Color(.27f,.38f,.48f,.65f));var meter=Image(p,x,y,w,5,new Color(.055f,.10f,.16f));var fill=Image(meter.transform,-w*.5f,0,w,5,tint);fill.rectTransform.pivot=new Vector2(0,.5f);for(int i=1;i<8;i++)Image(meter.transform,-w*.5f+w*i/8,0,1,5,new Color(.015f,.04f,.07f,.28f));return fill;}
  /// <summary>
  /// The meter is inset 0.75 units on each side of its dark field.
  /// </summary>
  BastionResourceBar ResourceBar(Transform p,float x,float y,float w,float h){var field=Image(p,x,y,w,h,new Color(.055f,.095f,.13f,.96f));var bar=Rect("Resource meter",field.transform,0,0,w-1.5f,h-1.5f).gameObject.AddComponent<BastionResourceBar>();bar.raycastTarget=false;return bar;}
  /// <summary>
  /// Draws only corner brackets: at each of the four corners an 11-unit horizontal stroke and an
  /// 11-unit vertical stroke meet. For w=62, each horizontal stroke is centred 5.5 in from the ±31
  /// edge.
  /// </summary>
  void Frame(Transform p,float x,float y,float w,float h,Color color){
   for(int sx=-1;sx<=1;sx+=2)for(int sy=-1;sy<=1;sy+=2){
    Image(p,x+sx*(w*.5f-5.5f),y+sy*h*.5f,11,1,color);
    Image(p,x+sx*w*.5f,y+sy*(h*.5f-5.5f),1,11,color);
   }
  }
  /// <summary>
  /// The label is 14 units narrower than the button and centred on it. The click action is the only
  /// listener added.
  /// </summary>
  Button Button(Transform p,string text,float x,float y,float w,float h,UnityAction click,out TMP_Text label){var image=Image(p,x,y,w,h,new Color(.07f,.16f,.25f,1));image.raycastTarget=true;var b=image.gameObject.AddComponent<Button>();b.targetGraphic=image;b.onClick.AddListener(click);var c=b.colors;c.highlightedColor=new Color(.57f,.8f,1);c.pressedColor=new Color(.26f,.63f,.92f);c.disabledColor=new Color(.35f,.4f,.46f,.8f);b.colors=c;label=Label(image.transform,text,0,0,w-14,h,14,BastionModel.White);label.alignment=TextAlignmentOptions.Center;return b;}
  /// <summary>
  /// Needs parent to be set, because panel is created under it; Update assigns parent just before
  /// calling this.
  /// </summary>
  void Build(){
   // Uses the first font found among the HUD's existing texts, or the TextMeshPro default if none
   // has one.
   font=GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>t.font)?.font??TMP_Settings.defaultFontAsset;
   // ignoreLayout stops any layout group on the frame from moving the module, because Position
   // sets its transform by hand.
   root=Rect("Seraph combat module",CombatFrame(),0,0,HudPlacement.CombatWidth,HudPlacement.CombatHeight);root.gameObject.AddComponent<LayoutElement>().ignoreLayout=true;
   chrome=root.gameObject.AddComponent<BastionChrome>();chrome.raycastTarget=false;chrome.Angled=false;
   Frame(root,-124,6,62,66,new Color(.68f,.84f,.98f,.55f));
   portrait=Image(root,-124,6,60,64,Color.white,"hud_mobile");
   title=Label(root,"",0,51,304,18,12.5f,Color.white);
   ammo=Label(root,"",36,26,232,29,25,Color.white);
   ammoFill=ResourceBar(root,36,6,232,8);
   feed=Label(root,"",36,-10,232,16,10.5f,Quiet);
   secondaryFill=ResourceBar(root,36,-26,232,5);
   Image(root,0,-37,304,1,new Color(.32f,.52f,.7f,.35f));
   system=Label(root,"",0,-49,304,18,10.5f,Ready);
   // The fabrication module is a child of root, so it shares root's scale and rotation;
   // AlignFactory places it.
   factory=Rect("Seraph fabrication module",root,0,0,HudPlacement.FactoryWidth,HudPlacement.FactoryHeight);factory.gameObject.AddComponent<LayoutElement>().ignoreLayout=true;
   var bankChrome=factory.gameObject.AddComponent<BastionChrome>();bankChrome.raycastTarget=false;bankChrome.Angled=false;
   Image(factory,-85,29,21,21,Color.white,"factory");Label(factory,"FABRICATION",21,29,160,18,11,Color.white);
   currency=Label(factory,"",-35,6,124,27,24,Color.white);factoryRate=Label(factory,"",67,6,62,24,10,Quiet);factoryRate.alignment=TextAlignmentOptions.Right;
   factoryStatus=Label(factory,"",0,-12,196,16,10,Quiet);factoryFill=ResourceBar(factory,0,-24,196,5);key=Label(factory,"",0,-36,196,16,10.5f,Ready);
   // The panel hangs from mainContainer, not from the combat frame. Its 1040x680 size is the base
   // that Position scales to fit.
   panel=Rect("Seraph engineering",parent,0,0,1040,680);var engineering=panel.gameObject.AddComponent<BastionChrome>();engineering.Angled=false;engineering.raycastTarget=false;
   Image(panel,-464,292,47,47,Color.white,"factory");
   header=Label(panel,"",30,301,925,29,27,Color.white);
   notice=Label(panel,"",30,272,925,23,14,Quiet);fabFill=Bar(panel,0,247,984,BastionPalette.Tint(BastionResourceKind.Fabrication));
   string[] toolNames={"ORDNANCE","AEGIS","LEGION","SKIRMISHER"},toolAssets={"ordnance","aegis","legion","skirmisher"};
   for(int branch=0;branch<4;branch++)
   {
    // selected copies the loop value so each button's lambda captures its own branch. The four
    // columns sit 258 apart at -387, -129, 129 and 387.
    int selected=branch;float x=-387+branch*258;
    Image(panel,x,13,242,434,new Color(.032f,.059f,.089f,.95f));
    Image(panel,x,173,228,112,Color.white,"art_"+toolAssets[branch]);
    Frame(panel,x,173,230,114,new Color(.40f,.60f,.78f,.55f));
    Image(panel,x,229,238,1,new Color(.48f,.66f,.8f,.55f));
    Image(panel,x,66,212,1,new Color(.21f,.34f,.46f,.65f));
    Label(panel,toolNames[branch],x,101,212,28,19,Color.white);rankLabels[branch]=Label(panel,"",x,79,212,18,10.5f,Quiet);
    for(int rank=0;rank<3;rank++){
     // Rank rows run down in 51-unit steps, at y 48, -3 and -54.
     rankPips[branch,rank]=Image(panel,x-101,48-rank*51,3,37,Quiet);
     tiers[branch,rank]=Label(panel,"",x+7,48-rank*51,197,46,13,Quiet,true);
    }
    buys[branch*2]=Button(panel,"",x,-134,212,35,()=>Purchase(selected,0,false),out buyLabels[branch*2]);
    buys[branch*2+1]=Button(panel,"",x,-175,212,31,()=>Purchase(selected,1,false),out buyLabels[branch*2+1]);
   }
   Label(panel,"LEGION LOADOUT",-398,-222,206,20,12,Quiet);
   for(int slot=0;slot<3;slot++)
   {
    int selected=slot;float x=(slot-1)*330;
    // Each click asks for the next unit kind in that slot, wrapping around: kind 3 becomes 0.
    unitButtons[slot]=Button(panel,"",x,-259,310,48,()=>{if(c)Purchase(selected,(c.Bank.Loadout[selected]+1)%4,true);},out unitLabels[slot]);
    unitLabels[slot].rectTransform.anchoredPosition=new Vector2(26,0);unitLabels[slot].rectTransform.sizeDelta=new Vector2(234,46);
    unitArt[slot]=Image(unitButtons[slot].transform,-120,0,58,43,Color.white,"hud_unit_guardian");
   }
   Button(panel,"CLOSE",405,-314,174,33,()=>SetOpen(false),out _);
   Label(panel,"Upgrades persist for this run. Deploy to purchase or change units.",-101,-314,760,28,12,Quiet);
   // Starts hidden to match open being false.
   panel.gameObject.SetActive(false);
  }
  /// <summary>
  /// Does nothing unless the local player has authority and the body is sieged and not deploying.
  /// It only submits a request, and no bank value is changed here.
  /// </summary>
  void Purchase(int branch,int choice,bool loadout){if(!c||!c.Body.hasEffectiveAuthority||!c.Sieged||c.Deploying)return;c.Requests?.Submit(loadout?BastionRequestKind.Loadout:BastionRequestKind.Purchase,default,false,0,branch,choice);}
  /// <summary>
  /// Opening picks the event system whose local user's cached body is this controller's body and
  /// raises its cursorOpenerCount. Closing lowers that count, never below zero, and forgets the
  /// event system.
  /// </summary>
  void SetOpen(bool value){if(open==value)return;open=value;if(panel)panel.gameObject.SetActive(value);
   if(value){cursor=MPEventSystem.readOnlyInstancesList.FirstOrDefault(e=>e.localUser!=null&&e.localUser.cachedBody==c.Body);if(cursor)cursor.cursorOpenerCount++;}
   else if(cursor){cursor.cursorOpenerCount=Mathf.Max(0,cursor.cursorOpenerCount-1);cursor=null;}}
  /// <summary>
  /// Because Bar pivots the fill on its left edge, this sets the visible width as a share of the
  /// full width, clamped to 0 to 1.
  /// </summary>
  static void Fill(Image image,float width,float value){image.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,width*Mathf.Clamp01(value));}
  void Update()
  {
   c=hud&&hud.targetBodyObject?hud.targetBodyObject.GetComponent<BastionController>():null;
   // With no controller, a dead body or no run, everything is hidden and the panel is closed,
   // before any bank access.
   if(!c||!c.Alive||!Run.instance)
   {
    if(root)root.gameObject.SetActive(false);if(factory)factory.gameObject.SetActive(false);SetOpen(false);return;
   }
   // Building waits until the HUD's mainContainer exists; until then Update returns each frame.
   if(!root)
   {parent=hud.mainContainer?hud.mainContainer.GetComponent<RectTransform>():null;if(!parent)return;Build();}
   root.gameObject.SetActive(true);if(factory)factory.gameObject.SetActive(true);
   if(c.Body.hasEffectiveAuthority&&BastionPlugin.EngineeringKey.Value.IsDown())SetOpen(!open);
   if(open&&Input.GetKeyDown(KeyCode.Escape))SetOpen(false);
   var bank=c.Bank;
   // Smoothing that does not depend on frame rate. At 60 fps, dt≈0.0167 and the weight is ≈0.21
   // per frame. Unscaled time keeps it moving while time scale is zero.
   float weight=1-Mathf.Exp(-14*Time.unscaledDeltaTime);
   shownAmmo=Mathf.Lerp(shownAmmo,bank.Ammo/bank.Capacity,weight);
   shownFuel=Mathf.Lerp(shownFuel,bank.Thruster.Fraction,weight);
   bool defense=c.Sieged&&bank.DefenseTime>0;chrome.SetAccent(defense?Gold:BastionModel.Blue);
   portrait.sprite=BastionContent.Icon(c.Sieged?"hud_siege":"hud_mobile");
   title.text=c.Deploying?"RECONFIGURING":c.Sieged?"SIEGE / MISSILE BATTERY":"FLIGHT / THRUSTER RESERVE";
   ammo.text=c.Sieged?$"{Mathf.FloorToInt(bank.Ammo):00}<size=14> / {bank.Capacity}</size>":$"{Mathf.RoundToInt(bank.Thruster.Fraction*100):00}<size=14>%</size>";
   // Progress inside the heavy-missile cycle: with heavyEvery 5 and sequence 12, progress is 2 and
   // the feed shows "HEAVY IN 3".
   int heavyEvery=bank.HeavyEvery(false),heavyProgress=bank.MissileSequence%heavyEvery;
   ammoFill.Set(c.Sieged?shownAmmo:shownFuel,c.Sieged?BastionResourceKind.Missiles:BastionResourceKind.Fuel,c.Sieged?bank.Capacity:1);
   // Sieged, the thin bar shows heavy-cycle progress; in flight it shows the missile stockpile.
   secondaryFill.Set(c.Sieged?(float)heavyProgress/heavyEvery:shownAmmo,c.Sieged?BastionResourceKind.Heavy:BastionResourceKind.Missiles,c.Sieged?heavyEvery:bank.Capacity);
   ammo.color=BastionPalette.Tint(c.Sieged?BastionResourceKind.Missiles:BastionResourceKind.Fuel);
   feed.text=c.Sieged?$"RELOAD {bank.AmmoRate(true):0.#}/s  /  HEAVY IN {heavyEvery-heavyProgress}":bank.Thruster.Exhausted?"RELEASE SECONDARY TO REARM":$"MISSILE STOCKPILE {Mathf.FloorToInt(bank.Ammo)}/{bank.Capacity}";
   var lance=c.GetComponent<BastionLaserTracker>();
   system.text=c.Sieged?(bank.Laser<=0?(lance&&lance.Target?"LANCE LOCKED":"NO LANCE TARGET"):$"LANCE RECHARGE {bank.Laser:0.0}s")+(defense?$"  /  AEGIS {bank.DefenseTime:0.0}s":""):bank.RedlineTime>0?$"BLUE SHIFT {bank.RedlineTime:0.0}s":c.Boosting?"BOOST ACTIVE":bank.Thruster.Exhausted?"THRUSTERS EXHAUSTED":"FLIGHT SYSTEMS READY";
   system.color=defense?Gold:Ready;
   // need becomes the cheapest cost among branches below rank 3. If every branch is at rank 3, it
   // stays int.MaxValue and marks the bank complete.
   int need=int.MaxValue;
   for(int i=0;i<4;i++)if(bank.Ranks[i]<3)need=Mathf.Min(need,BastionBank.Cost(bank.Ranks[i]));
   bool complete=need==int.MaxValue;
   bool paused=c.Sieged&&!BastionController.RunTimerAdvancing;
   shownFab=Mathf.Lerp(shownFab,complete||need<=0?1:Mathf.Clamp01(bank.Fabrication/need),weight);
   factoryFill.Set(shownFab,BastionResourceKind.Fabrication,1);
   currency.text=$"{Mathf.FloorToInt(bank.Fabrication)}<size=10> FAB</size>";
   factoryRate.text=!c.Sieged?"STANDBY":paused?"PAUSED":$"{BastionBank.IdleFabricationPerMinute}–{BastionBank.CombatFabricationPerMinute}/min";
   factoryStatus.text=complete?"ALL SYSTEMS UPGRADED":bank.Fabrication>=need?"UPGRADE AVAILABLE":$"NEXT UPGRADE  {need} FAB";
   factoryStatus.color=!complete&&bank.Fabrication>=need?Ready:Quiet;
   key.text=$"[{BastionPlugin.EngineeringKey.Value}] ENGINEERING";
   // Runs after the system text is set, so an active controller notice replaces it in gold until
   // NoticeUntil passes.
   if(Time.unscaledTime<c.NoticeUntil){system.text=c.Notice;system.color=Gold;}
   // Re-layout is throttled to four times a second.
   if(Time.unscaledTime>=nextLayout){nextLayout=Time.unscaledTime+.25f;Position();}
   // Everything below fills only the engineering panel, so it is skipped while the panel is
   // closed.
   if(!open)return;
   header.text=$"ENGINEERING   <size=19><color=#91D766>{Mathf.FloorToInt(bank.Fabrication)} FABRICATION</color></size>";
   notice.text=!c.Sieged?$"FLIGHT / Deploy within {BastionBalance.Get(BastionSetting.DeployHeight):0.#}m of solid ground to purchase.":!BastionController.RunTimerAdvancing?"RUN TIMER PAUSED / Fabrication income paused.":$"{BastionBank.IdleFabricationPerMinute} FAB/min idle  /  {BastionBank.CombatFabricationPerMinute} FAB/min in combat  /  upgrades persist between stages";
   // The cheapest next upgrade found above sets the panel bar too; a complete bank or a cost of
   // zero or less fills it instead of dividing.
   Fill(fabFill,984,complete||need<=0?1:bank.Fabrication/need);
   var texts=BastionBalanceText.UpgradeCards;
   for(int branch=0;branch<4;branch++)
   {
    // cost is the price of this branch's next rank.
    int rank=bank.Ranks[branch],cost=BastionBank.Cost(rank);
    // In the first two branches, the third upgrade (from rank 2) offers two options, one for each
    // buy button.
    bool choice=rank==2&&branch<2;
    rankLabels[branch].text=rank==3?"FULLY UPGRADED":$"RANK {rank} / 3";
    for(int i=0;i<3;i++){tiers[branch,i].text=texts[branch,i];tiers[branch,i].color=i<rank?Color.white:i==rank?Ready:Quiet;rankPips[branch,i].color=i<rank?BastionModel.Blue:i==rank?Color.white:new Color(.16f,.24f,.33f);}
    // Once a choice branch is complete, its third row shows the option that was picked instead of
    // the generic card text.
    if(rank==3&&branch<2)tiers[branch,2].text=BastionBalanceText.UpgradeChoice(branch,bank.Choices[branch]);
    buyLabels[branch*2].text=rank==3?"COMPLETE":choice?(branch==0?"WARHEADS":"HARDENING")+" / "+cost+" FAB":$"UPGRADE / {cost} FAB";
    buys[branch*2].interactable=c.Sieged&&!c.Deploying&&rank<3&&bank.Fabrication>=cost;
    buys[branch*2+1].gameObject.SetActive(choice);buyLabels[branch*2+1].text=(branch==0?"ION LANCE":"RENEWAL")+" / "+cost+" FAB";buys[branch*2+1].interactable=buys[branch*2].interactable;
   }
   for(int slot=0;slot<3;slot++)
   {
    // Slots at or above bank.Slots read as locked and are greyed out.
    int kind=Mathf.Clamp(bank.Loadout[slot],0,3);unitLabels[slot].text=bank.Slots>slot?$"SLOT {slot+1} / {UnitNames[kind]}  ›\n<size=10>{BastionUnitRules.RoleSummary((BastionUnitKind)kind)}</size>":$"SLOT {slot+1} / LOCKED";
    unitArt[slot].sprite=BastionContent.Icon("hud_unit_"+UnitAssets[kind]);unitArt[slot].color=bank.Slots>slot?Color.white:new Color(.30f,.35f,.40f);
    // Changing units also needs branch 2 (LEGION) at rank 2 or higher.
    unitButtons[slot].interactable=c.Sieged&&!c.Deploying&&bank.Slots>slot&&bank.Ranks[2]>=2;
   }
  }
  /// <summary>
  /// Climbs frame upward until it contains target; it starts from target's parent when frame is
  /// null. Calling it for several targets leaves their nearest common ancestor.
  /// </summary>
  static void CommonFrame(Transform target,ref Transform frame){if(!target)return;if(!frame)frame=target.parent;while(frame&&!target.IsChildOf(frame)){frame=frame.parent;}}
  RectTransform CombatFrame()
  {
   Transform frame=null;
   if(hud.skillIcons!=null)foreach(var icon in hud.skillIcons)if(icon)CommonFrame(icon.transform,ref frame);
   if(hud.equipmentIcons!=null)foreach(var icon in hud.equipmentIcons)if(icon)CommonFrame(icon.transform,ref frame);
   // Falls back to mainContainer when no icon gave a shared ancestor.
   return frame as RectTransform??parent;
  }
  /// <summary>
  /// Turns the rect's four world corners into an axis-aligned box in space's local coordinates.
  /// </summary>
  HudPlacement.Box Bounds(RectTransform rect,RectTransform space){rect.GetWorldCorners(corners);var first=space.InverseTransformPoint(corners[0]);var b=new HudPlacement.Box(first.x,first.y,first.x,first.y);for(int i=1;i<4;i++){var p=space.InverseTransformPoint(corners[i]);b.Left=Mathf.Min(b.Left,p.x);b.Right=Mathf.Max(b.Right,p.x);b.Bottom=Mathf.Min(b.Bottom,p.y);b.Top=Mathf.Max(b.Top,p.y);}return b;}
  readonly Vector3[] corners=new Vector3[4];
  /// <summary>
  /// The first active rect sets the starting box and the tilt, which is its rotation relative to
  /// space clamped to ±12 degrees. Later rects only widen the box.
  /// </summary>
  void Include(RectTransform rect,RectTransform space,ref bool found,ref HudPlacement.Box bounds,ref float angle)
  {
   if(!rect||!rect.gameObject.activeInHierarchy)return;var item=Bounds(rect,space);
   if(!found){bounds=item;angle=Mathf.Clamp(Mathf.DeltaAngle(space.eulerAngles.z,rect.eulerAngles.z),-12,12);found=true;return;}
   bounds.Left=Mathf.Min(bounds.Left,item.Left);bounds.Right=Mathf.Max(bounds.Right,item.Right);bounds.Bottom=Mathf.Min(bounds.Bottom,item.Bottom);bounds.Top=Mathf.Max(bounds.Top,item.Top);
  }
  void AlignFactory()
  {
   // Fixed dimensions are used instead of the factory rect: 161.28 by 67.68.
   if(!factory||!root)return;const float width=168*.96f,height=70.5f*.96f;
   factory.localScale=Vector3.one*HudPlacement.FactoryScale;
   // In root's local space, this puts the module left of root beyond ModuleGap, with its bottom at
   // root's bottom edge.
   factory.anchoredPosition=new Vector2(-root.rect.width*.5f-HudPlacement.ModuleGap-width*.5f,-root.rect.height*.5f+height*.5f);
  }
  void Position()
  {
   // Reparents root only when the shared icon ancestor has changed.
   var space=CombatFrame();if(root.parent!=space)root.SetParent(space,false);
   bool found=false;HudPlacement.Box b=default;float angle=0;
   if(hud.skillIcons!=null)foreach(var icon in hud.skillIcons)if(icon)Include(icon.transform as RectTransform,space,ref found,ref b,ref angle);
   if(hud.equipmentIcons!=null)foreach(var icon in hud.equipmentIcons)if(icon)Include(icon.transform as RectTransform,space,ref found,ref b,ref angle);
   // Fits the panel with a 16-unit margin and never enlarges it: a 1920x1080 parent gives 1, and
   // 800x600 gives min(768/1040, 568/680)≈0.738.
   var pr=parent.rect;panel.localScale=Vector3.one*Mathf.Min(1,Mathf.Min((pr.width-32)/1040,(pr.height-32)/680));
   // Scales the module so it is as wide as the icon group, with 0.01 as the lowest scale; with no
   // icons it stays at 1.
   var p=Bounds(parent,space);float scale=found?Mathf.Max(.01f,(b.Right-b.Left)/HudPlacement.CombatWidth):1;
   // Default spot when no icons are found: 24 units in from the parent's right edge and 235 above
   // its bottom. AboveSkills replaces it when icons exist.
   float w=HudPlacement.CombatWidth*scale,h=HudPlacement.CombatHeight*scale,x=p.Right-w*.5f-24,y=p.Bottom+235;
   if(found)HudPlacement.AboveSkills(p,b,w,h,angle,out x,out y);
   root.localScale=Vector3.one*scale;root.localRotation=Quaternion.Euler(0,0,angle);root.localPosition=new Vector3(x,y,0);
   AlignFactory();
  }
  void OnDisable(){SetOpen(false);if(root)root.gameObject.SetActive(false);if(factory)factory.gameObject.SetActive(false);}
  /// <summary>
  /// Destroys the created objects here, since the panel hangs from mainContainer rather than from
  /// this component.
  /// </summary>
  void OnDestroy(){SetOpen(false);if(root)Destroy(root.gameObject);if(factory)Destroy(factory.gameObject);if(panel)Destroy(panel.gameObject);}
 }
}
