// Stand-in for the maker's shared library (LumosLIB): channels through which plug-ins send messages to the user.
using System;

namespace LumosLIB.Kernel.Plugin
{
    /// <summary>
    /// Where and how a message is shown (flags).
    /// </summary>
    [Flags]
    public enum ECommunicationChannelType
    {
        MESSAGE_NONE = 0,
        /// <summary>written to the kernel log / console</summary>
        MESSAGE_CONSOLE = 1,
        /// <summary>shown to the user as a notification</summary>
        MESSAGE_USER_NOTIFICATION = 2,
        /// <summary>a message box</summary>
        BOX = MESSAGE_CONSOLE | MESSAGE_USER_NOTIFICATION,
        MESSAGE_OK_CANCEL = 4,
        MESSAGE_YES_NO = 8
    }

    public enum EChannelUrgency
    {
        HINT,
        WARNING,
        WARN = WARNING,
        MALFUNCTION
    }

    public interface IGUICommunicationChannel : IDisposable
    {
        ECommunicationChannelType Type { get; set; }

        EChannelUrgency Urgency { get; set; }

        string Sender { get; }

        string Topic { get; set; }

        /// <summary>
        /// Sends message (a format string for parameters); resultCallback gets the user's answer
        /// for asking types. False if no route took the message.
        /// </summary>
        bool SendMessage(string message, Action<bool> resultCallback, params object[] parameters);
    }

    public interface IGUICommunicationFactory
    {
        IGUICommunicationChannel CreateChannel();
    }
}
