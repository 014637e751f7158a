/*
 * Carries an operation's success flag together with a text message.
 */
namespace Server
{
    public struct РезультатВыполнения
    {
        public string РезультатСтрока;
        public bool РезультатЛогика;
    }
}
