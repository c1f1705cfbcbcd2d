using System;

namespace TelriLin.Contracts.WindowsService
{
    /// <summary>
    /// A worker thread of a service.
    /// </summary>
    public interface IServiceThread
    {
        void Start();
        void Stop();
        void OnConsoleKeyPressed(ConsoleKey key);
    }
}
