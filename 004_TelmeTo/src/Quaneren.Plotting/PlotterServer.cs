using System.Runtime.InteropServices;
using WpfPlotUI;

namespace Quaneren.Plotting
{
	/// <summary>
	/// Exposes the plotter to COM clients.
	/// </summary>
	[ComSourceInterfaces(typeof(IPlotEvents))]
	[ComVisible(true)]
	public class PlotterServer : CommonServer, IPlotterServer
	{
		/// <summary>
		/// Initializes a new instance of the PlotterServer class.
		/// </summary>
		public PlotterServer() : base("M8")
		{ }

		/// <summary>
		/// Loads the named plotter and asks the client for plot data when the automaton does.
		/// </summary>
		protected override void LoadPlotter(string name)
		{
			base.LoadPlotter(name);
			// The callback always raises DataRequest with id "plot" and empty data, whatever state
			// triggers it. It is added only after the base load has run.
			Plotter.AddStateMagic("DataRequest", () => OnDataRequest("plot", ""));
		}

		/// <summary>
		/// Begins a command list.
		/// </summary>
		/// <param name="id">The command list identifier.</param>
		public void BeginCommandList(string id)
		{
			// The id ties this call to the SendCommand and EndCommandList calls for the same list.
			Plotter.BeginCommandList(id);
		}

		/// <summary>
		/// Sends a plotter command.
		/// </summary>
		/// <param name="id">The command list identifier.</param>
		/// <param name="data">The command to send.</param>
		public void SendCommand(string id, string data)
		{
			Plotter.CommandListItem(id, data);
		}

		/// <summary>
		/// Ends a command list.
		/// </summary>
		/// <param name="id">The command list identifier.</param>
		public void EndCommandList(string id)
		{
			Plotter.EndCommandList(id);
		}

		/// <summary>
		/// Occurs when the XML for a plot file has been requested.
		/// </summary>
		public event DataRequestDelegate DataRequest;

		/// <summary>
		/// Raises the Datarequest event.
		/// </summary>
		/// <param name="id">The request identifier.</param>
		/// <param name="data">The request data.</param>
		protected virtual void OnDataRequest(string id, string data)
		{
			// With no subscribed client the request is dropped; nothing is queued or retried.
			if (DataRequest != null)
				DataRequest(id, data);
		}
	}
}
