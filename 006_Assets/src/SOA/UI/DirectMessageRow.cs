namespace Zalritor.UI
{
    /// <summary>
    /// One line of a lobby direct-message thread: a message to or from a friend, or a staff mail
    /// (<see cref="MailId"/> set) merged in from the lobby chat.
    /// </summary>
    public class DirectMessageRow
    {
        /// <summary>The other side of the thread (the friend's user id, or "modmail:" + the staff login).</summary>
        public string UserId;
        public string SenderId;
        public string SenderName;
        public string Text;
        public bool Mine;
        public bool FromMod;
        public bool IsStaff;
        public string MailId;
    }
}
