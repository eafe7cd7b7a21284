using System;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Communication
{
    /// <summary>
    /// Event handler for when a message is received
    /// </summary>
    /// <typeparam name="T">EventArgs</typeparam>
    /// <param name="sender">Sender</param>
    /// <param name="e">Event arguments</param>
    /// <returns>Task</returns>
    public delegate Task TaskEventHandler<T>(object sender, T e)
        where T : EventArgs;
}
