/*
 * Holds one static method that joins three fixed strings and writes them to the Everest log.
 */
using Celeste;
using Celeste.Mod;

namespace AAAAA__PleaseReadFirst
{

    /// <summary>
    /// Hello 🐛🐞🐛🐞 when you read this text here, I know you want to look inside everything.  Sorry I can't allow total freedom at this point and just ask that you don't ruin my surprise.  Just keep what you see to yourselves.
    /// Tysm 🤓🤓
    /// </summary>
    public class AAA_JustOneRequest
    {
        public static void ForTheHackers()
        {
            string part1 = "I know the appeal, digging apart a game for it's secrets.  I've been there myself.  I can't stop you from looking in here, so I won't.";
            string part2 = "I just ask that anything you find that is not public knowledge, KEEP IT QUIET.  Even if you're not sure if people know, just don't.  I'm trying to hide this as much as possible, so don't ruin the surprise.  Thanks :3";
            string part3 = "Enjoy the look around!";

            // The three parts are concatenated directly and sent as a single log entry under the
            // tag "Hi".
            Logger.Log("Hi", part1+part2+part3);
        }
    }
}
