/*
 * COM-visible contract: IPlotUI lets a client show, hide and close the window and push id/data
 * updates, while the dispatch interface IPlotEvents carries user events back.
 */
using System.Runtime.InteropServices;

namespace WpfPlotUI
{
    [ComVisible(true)]
    public delegate void UserEventDelegate(string id, string data);

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPlotEvents
    {
        void UserEvent(string id, string data);
    }

    [ComVisible(true)]
    public interface IPlotUI
    {
        void ShowWindow();
        void HideWindow();
        void CloseWindow();
        void UpdateData(string id, string data);
    }
}
