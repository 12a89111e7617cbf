/*
 * COM contracts for a plotter server: clients start it and send commands grouped in named lists,
 * and receive DataRequest callbacks carrying an id and data.
 */
using System.Runtime.InteropServices;

namespace Quaneren.Plotting
{
	[ComVisible(true)]
    public interface IPlotterServer
    {
        void Start();

        void BeginCommandList(string id);
        void SendCommand(string id, string data);
        void EndCommandList(string id);
    }

    [ComVisible(true)]
    public delegate void DataRequestDelegate(string id, string data);

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComVisible(true)]
    public interface IPlotEvents
    {
        void DataRequest(string id, string data);
    }
}
