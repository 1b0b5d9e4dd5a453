/*
 * Builds and registers a flying survivor with a mobile form and a siege form through R2API, plus
 * four drone-based helper units. Create runs once, in a fixed order: sprites and buffs first, then
 * language tokens, entity states, the body cloned from Huntress, the skills, a monster master, the
 * select-screen display and the SurvivorDef, and finally CreateUnits. Icon caches sprites loaded
 * from embedded PNGs and is shared by the portrait, buffs, skills and passive. The static fields
 * hold the results so other code can reach the body prefab, unit masters, buffs and both skill
 * sets after Create has run.
 */
using EntityStates;
using HG.BlendableTypes;
using KinematicCharacterController;
using MonoMod.Cil;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace IvoryBastion
{
    internal static class BastionContent
    {
        /// <summary>
        /// Blocks on the Addressables handle through WaitForCompletion and returns the loaded
        /// asset.
        /// </summary>
        internal static T Load<T>(string key) where T:UnityEngine.Object => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        internal static GameObject BodyPrefab;
        /// <summary>
        /// Filled by CreateUnits, one master per unit kind, with the index matching the value of
        /// the cast BastionUnitKind.
        /// </summary>
        internal static readonly GameObject[] UnitMasters=new GameObject[4];
        internal static Sprite Portrait;
        internal static BuffDef Anchored,Overcharged,Redline,FlightShield,AegisBarrier;
        /// <summary>
        /// Both arrays use slot order primary, secondary, utility, special. Create puts only the
        /// Mobile entries into the skill slots. The Siege entries are created and registered in the
        /// same order.
        /// </summary>
        internal static readonly SkillDef[] Mobile=new SkillDef[4],Siege=new SkillDef[4];

        internal static void Create()
        {
            Portrait=Icon("portrait");
            // Each BuffDef comes from Buff, so its name gets the "Bastion" prefix and its colour
            // starts as white. Some colours are overridden right after creation.
            Anchored=Buff("Anchored","buff_deployed");Overcharged=Buff("Overcharged","buff_aegis");
            Overcharged.buffColor=new Color(1f,0.82f,0.12f);Redline=Buff("Blue Shift","buff_shift");
            FlightShield=Buff("Seraph Shield","buff_seraphshield");FlightShield.buffColor=Color.white;
            AegisBarrier=Buff("Aegis Barrier","buff_aegisbarrier");AegisBarrier.buffColor=Color.white;
            // The token keys are the buff names as Buff built them, for example "BastionAegis
            // Barrier" and "BastionAegis Barrier_DESCRIPTION". They must therefore follow the Buff
            // calls.
            LanguageAPI.Add(AegisBarrier.name,"Aegis Barrier");
            LanguageAPI.Add(AegisBarrier.name+"_DESCRIPTION","Independent, decaying Aegis barrier. Absorbs damage before Seraph Shield. Hits stopped by Aegis do not delay Seraph recharge.");
            LanguageAPI.Add(FlightShield.name,"Seraph Shield");
            LanguageAPI.Add(FlightShield.name+"_DESCRIPTION","Independent shield with its own charge, damage reduction and recharge. Barrier absorbs damage first. Item shields and healing do not refill it.");
            Language();

            // Every state type that the skills and state machines below refer to is registered
            // with R2API here, before the prefab and skill defs point at it.
            ContentAddition.AddEntityState<BastionBoost>(out _);ContentAddition.AddEntityState<BastionMain>(out _);
            ContentAddition.AddEntityState<BastionPrimary>(out _);ContentAddition.AddEntityState<BastionShot>(out _);
            ContentAddition.AddEntityState<BastionSecondary>(out _);ContentAddition.AddEntityState<BastionSpecial>(out _);
            ContentAddition.AddEntityState<BastionTransform>(out _);ContentAddition.AddEntityState<BastionPurchase>(out _);
            ContentAddition.AddEntityState<BastionDeath>(out _);
            ContentAddition.AddEntityState<BastionRequestBatch>(out _);

            // The third argument of InstantiateClone asks R2API to register the clone for
            // networking.
            BodyPrefab=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Huntress/HuntressBody.prefab"),"IvoryBastionBody",true);
            var body=BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken="BASTION_NAME";body.subtitleNameToken="BASTION_SUBTITLE";body.portraitIcon=Portrait.texture;
            body.bodyColor=new Color(0.8f,0.9f,1f);
            body.baseMaxHealth=100f;body.levelMaxHealth=30f;body.baseArmor=0f;body.baseRegen=1f;body.levelRegen=.2f;
            // The sprint multiplier of 10/7 gives a sprint speed of 14 × 10/7 = 20.
            body.baseDamage=12f;body.levelDamage=2.4f;body.baseMoveSpeed=14f;body.sprintingSpeedMultiplier=10f/7f;
            body.baseJumpPower=12f;body.baseJumpCount=1;body.autoCalculateLevelStats=true;
            // Passing true also reaches inactive children, so every footstep handler on the model
            // is disabled.
            foreach(var footstep in BodyPrefab.GetComponentsInChildren<FootstepHandler>(true))footstep.enabled=false;
            // DestroyImmediate removes the tracker at once, so no later lookup on the prefab still
            // finds it.
            var tracker=BodyPrefab.GetComponent<HuntressTracker>();if(tracker)UnityEngine.Object.DestroyImmediate(tracker);
            var death=BodyPrefab.GetComponent<CharacterDeathBehavior>();
            if(death)death.deathState=BastionStateType.For<BastionDeath>();
            var deathLocator=BodyPrefab.GetComponent<ModelLocator>();
            // The model stays attached to the body on death and no corpse is left. This is
            // combined with the BastionDeath state set above.
            deathLocator.dontReleaseModelOnDeath=true;deathLocator.preserveModel=false;deathLocator.noCorpse=true;
            BodyPrefab.AddComponent<BastionController>();BodyPrefab.AddComponent<BastionLaserTracker>();BodyPrefab.AddComponent<BastionEngine>();
            BodyPrefab.AddComponent<BastionAegisVisual>();BodyPrefab.AddComponent<BastionShieldVisual>();
            // Both branches read modelTransform, so the cloned body needs a ModelLocator with a
            // model. Build receives the body's model object and the CharacterBody.
            BodyPrefab.AddComponent<BastionThrusterVisual>();BodyPrefab.AddComponent<BastionSiegeThrusters>();BastionModel.Build(body.modelLocator?body.modelLocator.modelTransform.gameObject:BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject,body);
            // Only the machine named "Body" gets BastionMain as its main state. Other machines
            // keep their states.
            foreach(var machine in BodyPrefab.GetComponents<EntityStateMachine>())if(machine.customName=="Body")machine.mainStateType=BastionStateType.For<BastionMain>();
            // Adds two more machines, both idle at start and at rest. The BOOST skill names
            // "Thruster" as its activation machine, so that machine must exist.
            var thruster=BodyPrefab.AddComponent<EntityStateMachine>();
            thruster.customName="Thruster";thruster.initialStateType=thruster.mainStateType=new SerializableEntityStateType(typeof(Idle));
            var requests=BodyPrefab.AddComponent<EntityStateMachine>();
            requests.customName="BastionRequests";requests.initialStateType=requests.mainStateType=new SerializableEntityStateType(typeof(Idle));
            BodyPrefab.AddComponent<BastionRequests>();BodyPrefab.AddComponent<BastionBalanceBody>();
            var networkedStates=BodyPrefab.GetComponent<NetworkStateMachine>();
            // NetworkStateMachine keeps its machines in a private array. The two new machines are
            // appended to the existing entries by reflection so they are networked like the
            // others. This must run after both AddComponent calls.
            var stateMachines=typeof(NetworkStateMachine).GetField("stateMachines",BindingFlags.NonPublic|BindingFlags.Instance);
            stateMachines.SetValue(networkedStates,((EntityStateMachine[])stateMachines.GetValue(networkedStates)).Concat(new EntityStateMachine[]{thruster,requests}).ToArray());

            // Cooldowns are in seconds. BOOST uses the Thruster machine and every other skill uses
            // Weapon, so BOOST can run alongside a weapon skill.
            Mobile[0]=Skill<BastionPrimary>(BastionAction.Pistol,"NEEDLE","pistol",0f,"Weapon",false);
            Mobile[1]=Skill<BastionBoost>(BastionAction.Boost,"BOOST","slip",2f,"Thruster",true);
            // DEPLOY and PACK share the same state, icon and mode-switch cooldown. They differ
            // only in their tokens and skill names.
            Mobile[2]=Skill<BastionTransform>(BastionAction.Transform,"DEPLOY","deploy",BastionDefenseRules.ModeSwitchCooldown,"Weapon",true);
            Mobile[3]=Skill<BastionSpecial>(BastionAction.Redline,"REDLINE","redline",40f,"Weapon",true);
            Siege[0]=Skill<BastionPrimary>(BastionAction.Laser,"LANCE","laser",5f,"Weapon",false);
            Siege[1]=Skill<BastionSecondary>(BastionAction.Protocol,"PROTOCOL","protocol",18f,"Weapon",true);
            Siege[2]=Skill<BastionTransform>(BastionAction.Transform,"PACK","deploy",BastionDefenseRules.ModeSwitchCooldown,"Weapon",true);
            Siege[3]=Skill<BastionSpecial>(BastionAction.Saturation,"SATURATION","saturation",60f,"Weapon",true);
            // Each slot gets its own one-variant family through Assign before AddBody registers
            // the prefab.
            var locator=BodyPrefab.GetComponent<SkillLocator>();Assign(locator.primary,Mobile[0]);Assign(locator.secondary,Mobile[1]);
            Assign(locator.utility,Mobile[2]);Assign(locator.special,Mobile[3]);
            locator.passiveSkill.enabled=true;locator.passiveSkill.skillNameToken="BASTION_PASSIVE_NAME";
            locator.passiveSkill.skillDescriptionToken="BASTION_PASSIVE_DESCRIPTION";locator.passiveSkill.icon=Icon("factory");
            ContentAddition.AddBody(BodyPrefab);
            // The Huntress monster master is cloned and pointed at the new body, giving an
            // AI-driven master for it.
            var master=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/HuntressMonsterMaster"),"IvoryBastionMonsterMaster",true);
            master.GetComponent<CharacterMaster>().bodyPrefab=BodyPrefab;ContentAddition.AddMaster(master);
            // The display clone passes false, so it is not registered for networking.
            var display=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Huntress/HuntressDisplay.prefab"),"IvoryBastionDisplay",false);
            // Build receives null instead of a CharacterBody for the display model, and falls back
            // to the display root when no CharacterModel is found.
            var displayModel=display.GetComponentInChildren<CharacterModel>();BastionModel.Build(displayModel?displayModel.gameObject:display,null);
            var survivor=ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName="IvoryBastion";survivor.bodyPrefab=BodyPrefab;survivor.displayPrefab=display;survivor.descriptionToken="BASTION_DESCRIPTION";
            survivor.outroFlavorToken="BASTION_OUTRO";survivor.mainEndingEscapeFailureFlavorToken="BASTION_FAILURE";
            // The survivor takes the body's colour and sorts at position 103 in the survivor list.
            survivor.primaryColor=body.bodyColor;survivor.desiredSortPosition=103f;ContentAddition.AddSurvivorDef(survivor);
            CreateUnits();
        }

        private static void CreateUnits()
        {
            // Each pass clones both the Drone1Master template and its body prefab, then links the
            // cloned master to the cloned body.
            var prefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/Drone1Master");
            for(int i=0;i<4;i++)
            {
                // The unit kind is cast from the index, so BastionUnitKind must define values 0 to
                // 3 and their names become the prefab names.
                var master=PrefabAPI.InstantiateClone(prefab,"Bastion"+((BastionUnitKind)i)+"Master",true);
                var body=PrefabAPI.InstantiateClone(prefab.GetComponent<CharacterMaster>().bodyPrefab,"Bastion"+((BastionUnitKind)i)+"Body",true);
                // Units get 400 health and 9 damage, with no level growth. Armor is taken from
                // BastionUnitRules per kind.
                var unitBody=body.GetComponent<CharacterBody>();unitBody.baseNameToken="BASTION_UNIT_"+i;unitBody.baseMaxHealth=400f;unitBody.levelMaxHealth=0f;
                unitBody.baseDamage=9f;unitBody.levelDamage=0f;unitBody.baseArmor=BastionUnitRules.Armor((BastionUnitKind)i);unitBody.levelArmor=0f;
                body.AddComponent<BastionUnit>().Kind=(BastionUnitKind)i;
                body.AddComponent<BastionBalanceBody>();
                // Setting every AI skill driver to SkillSlot.None stops the cloned drone drivers
                // from activating any skill slot.
                foreach(var ai in master.GetComponents<AISkillDriver>())ai.skillSlot=SkillSlot.None;
                master.GetComponent<CharacterMaster>().bodyPrefab=body;UnitMasters[i]=master;
                ContentAddition.AddBody(body);ContentAddition.AddMaster(master);
            }
        }

        /// <summary>
        /// Builds and registers one BastionSkillDef. For example,
        /// Skill&lt;BastionBoost&gt;(Boost,"BOOST","slip",2f,"Thruster",true) gives skillName
        /// "BastionBOOST", tokens BASTION_BOOST_NAME/DESCRIPTION, the "slip" icon, 3 max stock,
        /// Skill priority and a 2s recharge.
        /// </summary>
        private static SkillDef Skill<T>(BastionAction action,string token,string icon,float cooldown,string machine,bool press)where T:EntityState
        {
            var skill=ScriptableObject.CreateInstance<BastionSkillDef>();
            skill.Action=action;skill.name=skill.skillName="Bastion"+token;skill.skillNameToken="BASTION_"+token+"_NAME";
            skill.skillDescriptionToken="BASTION_"+token+"_DESCRIPTION";skill.icon=Icon(icon);skill.activationState=BastionStateType.For<T>();
            skill.activationStateMachineName=machine;
            // Pistol and Laser can be interrupted by anything. Every other action has Skill
            // priority.
            skill.interruptPriority=action==BastionAction.Pistol||action==BastionAction.Laser?InterruptPriority.Any:InterruptPriority.Skill;
            skill.baseRechargeInterval=cooldown;skill.baseMaxStock=action==BastionAction.Boost?3:1;
            // Because requiredStock and stockToConsume are zero, the base SkillDef rules neither
            // need nor spend stock on activation. A rechargeStock of 1 adds one charge per
            // interval.
            skill.requiredStock=0;skill.stockToConsume=0;skill.rechargeStock=1;
            // fullRestockOnAssign is false, so assigning a skill to a slot does not refill its
            // stock.
            skill.fullRestockOnAssign=false;skill.mustKeyPress=press;skill.cancelSprintingOnActivation=false;skill.canceledFromSprinting=false;
            // Transform is the only action not marked as a combat skill. Every skill carries the
            // Agile keyword.
            skill.isCombatSkill=action!=BastionAction.Transform;skill.keywordTokens=new[]{"KEYWORD_AGILE"};
            ContentAddition.AddSkillDef(skill);return skill;
        }

        /// <summary>
        /// Wraps one skill in a new single-variant family, named for example "BastionNEEDLEFamily".
        /// It then writes the family into GenericSkill's _skillFamily field by reflection, because
        /// the slot is already on the cloned prefab.
        /// </summary>
        private static void Assign(GenericSkill slot,SkillDef skill)
        {
            var family=ScriptableObject.CreateInstance<SkillFamily>();family.name=skill.skillName+"Family";
            family.variants=new[]{new SkillFamily.Variant{skillDef=skill,viewableNode=new ViewablesCatalog.Node(skill.skillName,false,null)}};
            typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public).SetValue(slot,family);
            ContentAddition.AddSkillFamily(family);
        }

        /// <summary>
        /// The caller sets a colour other than white after this returns, as Create does for
        /// Overcharged.
        /// </summary>
        private static BuffDef Buff(string name,string icon)
        {
            var buff=ScriptableObject.CreateInstance<BuffDef>();buff.name="Bastion"+name;buff.buffColor=Color.white;
            buff.iconSprite=Icon(icon);ContentAddition.AddBuffDef(buff);return buff;
        }

        /// <summary>
        /// Keyed by the resource name, so names used more than once, such as "deploy", share one
        /// Sprite and one texture.
        /// </summary>
        private static readonly Dictionary<string,Sprite> icons=new Dictionary<string,Sprite>();

        /// <summary>
        /// Returns a cached sprite, or loads "IvoryBastion.assets.&lt;name&gt;.png" from the
        /// assembly's embedded resources. The first call for each name builds the texture.
        /// </summary>
        internal static Sprite Icon(string name)
        {
            if(icons.TryGetValue(name,out var sprite))return sprite;
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("IvoryBastion.assets."+name+".png"))
            {
                // A missing resource throws with the name. Nothing is cached, so the next call for
                // that name tries again.
                if(stream==null)throw new FileNotFoundException(name);
                // The buffer is sized from the stream length and filled in a single Read call.
                var data=new byte[stream.Length];stream.Read(data,0,data.Length);
                // Names ending in "_surface" or "_emission" get mipmaps, trilinear filtering and
                // anisoLevel 4. Any other name, such as "portrait", gets bilinear filtering
                // without mipmaps.
                bool surface=name.EndsWith("_surface")||name.EndsWith("_emission");
                // The 2×2 size is only an initial value. LoadImage resizes the texture to the
                // decoded image.
                var texture=new Texture2D(2,2,TextureFormat.RGBA32,surface) {
                    filterMode=surface?FilterMode.Trilinear:FilterMode.Bilinear,
                    wrapMode=TextureWrapMode.Clamp
                };ImageConversion.LoadImage(texture,data);
                if(surface)texture.anisoLevel=4;
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(0.5f,0.5f),100f);
                // Apply updates mipmaps only for surface textures. Its second argument makes the
                // texture no longer readable, so CPU-side pixel reads fail afterwards.
                texture.Apply(surface,true);icons[name]=sprite;return sprite;
            }
        }

        /// <summary>
        /// Registers every fixed English token. Skill tokens go through Token, which builds the
        /// same BASTION_&lt;token&gt;_NAME/DESCRIPTION keys that Skill assigns.
        /// </summary>
        private static void Language()
        {
            LanguageAPI.Add("BASTION_NAME","Ivory Bastion");LanguageAPI.Add("BASTION_SUBTITLE","The Unfolding Arsenal");
            LanguageAPI.Add("BASTION_DESCRIPTION","A small aerial skirmisher unfolds into an immobile missile fortress.\n\n< ! > Mobile: rapid pistols, held Thruster Boost and Blue Shift overdrive.\n\n< ! > Siege: tap primary for a laser, hold for homing missiles. Protocol protects and doubles missile production for 6s.\n\n< ! > Produce Fabrication while deployed and the run timer advances; buy run upgrades through the Engineering panel. Both forms retain independent cooldowns.");
            LanguageAPI.Add("BASTION_OUTRO","...and so she left, carrying an army within.");
            LanguageAPI.Add("BASTION_FAILURE","...and so she vanished, the last battery falling silent.");
            LanguageAPI.Add("BASTION_PASSIVE_NAME","Autonomous Foundry");
            LanguageAPI.Add("BASTION_PASSIVE_DESCRIPTION","Mobile: fast flight, <style=cIsHealing>15% health shield / 50% reduction</style>. Siege: <style=cIsHealing>50% health shield / 50% reduction</style>. Only innate shield grants this reduction. Refill in 2s after 7s mobile / 4s siege without damage reaching shield or health; barrier protects recharge. Packing refills mobile shield. Siege produces missiles, a Sentinel and Fabrication for run upgrades.");
            Token("NEEDLE","Needlefire","Agile. Fire six rounds per second for <style=cIsDamage>90% damage</style> each. Every two damaging hits load <style=cIsUtility>one siege missile</style>. 45m range.");
            Token("BOOST","Thruster Boost","Hold secondary for <style=cIsUtility>+100% movement speed</style> while freely steering and firing. Three seconds of reserve (five with Thruster Tank); refills in two seconds after 0.25s without boosting. Release after exhausting the reserve. No invulnerability.");
            Token("DEPLOY","Deploy Fortress","Unfold into an immobile fortress <style=cIsUtility>within 6m of solid ground</style>. 0.8s deployment; adjusts above clutter without exceeding the height limit. Larger hitbox and 360-degree aiming. 6s mode-switch cooldown.");
            Token("PACK","Pack Up","Retract into mobile form in 0.25s and instantly restore the innate flight shield. Preserve health, missiles, units and upgrades. 6s mode-switch cooldown.");
            Token("REDLINE","Blue Shift","For 8s gain <style=cIsDamage>60% attack speed</style>, 30% flight speed and doubled thruster recharge. Restore half the thruster reserve. Mobile only; 40s cooldown.");
            Token("LANCE","Ion Lance / Missile Battery","Tap: lock onto a visible enemy within <style=cIsUtility>120m</style> and fire a piercing <style=cIsDamage>900% laser</style> with an <style=cIsUtility>8m impact blast</style>, 5s recharge. No target: cooldown saved. Each enemy is hit once. Hold: five homing missiles/second for <style=cIsDamage>130%</style> each in a 5m radius. Every eighth is a <style=cIsDamage>450% warhead</style> with a 10m radius (every sixth with Warhead System).");
            Token("PROTOCOL","Aegis Protocol","Gain <style=cIsHealing>40% max health as barrier</style>. For 6s heal 18% max health and <style=cIsHealing>reduce damage by 35%</style>. Stacks with the siege shield for 67.5% total reduction. Barrier protects shield recharge. <style=cIsUtility>Double missile production for 6s.</style> Deploy an 8s guardian. 18s cooldown.");
            Token("SATURATION","Skyfall Barrage","Launch <style=cIsDamage>ten extra-large sky-diving warheads</style> for <style=cIsDamage>800% damage each</style> in a <style=cIsDamage>15m radius</style>. Uses its own supply: no stockpile ammunition consumed. Prioritize clusters, then bosses, elites and ordinary enemies within 90m. Reselect before each launch, accounting for incoming damage. Normal attacks and reload continue. No enemy: charge preserved. 60s cooldown.");
            // Index i gives BASTION_UNIT_i, matching the baseNameToken that CreateUnits sets on
            // unit i.
            for(int i=0;i<4;i++)LanguageAPI.Add("BASTION_UNIT_"+i,new[]{"Bulwark Sentinel","Needle Gunner","Arc Interceptor","Field Repairer"}[i]);
        }

        /// <summary>
        /// For example, Token("NEEDLE", …) adds BASTION_NEEDLE_NAME and BASTION_NEEDLE_DESCRIPTION.
        /// </summary>
        private static void Token(string token,string name,string description)
        {
            LanguageAPI.Add("BASTION_"+token+"_NAME",name);LanguageAPI.Add("BASTION_"+token+"_DESCRIPTION",description);
        }
    }
    /// <summary>
    /// A component holding a BastionBank, a fixed three-entry float array and a float named
    /// NextAegisVoice. Create and CreateUnits do not add it to any prefab.
    /// </summary>
    internal sealed class BastionLedger:MonoBehaviour
    {
        internal BastionBank Bank=new BastionBank();
        /// <summary>
        /// Allocated once with exactly three entries. The array reference is readonly, but its
        /// values can change.
        /// </summary>
        internal readonly float[] DockedHealth=new float[3];
        internal float NextAegisVoice;
    }
}
