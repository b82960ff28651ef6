// Stand-in for the phone's launchers (Microsoft.Phone.Tasks): an e-mail to compose is kept in
// EmailComposeTask.Shown, for the phone program to print.
namespace Microsoft.Phone.Tasks
{
    using System.Collections.Generic;

    /// <summary>Opens the e-mail editor with a message.</summary>
    public class EmailComposeTask
    {
        /// <summary>The e-mails shown so far.</summary>
        public static readonly List<EmailComposeTask> Shown = new List<EmailComposeTask>();

        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            lock (Shown)
            {
                Shown.Add(this);
            }
        }
    }
}
