/*
 * Runs the key-finding cutscene. It puts the player into the dummy state, waits until they land,
 * then plays the found_key textbox, whose two inline triggers start LookAround and AllowKey.
 * AllowKey hands control back until a Key follows the player, then locks them again and removes
 * the heart gem. OnEnd always restores normal control.
 */
using Celeste;
using FMOD.Studio;
using Monocle;
using System.Collections;
using System.Collections.Generic;

namespace CelesteDemoHelp
{
    class CutsceneFindKey : CutsceneEntity
    {
        private Player player;

        public CutsceneFindKey() : base()
        {

        }

        private IEnumerator Cutscene()
        {
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            player.Facing = Facings.Left;
            player.ForceCameraUpdate = true;

            while (!player.OnGround())
            {
                yield return null;
            }

            yield return 0.5f;

            // The {trigger 0} and {trigger 1} tags in the found_key text run LookAround and
            // AllowKey in that order.
            yield return Textbox.Say("found_key", LookAround, AllowKey);

            EndCutscene(Level);

            yield break;
        }

        private IEnumerator LookAround()
        {
            yield return 0.5f;

            player.Facing = Facings.Right;

            yield return 1.5f;

            player.Facing = Facings.Left;

            yield return 2.5f;
        }

        private IEnumerator AllowKey()
        {
            player.StateMachine.Locked = false;
            player.StateMachine.State = Player.StNormal;

            // Checked once per frame until any follower is a Key.
            bool found = false;
            while (!found) {
                foreach (Follower follower in player.Leader.Followers)
                {
                    if (follower.Entity is Key)
                    {
                        found = true;
                        break;
                    }
                }

                yield return null;

                // If the player has left this scene, the cutscene ends early instead of waiting
                // forever.
                if (player.Scene != Scene)
                {
                    EndCutscene(Level);
                    yield break;
                }
            }

            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            player.Facing = Facings.Left;
            player.ForceCameraUpdate = true;

            Scene.Tracker.GetEntity<HeartGem>().RemoveSelf();
        }

        public override void OnBegin(Level level)
        {
            // The player is looked up once here, and every coroutine uses this field.
            player = level.Tracker.GetEntity<Player>();
            Add(new Coroutine(Cutscene(), true));
        }

        public override void OnEnd(Level level)
        {
            player.StateMachine.Locked = false;
            player.StateMachine.State = Player.StNormal;

            if (Scene.Tracker.GetEntity<HeartGem>() != null)
                Scene.Tracker.GetEntity<HeartGem>().RemoveSelf();
        }
    }
}
