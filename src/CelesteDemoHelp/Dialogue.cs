/*
 * Trigger that, when entered, marks a fixed EntityID as not to load for the session, disables its
 * own collision so it fires only once, and adds CutsceneFindKey to the scene.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace CelesteDemoHelp
{
    public class Dialogue : Trigger
    {
        private string cutscene;

        EntityID id = new EntityID("heart", 4557055);

        public Dialogue(string cutscene, Vector2 pos, int width, int height) : base(new EntityData() { Width = width, Height = height, ID = 4557055}, pos)
        {
            this.cutscene = cutscene;
        }

        public override void OnEnter(Player player)
        {
            SceneAs<Level>().Session.DoNotLoad.Add(id);
            Collidable = false;

            Scene.Add(new CutsceneFindKey());

            base.OnEnter(player);
        }
    }
}
