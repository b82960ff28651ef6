// Stand-in for the phone's message boxes: System.Windows.MessageBox and the XNA Guide's message
// box (Microsoft.Xna.Framework.GamerServices). No box is drawn: each one is recorded for the host
// to print, and answers with the button the host was told to press, else the first (OK).
namespace System.Windows
{
    using System.Collections.Generic;

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        OK,
        Cancel
    }

    /// <summary>A modal message box.</summary>
    public static class MessageBox
    {
        /// <summary>The boxes asked, oldest first: "caption: text".</summary>
        public static readonly List<string> Shown = new List<string>();

        /// <summary>The buttons to press in the next boxes, by index (0 is OK or the first button).</summary>
        public static readonly Queue<int> Answers = new Queue<int>();

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Ask(caption, messageBoxText) == 1 && button == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.OK;
        }

        /// <summary>Records a box and gives the index of the button pressed.</summary>
        internal static int Ask(string caption, string text)
        {
            lock (Shown)
            {
                Shown.Add(caption + ": " + text);
                return Answers.Count > 0 ? Answers.Dequeue() : 0;
            }
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;

    public enum MessageBoxIcon
    {
        Alert
    }

    /// <summary>The system's asynchronous message box.</summary>
    public static class Guide
    {
        /// <summary>Whether a box is shown and not answered yet.</summary>
        public static bool IsVisible { get; private set; }

        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            IsVisible = true;
            var result = new Answer { AsyncState = state, Button = MessageBox.Ask(title, text + " [" + string.Join("|", buttons) + "]") };
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                IsVisible = false;
                if (callback != null)
                {
                    callback(result);
                }
            });
            return result;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return ((Answer)result).Button;
        }

        /// <summary>The answered box: the index of the button pressed.</summary>
        private class Answer : IAsyncResult
        {
            public int? Button { get; set; }
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle { get { return null; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return true; } }
        }
    }
}
