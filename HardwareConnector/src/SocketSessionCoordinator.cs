/*
 * Tracks SocketSession instances so that a new connection can cancel the earlier ones.
 * ProcessSocketCommunication calls CloseAllSockets and then AddSocket, so each new session
 * requests cancellation of every session pushed before it.
 */
using System.Collections.Concurrent;
using Serilog;

namespace HardwareConnector;

internal class SocketSessionCoordinator
{
    static private ConcurrentStack<SocketSession> _sessionStack = new();

    static public void CloseAllSockets()
    {
        if (_sessionStack.IsEmpty)
        {
            return;
        }

        SocketSession[] oldSessions = new SocketSession[_sessionStack.Count];
        // If the stack shrinks between reading Count and popping, the unused array slots stay
        // null, and the null-conditional call below skips them.
        _sessionStack.TryPopRange(oldSessions, 0, oldSessions.Length);
        foreach (var oldSession in oldSessions)
        {
            try
            {
                oldSession?.RequestCancellation();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when closing all sockets");
            }
        }
    }

    public static void AddSocket(SocketSession session)
    {
        _sessionStack.Push(session);
    }
}
