/*
 * Carries a received message to a handler, which may set Response to have a reply sent back.
 */
using System;

namespace UiPath.Connected.Updater.Communication;

public class MessageEventArgs : EventArgs
{
    public Message Message { get; }
    public Message Response { get; set; }

    public MessageEventArgs(Message message)
    {
        Message = message;
    }
}
