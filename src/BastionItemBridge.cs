/*
 * Sends stock and recharge events from GenericSkill into the controller's Bank when the skill uses
 * a BastionSkillDef and the body's BastionController has Ledger set, and only on the server.
 * Reset, ammo packs and single-stock grants first run the game's own logic, then restock the bank
 * and send status. Recharge replaces the game's recharge with a bank advance. Install and Remove
 * attach and detach the same four handlers, so each call to one should be paired with a call to
 * the other.
 */
using RoR2;

namespace IvoryBastion
{
    // Consumes the main value system instead of maintaining a parallel pistol timer.
    internal static class BastionItemBridge
    {
        internal static void Install()
        {
            On.RoR2.GenericSkill.Reset += Reset;
            On.RoR2.GenericSkill.ApplyAmmoPack += Ammo;
            On.RoR2.GenericSkill.AddOneStock += One;
            On.RoR2.GenericSkill.RunRecharge_float_bool += Recharge;
        }

        internal static void Remove()
        {
            On.RoR2.GenericSkill.Reset -= Reset;
            On.RoR2.GenericSkill.ApplyAmmoPack -= Ammo;
            On.RoR2.GenericSkill.AddOneStock -= One;
            On.RoR2.GenericSkill.RunRecharge_float_bool -= Recharge;
        }

        /// <summary>
        /// Returns null off the server, for skill defs that are not BastionSkillDef, and for skills
        /// with no body. The Pistol default for action only fills the out parameter in those null
        /// cases.
        /// </summary>
        private static BastionController Get(GenericSkill skill, out BastionAction action)
        {
            var ability = skill.skillDef as BastionSkillDef;
            action = ability ? ability.Action : BastionAction.Pistol;
            if (!UnityEngine.Networking.NetworkServer.active || !ability || !skill.characterBody) return null;
            return skill.characterBody.GetComponent<BastionController>();
        }

        private static void Restock(GenericSkill s, bool all)
        {
            var c = Get(s, out BastionAction a);
            if (c && c.Ledger)
            {
                c.Bank.Restock(a, all);
                c.SendStatus();
            }
        }

        private static void Reset(On.RoR2.GenericSkill.orig_Reset orig, GenericSkill s)
        {
            orig(s);
            Restock(s, true);
        }

        private static void Ammo(On.RoR2.GenericSkill.orig_ApplyAmmoPack orig, GenericSkill s)
        {
            // Stock is read before orig runs, so the bank is restocked only when the skill was
            // below max before the pack applied.
            bool wanted = s.stock < s.maxStock;
            orig(s);
            if (wanted) Restock(s, false);
        }

        private static void One(On.RoR2.GenericSkill.orig_AddOneStock orig, GenericSkill s)
        {
            orig(s);
            Restock(s, false);
        }

        private static void Recharge(On.RoR2.GenericSkill.orig_RunRecharge_float_bool orig, GenericSkill s, float dt, bool continuous)
        {
            var c = Get(s, out BastionAction a);
            if (c && c.Ledger)
            {
                // When the ledger is active, orig is never called, so the skill's own stock timer
                // does not advance. The bank gets dt and the value Recharge derives from this
                // action's Interval and the skill.
                c.Bank.Advance(a, dt, c.Recharge(c.Interval(a), s));
                c.SendStatus();
            }
            else orig(s, dt, continuous);
        }
    }
}
