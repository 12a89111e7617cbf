using System;

namespace WpfPlotUI
{
    /// <summary>
    /// Window contract used by the plot UI; the Safe methods may be called from any thread.
    /// </summary>
    internal interface IPlotWindow
    {
        void UpdateData(string id, string data);

        void SafeShow(); // Show, capable of working in any thread.
        void SafeHide(); // Hide, capable of working in any thread.
        void SafeClose(); // Close, capable of working in any thread.

        event EventHandler<WpfUserEventArgs> WpfUserEvent;

        bool IsVisible { get; }
    }
}
