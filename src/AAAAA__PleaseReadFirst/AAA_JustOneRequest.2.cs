using System.Linq;

namespace AAAAA__PleaseReadFirst
{
    public class AAA_JustOneRequest
    {
        public static void ForTheHackers()
        {
            string mainBit = "I know the appeal, digging apart a game for it's secrets.  I've been there myself.  I can't stop you from looking in here, so I won't.";
            string secondBit = "I just ask that anything you find that is not public knowledge, KEEP IT QUIET.  Even if you're not sure if people know, just don't.  I'm trying to hide this as much as possible, so don't ruin the surprise.  Thanks :3";
            string thirdBit = "Enjoy the look around!";
            Celeste.Mod.Logger.Log("Hi", mainBit + secondBit + thirdBit);
        }
    }
}
