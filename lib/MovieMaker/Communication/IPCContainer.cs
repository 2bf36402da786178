using System;
using System.Collections.Generic;
using MovieMaker.Models.Interfaces;

namespace MovieMaker.Communication.ITF
{
    /// <summary>
    /// The link to the engine program: one channel per port.
    /// </summary>
    public interface IPCContainer
    {
        CommandModel BuildCommand(MovieCommand command, object content = null, bool isSync = false);

        CommandModel BuildMultActionCommand(List<IAction> actions, bool isBatchUpdate = true);

        /// <summary>
        /// Sends a command and waits up to timeout ms (0: no limit) for the engine's reply.
        /// </summary>
        string Send(EPort port, CommandModel command, int timeout = 0);

        void SendAsync(EPort port, CommandModel command, Action<string> callback);

        bool Start(EPort port);

        void Stop(EPort port);
    }
}
